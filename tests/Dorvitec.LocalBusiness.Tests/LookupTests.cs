/*
 * Checks the till's read-side lookups against a shop that ShopDb.LoadShop writes through the
 * library's own loaders. The areas are barcode cutting rules, grid column settings, goods and
 * barcode searches limited by the user's brands and the shop's brand list, scanner-file
 * resolution, pricing and shop stock. Each test starts from LoadShop or
 * GenericBusiness.UpdateDatabase, and may add tables such as PC01 or SC01 through WriteTableToDB
 * or direct SQL. Results are flattened by Col, so each expected string depends on the column list
 * and sort order passed to it.
 */
using System;
using System.Data;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    /// <summary>
    /// The till's lookups on a shop loaded through the library's loaders (see ShopDb.LoadShop).
    /// </summary>
    public class LookupTests : ShopDb
    {
        [Fact]
        public void BarcodeRulesAreReplacedAndCutScannedCodesToAKnownBarcode()
        {
            LoadShop();
            var bll = new BarcodeSettingBusiness();
            const string cols = "AutoID:Int32,BarcodeMode,Length:Int32,StartBit:Int32,EndBit:Int32";
            bll.WriteBarcodeSetting(Ds(Table("BarcodeSetting", cols, R(1, "old", 12, 1, 7))));
            // The second write replaces the first, so rule old is gone. The two new rules differ
            // by Length, 9 for tail and 11 for mid, and the examples below each meet the rule
            // whose Length equals the scan's length.
            bll.WriteBarcodeSetting(Ds(Table("BarcodeSetting", cols, R(1, "tail", 9, 0, 2), R(2, "mid", 11, 3, 9))));
            // Sorted by BarcodeMode, mid comes before tail; the overload given 11 returns only the
            // rule whose Length is 11.
            Assert.Equal("mid,tail", Col(bll.GetBarcodeSettingData(), "BarcodeMode", "BarcodeMode"));
            Assert.Equal("mid", Col(bll.GetBarcodeSettingData(11), "BarcodeMode"));
            // The 9-character scan meets the tail rule. The expected code is the scan without its
            // last two characters, barcode 6900001 of G1 (NIKE), a brand U1 may sell.
            Assert.Equal("6900001", GoodsBusiness.GetBarcodeByOption("U1", "C01", "690000199"));
            // The 11-character scan meets the mid rule: counting from 1, characters 3 to 9 of
            // AB69000029Z are 6900002, a G1 barcode.
            Assert.Equal("6900002", GoodsBusiness.GetBarcodeByOption("U1", "C01", "AB69000029Z"));
            // the cut code 6900003 is a brand U1 may not sell: the code stays as scanned
            Assert.Equal("690000399", GoodsBusiness.GetBarcodeByOption("U1", "C01", "690000399"));
        }

        [Fact]
        public void GridColumnLengthsAndRulesAreReplacedAndRead()
        {
            // Only the schema is needed here, so no shop is loaded.
            new GenericBusiness().UpdateDatabase();
            var len = new ColumnLengthBusiness();
            const string cols = "TableName,ColumnName,Length:Int32";
            len.WriteColumnLength(Ds(Table("ColumnLength", cols, R("Goods", "Goods_No", 10))));
            // The second write replaces the whole table, so the Goods_No length of 10 is gone and
            // two rows remain.
            len.WriteColumnLength(Ds(Table("ColumnLength", cols, R("Goods", "Goods_No", 20), R("Goods", "Goods_Name", 40))));
            Assert.Equal(2, len.GetColumnLengthData().Rows.Count);
            // Table and column names are trimmed and matched without case; a column with no row
            // gives 0.
            Assert.Equal(20, len.GetColumnLength(" goods", "GOODS_NO "));
            Assert.Equal(0, len.GetColumnLength("Goods", "Brand"));
            var rules = new ColumnRulesBusiness();
            rules.WriteColumnRules(Ds(Table("ColumnRules", "TableName,ColumnName,Caption,DisplayIndex:Int32", R("Goods", "Goods_Name", "Name", 2),
                R("Goods", "Goods_No", "Code", 1), R("Barcode", "Barcode", "Bar", 1))));
            // Only the Goods rules come back, in DisplayIndex order: Code (1) before Name (2),
            // although they were written the other way round. Col keeps the returned order because
            // no sort is given.
            Assert.Equal("Code,Name", Col(rules.GetColumnRules("goods "), "Caption"));
        }

        [Fact]
        public void GoodsAreValidatedAndSearchedWithinTheUsersBrandsAndTheShopsList()
        {
            LoadShop();
            var bll = new GoodsBusiness();
            // The goods code is trimmed and matched without case; G3 gives no row because it is
            // shut out.
            Assert.Equal("Running Shoe", bll.GetGoods(" g1 ").Rows[0]["Goods_Name"]);
            Assert.Equal(0, bll.GetGoods("G3").Rows.Count);
            // U1 holds brand NIKE only, so G1 passes and the ADI goods G2 fails. U2's all-brands
            // right passes G2 but not the shut-out G3.
            Assert.True(bll.IsExistGoods("u1", "g1"));
            Assert.False(bll.IsExistGoods("U1", "G2"));
            Assert.True(bll.IsExistGoods("U2", "G2"));
            Assert.False(bll.IsExistGoods("U2", "G3"));
            // shop C02 lists brand ADI only; C01 has no list
            Assert.True(bll.IsExistGoods("C01", "U1", "G1"));
            Assert.False(bll.IsExistGoods("C02", "U1", "G1"));
            // With an empty user only the shop's list applies: ADI's G2 passes at C02 and NIKE's
            // G1 does not.
            Assert.True(bll.IsExistGoods("C02", "", "G2"));
            Assert.False(bll.IsExistGoods("C02", "", "G1"));
            // the all-brands right at a shop with a list: the list limits the goods
            Assert.True(bll.IsExistGoods("C02", "U2", "G2"));
            Assert.False(bll.IsExistGoods("C02", "U2", "G1"));
            // G1's own name for BLK, Jet Black from DictGoodsColor, wins over the dictionary's
            // Black; RED has no own name and falls back to Red.
            Assert.Equal("Jet Black|Red", bll.GetGoodsColor("g1", " blk") + "|" + bll.GetGoodsColor("G1", "RED"));
            Assert.Equal("BLK|Jet Black,RED|Red", Col(bll.GetGoodsColor("G1"), "ColorID|Color", "ColorID"));
            Assert.Equal("L1", Col(bll.GetGoodsLong("G1"), "Long"));
            // Sizes come from G1's size class A in DisplayIndex order.
            Assert.Equal("S,M,L", Col(bll.GetGoodsSize("G1"), "Size"));
            // The text pb meets G1's HelpRemember PB without case. The text cap finds only the ADI
            // goods, which U1 may not see.
            Assert.Equal("G1|Running Shoe", Col(bll.GetGoodsTableByUser("u1", "pb"), "Goods_No|Goods_Name"));
            Assert.Equal("", Col(bll.GetGoodsTableByUser("U1", "cap"), "Goods_No"));
            // For U2 the text c also occurs in G3's name Old Sock, but G3 is shut out, leaving G2
            // (Cap, CP).
            Assert.Equal("G2", Col(bll.GetGoodsTableByUser("U2", "c"), "Goods_No"));
            // The price column follows the shop: C01's is DpPrice2 (see the pricing test), so G1
            // costs 90.
            Assert.Equal("G1|90", Col(bll.GetGoodsTableByUserIncludeDbPrice("C01", "U1", "shoe"), "Goods_No|UnitPrice"));
        }

        [Fact]
        public void ScannedBarcodeResolvesToGoodsColourSizeAndPriceForTheUser()
        {
            LoadShop();
            var bll = new BarcodeBusiness();
            // The scanned code is trimmed. With a user the colour gets G1's own name and the size
            // its field name, L being S3; with no shop the price is the tag price 100.
            Assert.Equal("G1|BLK|L", Col(bll.GetBarcode(" 6900002 "), "Goods_No|ColorID|Size"));
            Assert.Equal("G1|Jet Black|S3|100", Col(bll.GetBarcode("6900002", "u1"), "Goods_No|Color|SizeFieldName|DpPrice"));
            // 6900003 belongs to the ADI goods G2, outside U1's brands.
            Assert.Equal(0, bll.GetBarcode("6900003", "U1").Rows.Count);
            // With shop C01 the price becomes C01's DpPrice2 of 90. 6900004 gives no row because
            // its size XL is not in class A.
            Assert.Equal("G1|Red|S2|90", Col(bll.GetBarcode("6900001", "c01", "U1"), "Goods_No|Color|SizeFieldName|DpPrice"));
            Assert.Equal(0, bll.GetBarcode("6900004", "C01", "U1").Rows.Count);
            // IsExistBarcode keeps the same rules: brand for U1, size class for 6900004, and C02's
            // ADI-only list for U2 even with all brands.
            Assert.True(bll.IsExistBarcode("u1", "6900001"));
            Assert.False(bll.IsExistBarcode("U1", "6900003"));
            Assert.False(bll.IsExistBarcode("U1", "6900004"));
            Assert.True(bll.IsExistBarcode("C02", "U2", "6900003"));
            Assert.False(bll.IsExistBarcode("C02", "U2", "6900001"));
            // These options set a cut by position, used here with no barcode rules loaded. The
            // results fit taking up to 7 characters from position 3, counting from 1, so
            // XX690000199 gives 6900001.
            new OptionsBusiness().WriteOptions(Ds(Table("Options", "NAME,Data", R("BarcodeStartNum", "3"), R("BarcodeEndNum", "7"))));
            Assert.Equal("6900001", GoodsBusiness.GetBarcodeByOption("U1", "C01", "XX690000199"));
            // a code typed without the scanner's extra characters: the cut takes what is left
            Assert.Equal("00001", GoodsBusiness.GetBarcodeByOption("U1", "C01", "6900001"));
        }

        [Fact]
        public void ScannerFileResolvesEachBarcodeWithPriceMoneyAndStatus()
        {
            LoadShop();
            var bll = new GoodsBusiness();
            // The scanner file's two columns hold the barcode and the count, as the Barcode and
            // Counts output shows. The rows are one sellable code, one of a brand U1 lacks, one
            // with a size outside the class and one unknown code.
            DataTable scans = Table("Scan", "条形码,数量:Int32", R("6900001", 2), R("6900003", 1), R("6900004", 1), R("999", 5));
            const string cols = "Barcode|Counts|Goods_No|Color|Size|UnitPrice|Money|FieldName|Status";
            // 6900001 is priced at C01's DpPrice2 90, so Money is 2 × 90 = 180 with status 0.
            // 6900003 is still priced at G2's 45 but marked -2, and 6900004 has no size field and
            // -7. The unknown 999 has empty goods, Money 0 and -1; the empty values come from Col
            // turning nulls into empty text.
            string expected = "6900001|2|G1|Red|M|90|180|S2|0,6900003|1|G2|Red|S|45|45|S1|-2,6900004|1|G1|Red|XL|90|90||-7,999|5||||0|0||-1";
            // Sorting by Barcode fixes the row order; each later call is given its own copy of the
            // scan table.
            Assert.Equal(expected, Col(bll.GetGoodsInfoByBarcode("u1", "c01", "W1", Ds(scans), false, false, false).Tables[0], cols, "Barcode"));
            // With the last flag true, the first row (6900001) is priced at the tag price 100, so
            // Money is 2 × 100 = 200.
            Assert.Equal("100|200", Col(bll.GetGoodsInfoByBarcode("U1", "C01", "W1", Ds(scans.Copy()), false, false, true).Tables[0], "UnitPrice|Money", "Barcode").Split(',')[0]);
            // The overload without a warehouse gives the same rows.
            Assert.Equal(expected, Col(bll.GetGoodsInfoByBarcode("u1", "c01", Ds(scans.Copy()), false).Tables[0], cols, "Barcode"));
        }

        [Fact]
        public void ItemIsPricedWithTheShopsTagPriceAndPriceTable()
        {
            LoadShop();
            var goods = new GoodsBusiness();
            // C01 prices at DpPrice2 (90). C02 has no DpPriceType and uses the tag price UnitPrice
            // (100). Unknown goods give -1.
            Assert.Equal(90m, goods.GetGoodsDpPriceByCustomer("C01", "g1"));
            Assert.Equal(100m, goods.GetGoodsDpPriceByCustomer("C02", "G1"));
            Assert.Equal(-1m, goods.GetGoodsDpPriceByCustomer("C01", "G9"));
            var cust = new CustomerBusiness();
            Assert.Equal("DpPrice2", cust.GetDpPriceFieldNameByCustomer(" c01"));
            // The balance field is the other way round: C01 has no BalancePriceType and gets
            // UnitPrice, while C02's BalancePriceType gives DpPrice2.
            Assert.Equal("UnitPrice|DpPrice2", cust.GetBalanceDpPriceFieldNameByCustomer("C01") + "|" + cust.GetBalanceDpPriceFieldNameByCustomer("C02"));
            Assert.Equal("UnitPrice", cust.GetDpPriceFieldNameByCustomerTable(cust.GetCustomer("C02")));
            var bll = new GenericBusiness();
            // No price table exists yet for C01, so the answer is null.
            Assert.Null(bll.GetGoodsPriceByCustomer("C01", "G1"));
            // Written under the name PC01, which the lookups below read as C01's price table.
            bll.WriteTableToDB(Table("P", "Goods_No,ColorID,Long,Size,UnitPrice:Decimal", R("G1", "", "", "", 80m), R("G1", "RED", "", "", 75m),
                R("G1", "RED", "L1", "M", 70m), R("G2", "", "", "", 40m)), "PC01");
            // Customer and goods are trimmed and matched without case; the three G1 rows come
            // back, not G2's.
            Assert.Equal(3, bll.GetGoodsPriceByCustomer("C01 ", " g1").Rows.Count);
            // The most exact row wins. Colour, length and size all matching gives 70; size L has
            // no row, so the colour-only row gives 75; BLK has none, so the goods-wide row gives
            // 80.
            Assert.Equal("70", Col(bll.GetGoodsPriceByCustomer("C01", "G1", "RED", "L1", "M"), "UnitPrice"));
            Assert.Equal("75", Col(bll.GetGoodsPriceByCustomer("C01", "G1", "RED", "L1", "L"), "UnitPrice"));
            Assert.Equal("80", Col(bll.GetGoodsPriceByCustomer("C01", "G1", "BLK", "L1", "M"), "UnitPrice"));
            // Without the MarkeyVipPriceType option the VIP price is decimal.MinValue. Set to the
            // same value as C01's DpPriceType, it gives G1's DpPrice2 of 90.
            Assert.Equal(decimal.MinValue, Common.GetMarkeyVipPrice("G1"));
            new OptionsBusiness().WriteOptions("MarkeyVipPriceType", "吊牌价2");
            Assert.Equal(90m, Common.GetMarkeyVipPrice("G1"));
        }

        [Fact]
        public void ShopStockOfAnItemIsTheSnapshotLessTodaysSales()
        {
            LoadShop();
            var bll = new GenericBusiness();
            // SC01 holds C01's stock snapshot per colour and length, with sizes in S1 to S3; PC01
            // gives retail price 80.
            bll.WriteTableToDB(Table("S", "Goods_No,ColorID,Long,S1:Int32,S2:Int32,S3:Int32,Total:Int32", R("G1", "RED", "L1", 1, 5, 2, 8), R("G1", "BLK", "L1", 0, 0, 3, 3)), "SC01");
            bll.WriteTableToDB(Table("P", "Goods_No,ColorID,Long,Size,UnitPrice:Decimal", R("G1", "", "", "", 80m)), "PC01");
            // Sale K1 falls on the stock day and sells 2 of G1 RED L1 M; K2 is a day earlier and
            // sells 4.
            Scalar(@"INSERT INTO LocalCheck (CheckID, Customer_ID, CheckDate, Type, Status, Posted) VALUES ('K1', 'C01', '2026-01-02 10:00:00', 0, 0, 0), ('K2', 'C01', '2026-01-01 10:00:00', 0, 0, 0);
                INSERT INTO LocalCheckDetail (CheckID, GoodsId, ColorID, GoodsLong, GoodsSize, Quantity) VALUES ('K1', 'G1', 'RED', 'L1', 'M', 2), ('K2', 'G1', 'RED', 'L1', 'M', 4)");
            DateTime day = new DateTime(2026, 1, 2);
            // The snapshot has two rows for G1.
            Assert.Equal(2, bll.GetGoodsStockByCustomer("C01", " g1").Rows.Count);
            DataTable stock = bll.GetCustomerStockByGoods("u1", "C01", "g1", day);
            // Only the sale on the stock day is taken off: RED M is 5 - 2 = 3 and K2's 4 is not
            // subtracted. Every other size keeps its snapshot count; rows are sorted by colour and
            // size.
            Assert.Equal("BLK|L|3,BLK|M|0,BLK|S|0,RED|L|2,RED|M|3,RED|S|1", Col(stock, "ColorID|GoodsSize|Quantity", "ColorID,GoodsSize"));
            const string cols = "CustomerId|CustomerAbbrev|GoodsId|GoodsName|ColorName|GoodsLong|GoodsSize|Quantity|DpPrice|RetailPrice";
            // Barcode 6900001 is G1 RED L1 M, with quantity 3, DpPrice 90 from C01's DpPrice2 and
            // RetailPrice 80 from PC01. ColorName shows the colour code RED.
            Assert.Equal("C01|Shop One|G1|Running Shoe|RED|L1|M|3|90|80", Col(bll.GetCustomerStockByBarcode("U1", "c01", "6900001", day), cols));
            // With the flag true, all six colour and size rows of G1 come back.
            Assert.Equal(6, bll.GetCustomerStockByBarcode("U1", "C01", "6900001", day, true).Rows.Count);
            // a locale with a decimal comma keeps a fractional price whole
            Scalar("UPDATE PC01 SET UnitPrice=79.5");
            // Col formats with the current culture, so 79.5 shows as 79,5. The culture is restored
            // in finally so the other tests keep theirs.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                Assert.Equal("90|79,5", Col(bll.GetCustomerStockByBarcode("U1", "C01", "6900001", day), "DpPrice|RetailPrice"));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            // a fuzzy search "1" finds G1 with the colour names of G1's own colours
            Assert.Equal("JET BLACK,RED", Col(bll.GetCustomerStockByFuzzyGoods("u1", "C01", "1", day).DefaultView.ToTable(true, "ColorName"), "ColorName", "ColorName"));
            // with no price table each goods gets its own type 7 price, not the one of the search text
            bll.DropTable("PC01");
            // Promotion P7 of type 7 is in force on the stock day, posted and not cancelled, and
            // lists G1 at 79. With PC01 dropped, the fuzzy search takes G1's retail price from it.
            Scalar(@"INSERT INTO SPromoEx (SPromoID, SPromoTypeID, TakeEffectDate, LapseDate, Posted, Cancel) VALUES ('P7', 7, '2025-12-01 00:00:00', '2026-02-01 00:00:00', 1, 0);
                INSERT INTO SPromoExProp VALUES ('P7', 'SpDateType', '1'); INSERT INTO SPromoExSpType7 VALUES ('P7', 0, 'G1', 0, 1, 79)");
            // ToTable(true, ...) keeps distinct values, so one price shows for all of G1's rows.
            Assert.Equal("79", Col(bll.GetCustomerStockByFuzzyGoods("u1", "C01", "1", day).DefaultView.ToTable(true, "RetailPrice"), "RetailPrice"));
        }
    }
}
