/*
 * Runs each promotion type from 1 to 13 end to end and checks the result against hand-worked
 * figures. Most tests write a promotion's header, property switches and tier rows through Promo
 * and Tiers. They then run a sale detail through Apply and compare the line amounts, status texts
 * or side tables it returns. Several tests call Promo again with the same ID inside one test, so
 * each assertion reads the setup written just before it. Types 7 and 11 are not applied to a sale;
 * they are queried through their static lookups for the fixture's Day and account C1.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    /// <summary>
    /// The array assertions compare Amounts in detail line order, so every expected array lists the
    /// lines as Line numbered them.
    /// </summary>
    public class SPromoTypeTests : SPromoFixture
    {
        [Fact]
        public void Type1BuyNConditionItemsGetTheCheapestAsGift()
        {
            // With no property switches the gift is the cheapest line, and a gift is charged the
            // surcharge in place of its amount, so the 50 line becomes 10 rather than 40.
            Promo("P1", 1, new string[0], Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P1", 2, 10m, 1 }));
            // buy 2 (100, 80), the cheapest third line is the gift for the surcharge 10
            Assert.Equal(new[] { 100m, 80m, 10m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 80m), Line(3, "G3", 1, 50m)), "")));
            // MaxPay buy 1, get 1 free, not repeated: one application, so 40 is the gift and only 60 its main line
            Promo("P1", 1, new[] { "MaxPay=1" }, Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P1", 1, 0m, 1 }));
            DataSet ds = Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 80m), Line(3, "G3", 1, 60m), Line(4, "G4", 1, 40m)), "");
            Assert.Equal(new[] { 100m, 80m, 60m, 0m }, Amounts(ds));
            // StatusDesc is read per line in detail order, which shows which lines took part in
            // the single application and which were left as plain sales.
            Assert.Equal(new[] { "销售", "销售", "促销", "促销" }, ds.Tables["Detail"].Rows.Cast<DataRow>().Select(r => r["StatusDesc"].ToString()).ToArray());
        }

        [Fact]
        public void Type2QuantityTierDiscountsFromTheNthLine()
        {
            // The tier's Discount is a multiplier on the line amount (0.8 keeps 80%), not a share
            // taken off, and the first line stays whole, so the discount starts at the line whose
            // position meets the condition.
            Promo("P2", 2, new string[0], Tiers(2, "ConditionQuantity:Int32,Surcharge:Decimal,Discount:Decimal", new object[] { "P2", 2, 0m, 0.8m }));
            // tier 2 reached by 3 lines: lines 2..3 at 0.8 -> 100, 50*0.8=40, 2*30*0.8=48
            Assert.Equal(new[] { 100m, 40m, 48m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 50m), Line(3, "G3", 2, 30m)), "")));
        }

        [Fact]
        public void Type3SpendXGetGiftLinesAtTheSurcharge()
        {
            Promo("P3", 3, new string[0], Tiers(3, "ConditionAmount:Decimal,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P3", 200m, 5m, 1 }));
            // 150+100 reach 200, the remaining line (40) is the gift for the surcharge 5
            Assert.Equal(new[] { 150m, 100m, 5m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m), Line(3, "G3", 1, 40m)), "")));
        }

        [Fact]
        public void Type4SpendXTakesAnAmountOffTheContentLines()
        {
            // The last line takes the remainder of the 30 rather than its own share, so the two
            // cuts add up to exactly 30 whatever the rounding of the first share (30*150/250 = 18,
            // then 30-18 = 12).
            Promo("P4", 4, new string[0], Tiers(4, "ConditionAmount:Decimal,Surcharge:Decimal,SPromoAmount:Decimal", new object[] { "P4", 200m, 0m, 30m }));
            // 250 >= 200: 30 off by share, 150-30*150/250=132, 100-(30-18)=88
            Assert.Equal(new[] { 132m, 88m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "")));
            // repeated with PriceWay 1: 250 takes the tier 100 twice; the 50 left caps the 60 off, cut from the smaller line first
            WritePromo(Header("P4L", 4), Props("P4L", "LoopCalculate=1", "PriceWay=1"), Tiers(4, "ConditionAmount:Decimal,Surcharge:Decimal,SPromoAmount:Decimal", new object[] { "P4L", 100m, 0m, 30m }));
            // Apply runs P4L here; two applications would take 2*30 = 60 off, but only 50 is left
            // above the two tiers of 100, so the 100 line drops by 50 and the 150 line keeps its
            // amount.
            Assert.Equal(new[] { 150m, 50m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "", "P4L")));
        }

        [Fact]
        public void Type5SpendXDiscountsTheBill()
        {
            Promo("P5", 5, new string[0], Tiers(5, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P5", 200m, 0m, 0.9m }));
            // 250 >= 200 at 0.9: cut 25 by share, 150-15=135, 100-10=90
            Assert.Equal(new[] { 135m, 90m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "")));
            // content brand B only: the cut is 0.1 of the content line G2, 100-10=90; G1 stays 150
            AddGoods("G1,A,150", "G2,B,100");
            // Only G2 is content, yet the discount is still applied though G2 alone (100) is below
            // 200, so the condition is met by the whole sale of 250, not by the content lines.
            WritePromo(Header("P5B", 5), Props("P5B"), Tiers(5, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P5B", 200m, 0m, 0.9m }),
                Table("SPromoExGoodsContent", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "P5B", 1, "Brand", "B" }));
            Assert.Equal(new[] { 150m, 90m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "", "P5B")));
            // content free (discount 0) for a surcharge of 10: the zero total splits it evenly, 5 each
            Promo("P5", 5, new string[0], Tiers(5, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P5", 200m, 10m, 0m }));
            // Promo rewrites P5 with a free-content tier; Apply names it explicitly, and the
            // result shows the earlier brand setup of P5B plays no part.
            Assert.Equal(new[] { 5m, 5m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "", "P5")));
        }

        [Fact]
        public void Type6SpendXGivesAVoucherAndSharesTheSurcharge()
        {
            // ReturnTicketType 1 turns the tier's SPromoAmount into a voucher instead of a price
            // cut, so the line amounts only grow by the surcharge.
            Promo("P6", 6, new[] { "ReturnTicketType=1" },
                Tiers(6, "ConditionAmount:Decimal,Surcharge:Decimal,SPromoAmount:Decimal", new object[] { "P6", 200m, 10m, 30m }));
            DataSet ds = Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "");
            // 250 >= 200: voucher 30; surcharge 10 by share, 150+6=156, 100+4=104
            Assert.Equal(new[] { 156m, 104m }, Amounts(ds));
            // The voucher row in TokenCoil carries the full tier amount of 30, independent of how
            // the surcharge was split over the lines.
            Assert.Equal(30m, ds.Tables["TokenCoil"].Rows[0]["Amount"]);
        }

        [Fact]
        public void Type7GivesTheSpecialRetailPriceOfAGoods()
        {
            // Two tier rows show both pricing modes: G1 with IsDiscount 0 takes the fixed
            // UnitPrice and ignores its Discount of 1, while G2 with IsDiscount 1 takes Discount
            // times its retail price and ignores its UnitPrice of 0.
            Promo("P7", 7, new[] { "Digits=1" }, Tiers(7, "GroupID:Int32,Goods_No,IsDiscount:Int32,Discount:Decimal,UnitPrice:Decimal",
                new object[] { "P7", 0, "G1", 0, 1m, 79.94m }, new object[] { "P7", 0, "G2", 1, 0.75m, 0m }));
            // G2 gets a goods row because its promotion price is derived from its retail price
            // 199.9; G1's fixed price needs none.
            AddGoods("G2,,199.9");
            // Each result row is turned into "ID price" and the rows are joined with commas, so a
            // goods with no promotion price gives an empty string.
            Func<string, string> price = goods => string.Join(",", SPromoEx7.GetGoodsRetailPrice(Day, "C1", goods, "").Rows.Cast<DataRow>().Select(r => r["SPromoID"] + " " + r["RetailPrice"]));
            // fixed 79.94 and 0.75 * 199.9 = 149.925, each to the promotion's 1 digit
            Assert.Equal("P7 79.9", price("G1"));
            Assert.Equal("P7 149.9", price("G2"));
            // G3 has no tier row, so no row comes back.
            Assert.Equal("", price("G3"));
        }

        [Fact]
        public void Type8NItemsAtAFixedPriceForEachSuitType()
        {
            // Four headers are written in one SPromoEx table, so the database is prepared and the
            // type 8 catalogue written directly rather than through Promo.
            new GenericBusiness().UpdateDatabase();
            WriteTypes(8);
            AddGoods("G1,B", "G2,B");
            string[] ids = { "P80", "P81", "P82", "P83" };
            // Only P83 has condition and content goods tables: two condition groups of one goods
            // each form the bundle G1 plus G2, and one content group holds both, so G3 is outside
            // the bundle and keeps 60.
            WritePromo(Table("SPromoEx", HeaderColumns, ids.Select(id => HeaderRow(id, 8)).ToArray()),
                Props("P80", "SuitType=0"), Props("P81", "SuitType=1"), Props("P82", "SuitType=2"), Props("P83", "SuitType=3"),
                Tiers(8, "ConditionQuantity:Int32,Surcharge:Decimal,Price:Decimal", new object[] { "P80", 2, 0m, 50m }, new object[] { "P81", 2, 0m, 50m },
                    new object[] { "P82", 2, 0m, 50m }, new object[] { "P83", 2, 0m, 150m }),
                Table("SPromoExGoodsCondition", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "P83", 1, "Goods_No", "G1" }, new object[] { "P83", 2, "Goods_No", "G2" }),
                Table("SPromoExGoodsContent", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "P83", 1, "Goods_No", "G1" }, new object[] { "P83", 1, "Goods_No", "G2" }));
            // One sale table is reused for all four promotions; every expected array is worked
            // from its original amounts 100, 80 and 60.
            DataTable sale = Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 80m), Line(3, "G3", 1, 60m));
            // 0: from the 2nd line on at 50
            Assert.Equal(new[] { 100m, 50m, 50m }, Amounts(Apply(sale, "", "P80")));
            // 1: each block of 2 lines shares 50 by retail price: 50*100/180=27.78, 50-27.78=22.22; 60 is no block
            Assert.Equal(new[] { 27.78m, 22.22m, 60m }, Amounts(Apply(sale, "", "P81")));
            // 2: every content line at 50
            Assert.Equal(new[] { 50m, 50m, 50m }, Amounts(Apply(sale, "", "P82")));
            // 3: bundle G1+G2 at 150 spread by unit price: 150*100/180=83.33, 150-83.33=66.67
            Assert.Equal(new[] { 83.33m, 66.67m, 60m }, Amounts(Apply(sale, "", "P83")));
        }

        [Fact]
        public void Type9DiscountsTheFirstLinesInTheMembersBirthdayMonth()
        {
            // Two tiers, one line at 0.9 and two lines at 0.8; the highest tier reached prices
            // every counted line, so the first line gets 0.8 as well, not 0.9.
            Promo("P9", 9, new[] { "BirthdayMonth=1" }, Tiers(9, "ConditionQuantity:Int32,Surcharge:Decimal,Discount:Decimal,Amount:Decimal",
                new object[] { "P9", 1, 0m, 0.9m, 0m }, new object[] { "P9", 2, 0m, 0.8m, 0m }));
            // AddYears(-30) keeps today's month, so the member's birthday month is the current
            // month whenever the test runs.
            AddVip("V1", "GOLD", DateTime.Today.AddYears(-30));
            // 2 lines reach tier 2: both at 0.8 -> 80, 40
            Assert.Equal(new[] { 80m, 40m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 50m)), "V1")));
            // Without a member the birthday condition fails and both lines keep their amounts.
            Assert.Equal(new[] { 100m, 50m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 50m)), "")));
        }

        [Fact]
        public void Type10PairsMakeTheCheaperItemFree()
        {
            // No tier rows are needed; the pairs follow price order, not line order, and in each
            // pair the cheaper line becomes 0.
            Promo("P10", 10, new string[0]);
            // by price: (100, 80) and (60, 50); 80 and 50 are free
            Assert.Equal(new[] { 100m, 0m, 60m, 0m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 80m), Line(3, "G3", 1, 60m), Line(4, "G4", 1, 50m)), "")));
        }

        [Fact]
        public void Type11GivesThePaymentDiscountsInForceOnTheDay()
        {
            new GenericBusiness().UpdateDatabase();
            // P11A has no date rows and no SpDateType and is still returned, while P11B and P11C
            // with SpDateType 2 are limited by their year, month and day rows, which differ only
            // in the day.
            WritePromo(Table("SPromoEx", HeaderColumns, HeaderRow("P11A", 11), HeaderRow("P11B", 11), HeaderRow("P11C", 11)),
                Props("P11A"), Props("P11B", "SpDateType=2"), Props("P11C", "SpDateType=2"),
                Table("SPromoExYear", "SPromoID,Year:Int32", new object[] { "P11B", 2026 }, new object[] { "P11C", 2026 }),
                Table("SPromoExMonth", "SPromoID,Month:Int32", new object[] { "P11B", 3 }, new object[] { "P11C", 3 }),
                Table("SPromoExDay", "SPromoID,Day:Int32", new object[] { "P11B", 5 }, new object[] { "P11C", 4 }),
                Tiers(11, "PaymentID,Discount:Decimal", new object[] { "P11A", "CASH", 0.95m }, new object[] { "P11B", "CARD", 0.9m }, new object[] { "P11C", "GIFT", 0.8m }));
            // P11B recurs on the 5th only, so the card discount is not in force on the 4th
            DataTable dt = SPromoEx11.GetPaymentDiscount(Day, "C1", "");
            // The rows are formatted as "PaymentID discount" and sorted, so the check does not
            // depend on the order the query returns them in.
            Assert.Equal("CASH 0.95,GIFT 0.8", string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["PaymentID"] + " " + Convert.ToDecimal(r["Discount"])).OrderBy(x => x)));
        }

        [Fact]
        public void Type12ListsTheLinesAMemberCanRedeemForPoints()
        {
            // One tier: a GOLD member may take G1 for 500 points plus a surcharge of 20.
            Promo("P12", 12, new string[0], Tiers(12, "VipGrade,IntegralAmount:Decimal,Goods_No,Surcharge:Decimal", new object[] { "P12", "GOLD", 500m, "G1", 20m }));
            AddVip("V1", "GOLD", new DateTime(1990, 1, 1));
            DataSet ds = Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 50m)), "V1");
            // line 1 (G1) can be had for 500 points and 20; the amounts stay
            Assert.Equal(new[] { 100m, 50m }, Amounts(ds));
            // Single also checks that G2, which has no tier row, gives no redeem row.
            DataRow row = ds.Tables["ExchangeIntegral"].Rows.Cast<DataRow>().Single();
            // ID holds the detail line number, not the promotion ID, and GoodsID the goods of that
            // line.
            Assert.Equal("1|G1|500|20", string.Join("|", row["ID"], row["GoodsID"], Convert.ToDecimal(row["ExchangeIntegral"]), Convert.ToDecimal(row["Surcharge"])));
        }

        [Fact]
        public void Type13SpendXDiscountsTheContentLinesPlusSurcharge()
        {
            // Unlike type 5, the content lines are discounted first and the surcharge is then
            // shared by the discounted amounts, 5*135/225 = 3 and the remaining 2 to the last
            // line.
            Promo("P13", 13, new string[0], Tiers(13, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P13", 200m, 5m, 0.9m }));
            // 250 >= 200 at 0.9: 135, 90 (225); surcharge 5 by share: 135+3=138, 90+2=92
            Assert.Equal(new[] { 138m, 92m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "")));
            // content free (discount 0) for a surcharge of 10: the zero total splits it evenly, 5 each
            Promo("P13", 13, new string[0], Tiers(13, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P13", 200m, 10m, 0m }));
            Assert.Equal(new[] { 5m, 5m }, Amounts(Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "")));
        }

        [Fact]
        public void Type1MinPayChargesTheChosenTiersSurchargeForTheGift()
        {
            Promo("P1", 1, new[] { "MinPay=1" }, Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P1", 1, 10m, 1 }));
            // buy 1 (100), the other line is the gift for the tier's surcharge 10
            Assert.Equal(new[] { 100m, 10m }, Amounts(Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 60m)), "")));
            // buy 1, get 1 for 12 on three lines: buy 130, the dearest other line is the gift; 50 finds no gift left
            Promo("P1", 1, new[] { "MinPay=1" }, Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P1", 1, 12m, 1 }));
            // Without LoopCalculate the tier is applied once, so after the 130 buy line and the 85
            // gift the 50 line stays a sale.
            Assert.Equal(new[] { 130m, 12m, 50m }, Amounts(Apply(Detail(Line(1, "G1", 1, 130m), Line(2, "G2", 1, 85m), Line(3, "G3", 1, 50m)), "")));
            // buy 1, get 2 for 20: both other lines are gifts, 10 each
            Promo("P1", 1, new[] { "MinPay=1" }, Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P1", 1, 20m, 2 }));
            // The surcharge 20 is for the whole tier, so the two gifts share it at 10 each.
            Assert.Equal(new[] { 130m, 10m, 10m }, Amounts(Apply(Detail(Line(1, "G1", 1, 130m), Line(2, "G2", 1, 85m), Line(3, "G3", 1, 50m)), "")));
            // buy 2 A, get 3 B for 30 beats buy 1, get 1 for 10 (gifts 120 to 90): all three B lines are gifts, 10 each
            AddGoods("A1,A", "A2,A", "B1,B", "B2,B", "B3,B", "A3,A", "A4,A");
            DataTable condition = Table("SPromoExGoodsCondition", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "P1", 1, "Brand", "A" });
            DataTable content = Table("SPromoExGoodsContent", "SPromoID,GroupID:Int32,FieldName,Value", new object[] { "P1", 1, "Brand", "B" });
            // The tier with the larger gift value wins: buy 2 gives 50+40+30 = 120 for 30, a gain
            // of 90, while buy 1 gives at best the 50 line for 10, a gain of 40.
            Promo("P1", 1, new[] { "MinPay=1" }, condition, content, Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32",
                new object[] { "P1", 2, 30m, 3 }, new object[] { "P1", 1, 10m, 1 }));
            Assert.Equal(new[] { 100m, 100m, 10m, 10m, 10m }, Amounts(Apply(Detail(Line(1, "A1", 1, 100m), Line(2, "A2", 1, 100m), Line(3, "B1", 1, 50m), Line(4, "B2", 1, 40m), Line(5, "B3", 1, 30m)), "")));
            // repeated buy 2, get 1 free: two A lines make one application, so only the dearest B line is free
            Promo("P1", 1, new[] { "MinPay=1", "LoopCalculate=1" }, condition, content, Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P1", 2, 0m, 1 }));
            // LoopCalculate would repeat the tier, but a second application needs two more A lines
            // and there are only two, so B2 and B3 keep their amounts.
            Assert.Equal(new[] { 100m, 100m, 0m, 40m, 30m }, Amounts(Apply(Detail(Line(1, "A1", 1, 100m), Line(2, "A2", 1, 100m), Line(3, "B1", 1, 50m), Line(4, "B2", 1, 40m), Line(5, "B3", 1, 30m)), "")));
            // repeated buy 1, get 1 free where A is also a gift: the three B lines are free for three A lines, the fourth A line stays a sale
            content.Rows.Add("P1", 1, "Brand", "A");
            Promo("P1", 1, new[] { "MinPay=1", "LoopCalculate=1" }, condition, content, Tiers(1, "ConditionQuantity:Int32,Surcharge:Decimal,SPromoQuantity:Int32", new object[] { "P1", 1, 0m, 1 }));
            DataSet ds = Apply(Detail(Line(1, "A1", 1, 100m), Line(2, "A2", 1, 90m), Line(3, "A3", 1, 80m), Line(4, "A4", 1, 70m), Line(5, "B1", 1, 60m), Line(6, "B2", 1, 60m), Line(7, "B3", 1, 60m)), "");
            Assert.Equal(new[] { 100m, 90m, 80m, 70m, 0m, 0m, 0m }, Amounts(ds));
            // Only the first four lines' statuses are checked: three A lines are the buy lines of
            // the three applications, and the fourth is neither bought nor given.
            Assert.Equal(new[] { "促销", "促销", "促销", "销售" }, ds.Tables["Detail"].Rows.Cast<DataRow>().Take(4).Select(r => r["StatusDesc"].ToString()).ToArray());
        }

        [Fact]
        public void Types5And13ExecTotalTheSaleAsTheirCheckDoes()
        {
            // One line of quantity 2 at 120, so the condition of 200 is met only when quantity is
            // counted in the total.
            DataTable sale = Detail(Line(1, "G1", 2, 120m));
            Promo("P5", 5, new[] { "PriceType=1" }, Tiers(5, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P5", 200m, 0m, 0.9m }));
            // 2*120=240 >= 200 at 0.9: 240-24=216
            Assert.Equal(new[] { 216m }, Amounts(Apply(sale, "", "P5")));
            Promo("P13", 13, new[] { "PriceType=1" }, Tiers(13, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P13", 200m, 0m, 0.9m }));
            // 2*120=240 >= 200: 2*(120*0.9)=216
            Assert.Equal(new[] { 216m }, Amounts(Apply(sale, "", "P13")));
            // a member's line at 90 (retail 120): listed on retail 240, but applied on the amount 180 < 200, so it stays 180
            Promo("P14", 13, new[] { "UseRetailPriceWhenVipNotDiscount=1" }, Tiers(13, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P14", 200m, 0m, 0.9m }));
            AddVip("V1", "GOLD", new DateTime(1990, 1, 1));
            // Both columns are changed on the shared sale row so the member's amount 180 agrees
            // with 2*90.
            sale.Rows[0]["RetailPriceUP"] = 90m;
            sale.Rows[0]["Amount"] = 180m;
            Assert.Equal(new[] { 180m }, Amounts(Apply(sale, "V1", "P14")));
        }

        [Fact]
        public void Type13AppliesAfterType12InTheSameSale()
        {
            new GenericBusiness().UpdateDatabase();
            // Both types are written before the two headers so the sale runs P12 and P13 in one
            // Apply.
            WriteTypes(12, 13);
            AddVip("V1", "GOLD", new DateTime(1990, 1, 1));
            WritePromo(Table("SPromoEx", HeaderColumns, HeaderRow("P12", 12, 1), HeaderRow("P13", 13, 2)), Props("P12"), Props("P13"),
                Tiers(12, "VipGrade,IntegralAmount:Decimal,Goods_No,Surcharge:Decimal", new object[] { "P12", "GOLD", 500m, "G1", 20m }),
                Tiers(13, "ConditionAmount:Decimal,Surcharge:Decimal,Discount:Decimal", new object[] { "P13", 200m, 0m, 0.9m }));
            // Type 12 leaves amounts unchanged, so type 13 still sees the full 250 and its
            // condition is met.
            DataSet ds = Apply(Detail(Line(1, "G1", 1, 150m), Line(2, "G2", 1, 100m)), "V1");
            // 250 >= 200 at 0.9: 135, 90; G1 stays redeemable
            Assert.Equal(new[] { 135m, 90m }, Amounts(ds));
            Assert.Single(ds.Tables["ExchangeIntegral"].Rows);
        }
    }
}
