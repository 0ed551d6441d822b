/*
 * Tests how promotions sent by the server are stored, purged, listed for a sale and applied to it,
 * all against the test database that TestDb provides. Each test first calls UpdateDatabase, then
 * writes promotion rows through the fixture's WritePromo or WriteSPromoEx, then checks the result
 * with raw SQL or with SPromoEx calls. Tests that list or apply promotions also write the
 * promotion kinds with WriteTypes before listing. Expected values are worked out in the comments
 * beside the assertions.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    /// <summary>
    /// Gets Header, Props, Table, Scalar and the other row builders from SPromoFixture.
    /// </summary>
    public class SPromoTests : SPromoFixture
    {
        /// <summary>
        /// Columns of a type 2 rule row; the tests use Discount 0.9 as a price factor, so a 150
        /// line becomes 135.
        /// </summary>
        const string Type2Tiers = "SPromoID,ConditionQuantity:Int32,Surcharge:Decimal,Discount:Decimal";

        /// <summary>
        /// Sorts the IDs before joining them, so assertions don't depend on row order; an empty
        /// table gives "".
        /// </summary>
        static string Ids(DataTable dt)
        {
            return string.Join(",", dt.Rows.Cast<DataRow>().Select(r => (string)r["SPromoID"]).OrderBy(x => x));
        }

        [Fact]
        public void ServerPromotionsAreStoredReplacedAndTheirSyncTimeKept()
        {
            new GenericBusiness().UpdateDatabase();
            // The prop value, brand and goods number are padded or in lower case on purpose, so
            // the query below shows how storing normalises them.
            WritePromo(Header("P1", 7), Props("P1", "OnlyVip= 1 "),
                Table("SPromoExGoodsCondition", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "P1", 1, "Brand", " NIKE " }),
                Table("SPromoExSpType7", "SPromoID,GroupID:Int32,Goods_No,IsDiscount:Int32,Discount:Decimal,UnitPrice:Decimal",
                    new object[] { "P1", 0, "g1 ", 0, 1m, 50m }));
            // Each joined table holds one matching row, so the query yields one string: the field
            // name lower-cased, the values trimmed and the goods number upper-cased.
            Assert.Equal("brand|NIKE|1|G1", Scalar(@"SELECT c.FieldName || '|' || c.Value || '|' || p.Value || '|' || t.Goods_No
                FROM SPromoExGoodsCondition c, SPromoExProp p, SPromoExSpType7 t WHERE p.Name = 'OnlyVip'"));

            // a sync for customer C1 replaces P1's rows and keeps the last header's timestamp; it runs again
            DataTable header = Table("SPromoEx", HeaderColumns, HeaderRow("P1", 2, 0, 100), HeaderRow("P2", 2, 0, 250));
            // A changed description on P1 shows whether the second sync really replaced the row
            // stored by the first.
            header.Rows[0]["Description"] = "new";
            // The timestamp kept for C1 is the highest among the headers written, 250 from rows of
            // 100 and 250.
            SPromoEx.WriteSPromoEx(PromoSet(header, Props("P1"), Props("P2")), "C1");
            Assert.Equal(250L, SPromoEx.GetMaxSPromoExTimestamp("C1"));
            // This sync carries only P2, so P1 has to survive it with its replaced rows.
            SPromoEx.WriteSPromoEx(PromoSet(Table("SPromoEx", HeaderColumns, HeaderRow("P2", 2, 0, 300))), "C1");
            // The customer is looked up in lower case here and still finds C1's timestamp of 300.
            Assert.Equal(300L, SPromoEx.GetMaxSPromoExTimestamp("c1"));
            Assert.Equal(0L, SPromoEx.GetMaxSPromoExTimestamp("C2"));
            // P1 is expected with the new description, type 2 instead of 7, two headers in all,
            // and only its SpDateType prop, so the old OnlyVip prop is gone.
            Assert.Equal("new|2|2|1", Scalar(@"SELECT Description || '|' || SPromoTypeID || '|' || (SELECT COUNT(*) FROM SPromoEx)
                || '|' || (SELECT COUNT(*) FROM SPromoExProp WHERE SPromoID = 'P1') FROM SPromoEx WHERE SPromoID = 'P1'"));
        }

        [Fact]
        public void CancelledAndLapsedPromotionsArePurgedWithTheirRows()
        {
            new GenericBusiness().UpdateDatabase();
            // Four type 2 promotions: P2 and P3 lapsed yesterday, P4 is cancelled, and P1 stays in
            // force.
            DataTable header = Table("SPromoEx", HeaderColumns, HeaderRow("P1", 2), HeaderRow("P2", 2), HeaderRow("P3", 2), HeaderRow("P4", 2));
            header.Rows[1]["LapseDate"] = header.Rows[2]["LapseDate"] = Day.AddDays(-1);
            header.Rows[3]["Cancel"] = 1;
            WritePromo(header, Props("P1"), Props("P2"), Props("P3", "SpDateType=2"), Props("P4"), Table("SPromoExSpType2", Type2Tiers,
                new object[] { "P1", 1, 0m, 0.9m }, new object[] { "P2", 1, 0m, 0.9m }, new object[] { "P3", 1, 0m, 0.9m }, new object[] { "P4", 1, 0m, 0.9m }));

            // Of the IDs asked about, only those stored come back, so the unknown P9 is dropped.
            Assert.Equal("P1", Ids(SPromoEx.CheckSpromoExExist(Table("Ids", "SPromoID", new object[] { "P1" }, new object[] { "P9" }))));
            SPromoEx.SetSpidCancel("P1");
            // The cancelled P1 and P4 go together with their rule rows, which leaves 2 of the 4
            // tier rows.
            SPromoEx.DeleteFlagData();
            Assert.Equal("P2,P3", Ids(GenericBusiness.GetTableData("SPromoEx", "SPromoID", "")));
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM SPromoExSpType2"));

            // lapsed P2 goes; P3 recurs (SpDateType 2) and stays
            SPromoEx.DeleteLoseData(Day);
            Assert.Equal("P3", Ids(GenericBusiness.GetTableData("SPromoEx", "SPromoID", "")));
            // The rule rows and props of the purged P2 are removed along with its header.
            Assert.Equal("P3|P3", Scalar("SELECT (SELECT GROUP_CONCAT(SPromoID) FROM SPromoExSpType2) || '|' || (SELECT GROUP_CONCAT(SPromoID) FROM SPromoExProp)"));
        }

        [Fact]
        public void ListsThePromotionsThatMeetDateCustomerVipAndGoodsConditions()
        {
            new GenericBusiness().UpdateDatabase();
            WriteTypes(2);
            // Customer regions are set so the Region condition on L08 matches C1 and not C2.
            Scalar("INSERT INTO Customer (Customer_ID, Region) VALUES ('C1', 'North'); INSERT INTO Customer (Customer_ID, Region) VALUES ('C2', 'South')");
            AddVip("V1", "GOLD", new DateTime(1990, 1, 1));
            AddGoods("G1,NIKE");
            string[] ids = { "L01", "L02", "L03", "L04", "L05", "L06", "L07", "L08", "L09", "L10", "L11" };
            DataTable header = Table("SPromoEx", HeaderColumns, ids.Select(id => HeaderRow(id, 2)).ToArray());
            // A lapse date equal to Day is enough to keep L02 out of the list.
            header.Rows[1]["LapseDate"] = Day;
            // The time window runs from two hours ago to one hour ago, so at run time L06's hours
            // have already passed.
            string past = DateTime.Now.AddHours(-2).ToString("HH:mm"), pastEnd = DateTime.Now.AddHours(-1).ToString("HH:mm");
            // All eleven promotions share a type 2 tier of 0.9; each one then differs by a single
            // condition.
            WritePromo(header, Table("SPromoExSpType2", Type2Tiers, ids.Select(id => new object[] { id, 1, 0m, 0.9m }).ToArray()),
                Props("L01"), Props("L02"), Props("L05"), Props("L06"), Props("L07", "OnlyVip=1"), Props("L08"), Props("L09"), Props("L10"), Props("L11"),
                Props("L03", "SpDateType=2"), Props("L04", "SpDateType=2"),
                Table("SPromoExYear", "SPromoID,Year:Int32", new object[] { "L03", 2026 }, new object[] { "L04", 2026 }),
                Table("SPromoExMonth", "SPromoID,Month:Int32", new object[] { "L03", 3 }, new object[] { "L04", 3 }),
                Table("SPromoExDay", "SPromoID,Day:Int32", new object[] { "L03", 4 }, new object[] { "L04", 5 }),
                Table("SPromoExWeek", "SPromoID,Week:Int32", new object[] { "L05", 1 }),
                Table("SPromoExTime", "SPromoID,StartTime,EndTime", new object[] { "L06", past, pastEnd }),
                Table("SPromoExCustomer", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "L08", 1, "Region", "North" }),
                Table("SPromoExVip", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "L09", 1, "VipGrade", "GOLD" }),
                Table("SPromoExGoodsCondition", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "L10", 1, "Brand", "ADI" }, new object[] { "L11", 1, "Brand", "NIKE" }));
            // A single line of G1, which is brand NIKE, so it meets L11's goods condition and not
            // L10's.
            DataTable sale = Detail(Line(1, "G1", 1, 100m));

            // L02 lapsed, L04 recurs on the 5th, L05 on Mondays, L06 an hour ago, L10 wants ADI goods
            Assert.Equal("L01,L03,L08,L11", Ids(SPromoEx.GetSPromoExList(Day, "C1", sale, "")));
            // For C2 with member V1, L08 drops out on region, while L07 (members only) and L09
            // (GOLD grade) now qualify.
            Assert.Equal("L01,L03,L07,L09,L11", Ids(SPromoEx.GetSPromoExList(Day, "C2", sale, "V1")));
            // a customer's promotions: date, week and customer conditions only
            Assert.Equal("L01,L03,L06,L07,L09,L10,L11", Ids(SPromoEx.CustomerSPromoExList("C2", Day)));
        }

        [Fact]
        public void AppliesTheChosenPromotionsInOrderAndRechecksOne()
        {
            new GenericBusiness().UpdateDatabase();
            WriteTypes(2, 4);
            // P1 (type 2, priority 1) takes 10% off every line, and P2 (type 4, priority 2) takes
            // 30 off once the sale reaches 200.
            WritePromo(Table("SPromoEx", HeaderColumns, HeaderRow("P1", 2, 1), HeaderRow("P2", 4, 2)), Props("P1"), Props("P2"),
                Table("SPromoExSpType2", Type2Tiers, new object[] { "P1", 1, 0m, 0.9m }),
                Table("SPromoExSpType4", "SPromoID,ConditionAmount:Decimal,Surcharge:Decimal,SPromoAmount:Decimal", new object[] { "P2", 200m, 0m, 30m }));
            // The sale totals 150 + 100 = 250, above P2's threshold before any discount.
            DataTable sale = Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m));
            DataTable list = SPromoEx.GetSPromoExList(Day, "C1", sale, "");
            // This order, P1 then P2, is the order in which Exec applies them, so P2's threshold
            // is tested on the 225 left after P1.
            Assert.Equal(new[] { "P1", "P2" }, list.Rows.Cast<DataRow>().Select(r => (string)r["SPromoID"]));

            // Exec sets discount to the total taken off: 250 - (117 + 78) = 55.
            decimal discount = 0m;
            DataTable result = SPromoEx.Exec(list, sale, "", 2, 0, ref discount).Tables["Detail"];
            // P1: 150*0.9=135, 100*0.9=90 (225); P2: 225>=200 takes 30 off by share: 135-18=117, 90-12=78
            Assert.Equal(new[] { 117m, 78m }, result.Rows.Cast<DataRow>().Select(r => (decimal)r["Amount"]));
            Assert.Equal(55m, discount);
            // The first line is marked as a promotion sale, records both IDs, and carries Discount
            // 117/150 = 0.78.
            Assert.Equal("促销|P1,P2|0.78", result.Rows[0]["lSale"] + "|" + result.Rows[0]["SPromoInfo"] + "|" + result.Rows[0]["Discount"]);
            // The caller's Detail table keeps its amounts; only the returned DataSet holds the
            // discounted lines.
            Assert.Equal(250m, sale.Compute("SUM(Amount)", ""));

            // the re-check tests type 4's threshold on the sale as it stands; other types pass
            Assert.True(SPromoEx.CheckSPromoEx("P2", sale, ""));
            // A sale of 150 alone falls below P2's threshold of 200.
            DataTable small = Detail(Line(1, "G1", 1, 150m));
            Assert.False(SPromoEx.CheckSPromoEx("P2", small, ""));
            // P1's type has no threshold to test again, so its check passes on the small sale.
            Assert.True(SPromoEx.CheckSPromoEx("P1", small, ""));
        }
    }
}
