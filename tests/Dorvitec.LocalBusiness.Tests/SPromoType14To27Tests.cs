using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class SPromoType14To27Tests : SPromoFixture
    {
        /// <summary>A new database holding goods rows "number,brand,unit price".</summary>
        static void NewDb(params string[] rows)
        {
            new GenericBusiness().UpdateDatabase();
            if (rows.Length > 0) AddGoods(rows);
        }

        /// <summary>A member of the given grade, born this month, as the server sends members.</summary>
        static void Member(string vip, string grade)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(Table("CustomerVip", "Vip,Name,VipGrade,Discount:Decimal,BirthDate:DateTime,BegainDate:DateTime,ExpireDate:DateTime",
                new object[] { vip, vip, grade, 1m, new DateTime(1990, DateTime.Today.Month, 1), Day.AddYears(-1), Day.AddYears(1) }));
            new CustomerVip().WriteCustomerVip(ds);
        }

        /// <summary>Goods condition or content rows: one group, one field, the given values.</summary>
        static DataTable Rule(string table, string id, string field, params string[] values)
        {
            return Table(table, "SPromoID,GroupID:Int32,FieldName,Value", values.Select(v => new object[] { id, 1, field, v }).ToArray());
        }

        /// <summary>A recurring promotion (SpDateType 2) held on Day only: its year, month and day rows.</summary>
        static DataTable[] OnDay(string id, int type, params string[] props)
        {
            return new[] { Header(id, type), Props(id, new[] { "SpDateType=2" }.Concat(props).ToArray()),
                Table("SPromoExYear", "SPromoID,Year:Int32", new object[] { id, Day.Year }),
                Table("SPromoExMonth", "SPromoID,Month:Int32", new object[] { id, Day.Month }),
                Table("SPromoExDay", "SPromoID,Day:Int32", new object[] { id, Day.Day }) };
        }

        /// <summary>A sale line whose current price is below its tag price.</summary>
        static object[] Marked(int id, string goods, decimal tag, decimal price)
        {
            object[] line = Line(id, goods, 1, tag);
            line[6] = price; line[7] = price / tag; line[8] = price;
            return line;
        }

        static string[] Ids(DataTable list)
        {
            return list.Rows.Cast<DataRow>().Select(r => r["SPromoID"].ToString()).ToArray();
        }

        [Fact]
        public void Type14ReportsOnlyGoodsNoVoucherCovers()
        {
            NewDb("G1,A,100", "G2,B,100", "G3,C,100");
            WritePromo(Header("P14A", 14), Header("P14B", 14), Props("P14A"), Props("P14B"),
                Table("SPromoExSpType14", "SPromoID,TokenCoilID", new object[] { "P14A", "T1" }, new object[] { "P14B", "T2" }),
                Rule("SPromoExGoodsCondition", "P14A", "Brand", "A"), Rule("SPromoExGoodsCondition", "P14B", "Brand", "B"));
            DataTable detail = Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 100m), Line(3, "G3", 1, 100m));
            detail.Columns.Add("GoodsName");
            foreach (DataRow r in detail.Rows) r["GoodsName"] = "name " + r["GoodsID"];
            DataTable mismatch = SPromoEx14.GetMismatchGoodsData(detail, Table("TokenCoil", "TokenCoilID", new object[] { " T1" }, new object[] { "T2" }));
            // voucher T1 covers brand A (G1), T2 brand B (G2): only G3 is outside both
            Assert.Equal(new[] { "G3|name G3" }, mismatch.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]).ToArray());
        }

        [Fact]
        public void Type15MemberGradeAndBillBandDiscountEveryLine()
        {
            NewDb();
            Member("V1", "GOLD");
            WriteTypes(15);
            DataTable band = Table("SPromoExSpType15", "SPromoID,VipGrade,MinAmount:Decimal,MaxAmount:Decimal,Discount:Decimal,IntegralAmount:Decimal",
                new object[] { "P15", "GOLD", 150m, 300m, 0.9m, 0m }, new object[] { "Q15", "GOLD", 500m, 1000m, 0.8m, 0m });
            WritePromo(Header("P15", 15), Header("Q15", 15), Props("P15", "PriceType=0"), Props("Q15", "PriceType=0"), band);
            DataTable detail = Detail(Line(1, "G1", 2, 60m), Line(2, "G2", 1, 80m));
            detail.Columns.Add("CurrentShopID");
            detail.Columns.Add("DiscountPrice", typeof(decimal));
            detail.Columns.Add("DpDiscount", typeof(decimal));
            // a bill of 2*60+80=200 is in P15's band (150..300) only, not in Q15's (500..1000)
            Assert.Equal(new[] { "P15" }, Ids(SPromoEx.GetSPromoExList(Day, "C1", detail, "V1")));
            // every line at 0.9: 108, 72
            Assert.Equal(new[] { 108m, 72m }, Amounts(Apply(detail, "V1")));
        }

        [Fact]
        public void Type16GivesTheGradesPointsMultipleOnContentGoods()
        {
            NewDb("G1,A,100", "G2,B,100");
            Member("V1", "GOLD");
            WriteTypes(16);
            WritePromo(Header("P16", 16), Props("P16", "BirthdayType=month"), Rule("SPromoExGoodsContent", "P16", "Brand", "A"),
                Table("SPromoExSpType16", "SPromoID,VipGrade,Multiple:Decimal", new object[] { "P16", "GOLD", 3m }));
            Assert.Equal(new[] { "P16" }, Ids(SPromoEx.GetSPromoExList(Day, "C1", Detail(Line(1, "G1", 1, 100m)), "V1")));
            // GOLD earns 3x on brand A goods; other goods and grades without a row keep 1x
            Assert.Equal(3m, SPromoEx16.GetIntegralMultiple("P16", "V1", "G1"));
            Assert.Equal(1m, SPromoEx16.GetIntegralMultiple("P16", "V1", "G2"));
            Assert.Equal(1m, SPromoEx16.GetIntegralMultipleByVipGrade("P16", "SILVER", "G1"));
        }

        [Fact]
        public void Type17GivesTheHighestTierReachedOnItsDaysOnly()
        {
            NewDb();
            WriteTypes(17);
            WritePromo(OnDay("R17", 17, "PriceType=1").Concat(new[] { Table("SPromoExSpType17", "SPromoID,ConditionAmount:Decimal,VipGrade",
                new object[] { "R17", 300m, "SILVER" }, new object[] { "R17", 380m, "GOLD" }) }).ToArray());
            // PriceType 1 measures the discounted amount: 350 reaches the 300 tier (SILVER card), not 380
            DataTable gift = SPromoEx17.GetSPromoExSpType17(Day, "C1", 400m, 350m, 500m).Tables["SPromoExSpType17"];
            Assert.Equal("300|SILVER", gift.Rows.Cast<DataRow>().Single()["ConditionAmount"] + "|" + gift.Rows[0]["VipGrade"]);
            // the recurring promotion is held on Day only
            Assert.Equal(0, SPromoEx17.GetSPromoExSpType17(Day.AddDays(1), "C1", 400m, 350m, 500m).Tables[0].Rows.Count);
            // a sale of 350 reaches R17's tiers, not P17's tier of 1000, so P17's check fails
            WritePromo(Header("P17", 17), Props("P17"), Table("SPromoExSpType17", "SPromoID,ConditionAmount:Decimal,VipGrade", new object[] { "P17", 1000m, "GOLD" }));
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                new GenericBusiness().WriteTableToDB(fact, cnn, null, Detail(Line(1, "G1", 1, 350m)), "##sale", true, true);
                Assert.False(SPromoEx17.CheckSPromoEx(fact, cnn, "P17", "##sale", ""));
            }
        }

        [Fact]
        public void Type18GivesThePaymentGiftOnItsDaysOnly()
        {
            NewDb();
            WriteTypes(18);
            WritePromo(OnDay("R18", 18).Concat(new[] { Table("SPromoExSpType18", "SPromoID,PaymentID", new object[] { "R18", "CARD" }) }).ToArray());
            // paying by CARD on Day earns the gift; the next day the recurring promotion is not held
            Assert.Equal("CARD", SPromoEx18.GetSPromoExSpType18(Day, "C1").Tables["SPromoExSpType18"].Rows[0]["PaymentID"]);
            Assert.Equal(0, SPromoEx18.GetSPromoExSpType18(Day.AddDays(1), "C1").Tables[0].Rows.Count);
        }

        [Fact]
        public void Type19MemberPolicyByTheLinesDiscountBand()
        {
            NewDb();
            Member("V1", "GOLD");
            WriteTypes(19);
            WritePromo(Header("P19", 19), Props("P19", "BirthdayType=month"), Table("SPromoExSpType19",
                "SPromoID,VipGrade,DiscountUpLimit:Decimal,DiscountDownLimit:Decimal,Discount:Decimal,DiscountAmount:Decimal,Integral:Decimal",
                new object[] { "P19", "GOLD", 1m, 1m, 0.9m, 0m, 2m }, new object[] { "P19", "GOLD", 0.9m, 0.5m, 0.95m, 0m, 1m }));
            // full-price line (ratio 1) gets 0.9: 90; a line at 80 of 100 (ratio 0.8, band 0.5..0.9) gets 0.95 on top: 76
            Assert.Equal(new[] { 90m, 76m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Marked(2, "G2", 100m, 80m)), "V1")));
            Assert.Equal(2m, SPromoEx19.GetIntegralPolicy("P19", "V1", "G1", 1m).Tables[0].Rows[0]["Integral"]);
        }

        [Fact]
        public void Type20BirthdayGivesTheNthContentItemItsTierDiscount()
        {
            NewDb();
            Member("V1", "GOLD");
            WriteTypes(20);
            WritePromo(Header("P20", 20), Props("P20", "BirthdayType=month"), Table("SPromoExSpType20",
                "SPromoID,ConditionQuantity:Int32,Surcharge:Decimal,Discount:Decimal,VipGrade", new object[] { "P20", 2, 0m, 0.5m, "GOLD" }));
            // two items reach tier 2: the 2nd item at 0.5 -> 100, 60*0.5=30
            Assert.Equal(new[] { 100m, 30m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 60m)), "V1")));
        }

        [Fact]
        public void Type21IsListedForTheMembersGradeOnly()
        {
            NewDb();
            Member("V1", "GOLD");
            Member("V2", "SILVER");
            WriteTypes(21);
            WritePromo(Header("P21", 21), Props("P21"), Table("SPromoExSpType21", "SPromoID,VipGrade,PaymentID,BackMoneyScale:Decimal,MinMoney:Decimal,MaxMoney:Decimal,BackMoney:Decimal",
                new object[] { "P21", "GOLD", "CASH", 0m, 100m, 1000m, 20m }));
            DataTable detail = Detail(Line(1, "G1", 1, 150m));
            Assert.Equal(new[] { "P21" }, Ids(SPromoEx.GetSPromoExList(Day, "C1", detail, "V1")));
            Assert.Empty(Ids(SPromoEx.GetSPromoExList(Day, "C1", detail, "V2")));
            // a sale without a member is not listed
            Assert.Empty(Ids(SPromoEx.GetSPromoExList(Day, "C1", detail, null)));
            // the sale itself keeps its price
            Assert.Equal(new[] { 150m }, Amounts(Apply(detail, "V1")));
        }

        [Fact]
        public void Type22SpreadsTheAmountOffOverTheContentLines()
        {
            NewDb();
            WriteTypes(22);
            WritePromo(Header("P22", 22), Props("P22"), Table("SPromoExSpType22", "SPromoID,ConditionQuantity:Int32,SPromoAmount:Decimal",
                new object[] { "P22", 2, 30m }, new object[] { "P22", 5, 80m }));
            // 3 items reach the 2-item tier: 30 off spread by amount over 200 -> 100-15=85, 50-7.5=42.5, last takes the rest 42.5
            Assert.Equal(new[] { 85m, 42.5m, 42.5m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 50m), Line(3, "G3", 1, 50m)), "")));
        }

        [Fact]
        public void Type23FirstSaleIsRefusedWithoutTheOnlineModule()
        {
            NewDb();
            Member("V1", "GOLD");
            WriteTypes(23);
            WritePromo(Header("P23", 23), Props("P23"), Table("SPromoExSpType23", "SPromoID,VipGrade,IsFirstSale:Int32,Integral:Decimal",
                new object[] { "P23", "GOLD", 1, 50m }));
            // the member's earlier bills can only be counted online; without that module the promotion is not listed
            DataTable detail = Detail(Line(1, "G1", 1, 100m));
            Assert.Empty(Ids(SPromoEx.GetSPromoExList(Day, "C1", detail, "V1")));
            Assert.Equal(new[] { 100m }, Amounts(Apply(detail, "V1")));
        }

        [Fact]
        public void Type24SpreadsTheBundlePriceOverACompleteBundle()
        {
            NewDb("G1,A,100", "G2,B,60", "G3,C,30");
            WriteTypes(24);
            WritePromo(Header("P24", 24), Props("P24"), Table("SPromoExSpType24", "SPromoID,ID,Package,Amount:Decimal", new object[] { "P24", "K1", "set", 150m }),
                Table("SPromoEx24GoodsCondition", "ID,GroupID:Int32,FieldName,Value,Quantity:Int32", new object[] { "K1", 1, "Brand", "A", 1 }, new object[] { "K1", 2, "Brand", "B", 1 }));
            // one A plus one B sell for 150: G1 100/160*150=93.75, G2 the rest 56.25; G3 is outside the bundle
            Assert.Equal(new[] { 93.75m, 56.25m, 30m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 60m), Line(3, "G3", 1, 30m)), "")));
        }

        [Fact]
        public void Type25DiscountsContentItemsPerConditionSet()
        {
            NewDb("A1,A,100", "A2,A,100", "B1,B,80", "B2,B,80");
            WriteTypes(25);
            WritePromo(Header("P25", 25), Props("P25"), Rule("SPromoExGoodsCondition", "P25", "Brand", "A"), Rule("SPromoExGoodsContent", "P25", "Brand", "B"),
                Table("SPromoExSpType25", "SPromoID,ConditionQuantity:Int32,ContentQuantity:Int32,Surcharge:Decimal,Discount:Decimal", new object[] { "P25", 2, 1, 0m, 0.5m }));
            // two A items make one set, which gives one B item at 0.5: 80*0.5=40
            Assert.Equal(new[] { 100m, 100m, 40m, 80m }, Amounts(Apply(Detail(Line(1, "A1", 1, 100m), Line(2, "A2", 1, 100m), Line(3, "B1", 1, 80m), Line(4, "B2", 1, 80m)), "")));
            // SuitType 1, both B items free (discount 0) for a surcharge of 10: the zero total splits it evenly, 5 each
            WritePromo(Header("P25S", 25), Props("P25S", "SuitType=1"), Rule("SPromoExGoodsCondition", "P25S", "Brand", "A"), Rule("SPromoExGoodsContent", "P25S", "Brand", "B"),
                Table("SPromoExSpType25", "SPromoID,ConditionQuantity:Int32,ContentQuantity:Int32,Surcharge:Decimal,Discount:Decimal", new object[] { "P25S", 2, 1, 10m, 0m }));
            Assert.Equal(new[] { 100m, 100m, 5m, 5m }, Amounts(Apply(Detail(Line(1, "A1", 1, 100m), Line(2, "A2", 1, 100m), Line(3, "B1", 1, 80m), Line(4, "B2", 1, 80m)), "", "P25S")));
        }

        /// <summary>Two promotions of a type that start on the same day; A lapses first.</summary>
        static DataTable Headers(int type)
        {
            object[] a = HeaderRow("P" + type + "A", type), b = HeaderRow("P" + type + "B", type);
            a[4] = Day.AddYears(50);
            b[4] = Day.AddYears(60);
            return Table("SPromoEx", HeaderColumns, a, b);
        }

        [Fact]
        public void Type26PriceByGoodsAndColourFromThePromotionLapsingFirst()
        {
            NewDb("G1,A,200");
            WritePromo(Headers(26), Props("P26A"), Props("P26B"), Table("SPromoExSpType26", "SPromoID,Goods_No,ColorID,IsDiscount:Int32,Discount:Decimal,UnitPrice:Decimal",
                new object[] { "P26A", "g1", "red", 1, 0.6m, 0m }, new object[] { "P26B", "G1", "RED", 0, 0m, 150m }));
            // P26A lapses first: 0.6 of the unit price 200 = 120
            DataRow price = SPromoEx26.GetGoodsRetailPrice(Day, "C1", "G1", "RED", "").Rows[0];
            Assert.Equal("P26A|120", price["SPromoID"] + "|" + price["RetailPrice"]);
        }

        [Fact]
        public void Type27PriceByGoodsLengthColourAndSizeFromThePromotionLapsingFirst()
        {
            NewDb("G1,A,200");
            WritePromo(Headers(27), Props("P27A"), Props("P27B"), Table("SPromoExSpType27", "SPromoID,Goods_No,Long,ColorID,Size,IsDiscount:Int32,Discount:Decimal,UnitPrice:Decimal",
                new object[] { "P27A", "G1", "L", "RED", "M", 0, 0m, 99m }, new object[] { "P27B", "G1", "L", "RED", "M", 1, 0.5m, 0m }));
            // P27A lapses first: its fixed price 99 for G1 L/RED/M
            DataRow price = SPromoEx27.GetGoodsRetailPrice(Day, "C1", "G1", "L", "RED", "M", "").Rows[0];
            Assert.Equal("P27A|99", price["SPromoID"] + "|" + price["RetailPrice"]);
        }
    }
}
