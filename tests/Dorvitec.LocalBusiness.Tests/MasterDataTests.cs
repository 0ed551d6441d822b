/*
 * Loads a shop's master data in the server's shape through the library's own write methods, then
 * checks what each reload replaces. The areas are goods, barcodes, dictionaries, rights,
 * customers, options, payments, salespeople, suppliers and stock. ShopDb is the shared base:
 * LoadShop writes one fixed shop, and R, Col, Goods and ShopGoods build rows and compare results
 * for LookupTests too. Several keys are written with stray spaces or lower case, so the asserts
 * also show which keys the loaders trim and upper-case. Every test begins with LoadShop or
 * GenericBusiness.UpdateDatabase.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    /// <summary>
    /// A shop's master data in the form the server sends it, loaded through the library's own loaders.
    /// </summary>
    public abstract class ShopDb : TestDb
    {
        /// <summary>The code word RightBusiness.VerifyUser encrypts with.</summary>
        protected const string CodeWord = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Gathers its arguments into one row's values.
        /// </summary>
        protected static object[] R(params object[] values) { return values; }

        /// <summary>The rows as "a|b,a|b" for the columns "A|B", in the given sort order.</summary>
        protected static string Col(DataTable dt, string cols, string sort = "")
        {
            // dt.Select with an empty filter takes every row in the given sort order, or table
            // order when sort is empty. Convert.ToString turns DBNull into empty text and formats
            // numbers with the current culture. A table with no rows gives an empty string.
            return string.Join(",", dt.Select("", sort).Select(r => string.Join("|", cols.Split('|').Select(c => Convert.ToString(r[c])))));
        }

        protected static DataTable Goods(params object[][] rows)
        {
            // The goods columns as the server sends them, including ServerOnly, which no assertion
            // reads back.
            return Table("Goods", "Goods_No,Brand,Goods_Name,HelpRemember,Size_Class,UnitPrice:Decimal,DpPrice2:Decimal,ShutOut:Int32,_UpdateTimestamp:Double,ServerOnly", rows);
        }

        /// <summary>Goods G1 (NIKE, tag prices 100 and 90), G2 (ADI) and shut-out G3; shop C02 lists brand ADI only.</summary>
        protected static DataSet ShopGoods()
        {
            // G3 is shut out and G1's BLK has its own colour name. The single UpdateTimeList row
            // names ADI, which becomes C02's brand list when LoadShop writes these goods for C02.
            return Ds(Goods(R("G1", "NIKE", "Running Shoe", "PB", "A", 100m, 90m, 0, 100.0, "x"), R("G2", "ADI", "Cap", "CP", "A", 50m, 45m, 0, 120.0, "x"),
                    R("G3", "NIKE", "Old Sock", "OS", "A", 10m, 9m, 1, 90.0, "x")),
                Table("GoodsColor", "Goods_No,ColorID", R("G1", "RED"), R("G1", "BLK"), R("G2", "RED")),
                Table("DictGoodsColor", "Goods_No,ColorID,Color", R("G1", "BLK", "Jet Black")),
                Table("GoodsLong", "Goods_No,Long", R("G1", "L1"), R("G2", "L1")),
                Table("UpdateTimeList", "Key,UpdateTimestamp:Double", R("ADI", 120.0)));
        }

        /// <summary>
        /// Sizes S, M, L (class A); goods; barcodes 6900001-6900004 (the last with a size outside the class); user U1
        /// (password 123, brand NIKE, shop C01) and U2 (all brands and shops); shops C01 (tag price 2) and C02 in SH1, closed C03.
        /// </summary>
        protected static void LoadShop()
        {
            // UpdateDatabase comes first so the tables exist before any loader writes.
            new GenericBusiness().UpdateDatabase();
            new DictColorBusiness().WriteDictColor(Ds(Table("DictColor", "ColorID,Color", R("RED", "Red"), R("BLK", "Black"))));
            new DictSizeBusiness().WriteDictSize(Ds(Table("DictSize", "Size,Size_Class,DisplayIndex:Int32,FieldName",
                R("S", "A", 1, "S1"), R("M", "A", 2, "S2"), R("L", "A", 3, "S3"))));
            // The shop argument files the UpdateTimeList rows under C02.
            new GoodsBusiness().WriteGoods(ShopGoods(), false, "C02");
            new BarcodeBusiness().WriteBarcode(Ds(Table("Barcode", "Goods_No,ColorID,Long,Size,Barcode,_UpdateTimestamp:Double",
                R("G1", "RED", "L1", "M", "6900001", 10.0), R("G1", "BLK", "L1", "L", "6900002", 20.0),
                R("G2", "RED", "L1", "S", "6900003", 30.0), R("G1", "RED", "L1", "XL", "6900004", 40.0))));
            // U1's key is padded and lower case, and its two RightAdd rows for Check differ; the
            // asserts expect it stored as U1, with GetRightAdd reporting both rows' rights
            // together. Passwords are stored as Common.Encrypt output with CodeWord, the form
            // VerifyUser checks.
            new RightBusiness().WriteRight(Ds(
                Table("Right", "UserNo,UserName,Password,ShutOut:Int32", R(" u1 ", "Ann", Common.Encrypt("123", CodeWord), 0),
                    R("U2", "Bob", Common.Encrypt("456", CodeWord), 0)),
                Table("RightAdd", "UserNo,ModuleID,AddNew:Int32,Modify:Int32,AddIn:Int32", R("U1", "Check", 1, 0, 1), R("U1", "Check", 0, 1, 0)),
                Table("RightCust", "UserNo,Customer_ID", R("U1", "C01 "), R("U2", "全部")),
                Table("RightWare", "UserNo,Warehouse_No", R("U1", "W1"), R("U2", "全部")),
                Table("RightBrand", "UserNo,Brand", R("U1", "NIKE"), R("U2", "全部")),
                Table("RightCustEdit", "UserNo,Customer_ID", R("U1", "C01"), R("U2", "全部"))));
            // Customer c01 is written padded and lower case, with its machines under both c01 and
            // C01; all of them answer to C01 later. C03 is shut out.
            new CustomerBusiness().WriteCustomer(Ds(
                Table("Customer", "Customer_ID,Abbrev,Mathod,Shops_ID,DpPriceType,BalancePriceType,ShutOut:Int32,BusinessManGroup,_UpdateTimestamp:Double",
                    R("c01 ", "Shop One", "自营", "SH1", "吊牌价2", null, 0, "G", 500.0), R("C02", "Shop Two", "加盟", "SH1", null, "吊牌价2", 0, "G", 600.0),
                    R("C03", "Closed", "自营", "SH2", null, null, 1, "H", 700.0)),
                Table("CustomerMachine", "Customer_ID,MachineID", R("c01", "M2"), R("C01", "M1"))));
        }
    }

    /// <summary>
    /// Checks the loaders' replace rules and the reads that follow, one area per test.
    /// </summary>
    public class MasterDataTests : ShopDb
    {
        [Fact]
        public void GoodsReloadReplacesResentGoodsWithTheirColoursAndLengths()
        {
            LoadShop();
            var bll = new GoodsBusiness();
            // A reload with G1 changed and G4 new: G1 is replaced, G4 added, and G2 and G3 kept,
            // so four goods remain.
            bll.WriteGoods(Ds(Goods(R("G1", "NIKE", "Trail Shoe", "PB", "A", 110m, 99m, 0, 150.0, "x"), R("G4", "ADI", "Bag", "BG", "A", 30m, 27m, 0, 200.0, "x")),
                Table("GoodsColor", "Goods_No,ColorID", R("G1", "RED"), R("G4", "BLK")), Table("DictGoodsColor", "Goods_No,ColorID,Color"),
                Table("GoodsLong", "Goods_No,Long", R("G1", "L2"))));
            Assert.Equal("Trail Shoe|99", Scalar("SELECT Goods_Name || '|' || DpPrice2 FROM Goods WHERE Goods_No='G1'"));
            Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM Goods"));
            // G1's colours and lengths are replaced by the sent ones, so its BLK and L1 are gone;
            // G2's rows stay.
            Assert.Equal("G1RED,G2RED,G4BLK", Scalar("SELECT group_concat(Goods_No || ColorID) FROM (SELECT * FROM GoodsColor ORDER BY 1)"));
            Assert.Equal("G1L2,G2L1", Scalar("SELECT group_concat(Goods_No || Long) FROM (SELECT * FROM GoodsLong ORDER BY 1)"));
            // This write has no UpdateTimeList table and no shop, so C02's mark from LoadShop is
            // unchanged.
            Assert.Equal("ADI120", Scalar("SELECT Key || UpdateTimestamp FROM UpdateTimeList WHERE ModuleID='Goods' AND Customer_ID='C02'"));
            // Timestamps come back as long, and the brand filter is trimmed and matched without
            // case. NIKE's newest is G1's 150 and ADI's is G4's 200. The per-brand list holds both
            // brands, not only those on C02's list.
            Assert.Equal(200L, bll.GetMaxGoodsTimestamp());
            Assert.Equal(150L, bll.GetMaxGoodsTimestamp(" nike "));
            Assert.Equal("ADI|200,NIKE|150", Col(bll.GetMaxTimestampByBrand("C02"), "Brand|UpdateTimeStamp", "Brand"));
        }

        [Fact]
        public void BarcodeReloadReplacesByBarcodeAndRecordsTheShopsSyncMarks()
        {
            LoadShop();
            var bll = new BarcodeBusiness();
            // 6900003 is sent again with size M and 6900005 is new, so five barcodes remain. The
            // padded ADI mark is stored trimmed under Barcode and C01.
            bll.WriteBarcode(Ds(Table("Barcode", "Goods_No,ColorID,Long,Size,Barcode,_UpdateTimestamp:Double", R("G2", "RED", "L1", "M", "6900003", 50.0),
                R("G2", "RED", "L1", "L", "6900005", 60.0)), Table("UpdateTimeList", "Key,UpdateTimestamp:Double", R(" ADI ", 60.0))), false, "C01");
            Assert.Equal("M", Scalar("SELECT Size FROM Barcode WHERE Barcode='6900003'"));
            Assert.Equal(5L, Scalar("SELECT COUNT(*) FROM Barcode"));
            Assert.Equal("ADI60", Scalar("SELECT Key || UpdateTimestamp FROM UpdateTimeList WHERE ModuleID='Barcode' AND Customer_ID='C01'"));
            Assert.Equal(60L, bll.GetMaxBarcodeTimestamp());
            // NIKE's newest barcode is still 6900004's 40; ADI's is 6900005's 60.
            Assert.Equal(40L, bll.GetMaxBarcodeTimestamp("nike"));
            Assert.Equal("ADI|60,NIKE|40", Col(bll.GetMaxTimestampByBrand("C01"), "Brand|UpdateTimeStamp", "Brand"));
        }

        [Fact]
        public void ColourSizeAndWeatherDictionariesAreReplacedAndRead()
        {
            LoadShop();
            // Lookups trim and ignore case; an unknown code gives empty text.
            Assert.Equal("Black", new DictColorBusiness().GetColor(" BLK "));
            Assert.Equal("", new DictColorBusiness().GetColor("PNK"));
            var sizes = new DictSizeBusiness();
            // G1 is in size class A, where L is the third size, S3; XL is not in the class.
            Assert.Equal("S3", sizes.GetSizeFieldName(" g1", "l "));
            Assert.Equal("", sizes.GetSizeFieldName("G1", "XL"));
            Assert.Equal("S|M|L", string.Join("|", sizes.GetDictSize(" a").Select("", "DisplayIndex").Select(r => r["Size"])));
            // Class A has three sizes, the most of any class.
            Assert.Equal(3, sizes.GetMaxSizeCount());
            // A dictionary write replaces the whole dictionary, so class A is gone and the largest
            // class has one size.
            sizes.WriteDictSize(Ds(Table("DictSize", "Size,Size_Class,DisplayIndex:Int32,FieldName", R("F", "B", 1, "S1"))));
            Assert.Equal(0, sizes.GetDictSize("A").Rows.Count);
            Assert.Equal(1, sizes.GetMaxSizeCount());
            var weather = new DictWeatherBusiness();
            weather.WriteDictWeather(Ds(Table("DictWeather", "Weather", R("Sunny"))));
            weather.WriteDictWeather(Ds(Table("DictWeather", "Weather", R("Snow"), R("Fog"))));
            // The weather list is replaced as well and keeps the sent order.
            Assert.Equal(new[] { "Snow", "Fog" }, weather.GetDictWeather());
        }

        [Fact]
        public void RightsLoadReplacesItsUsersAndDeleteRightRemovesOne()
        {
            LoadShop();
            var bll = new RightBusiness();
            // With false, only the sent users are replaced. U2 is renamed, its brand becomes ADI
            // trimmed, and its RightCustEdit row goes although no such table was sent. U1 is
            // untouched.
            bll.WriteRight(Ds(Table("Right", "UserNo,UserName", R("u2", "Bobby")), Table("RightAdd", "UserNo,ModuleID"), Table("RightCust", "UserNo,Customer_ID"),
                Table("RightWare", "UserNo,Warehouse_No"), Table("RightBrand", "UserNo,Brand", R("U2", "ADI "))), false);
            Assert.Equal("U1Ann,U2Bobby", Scalar("SELECT group_concat(UserNo || UserName) FROM (SELECT * FROM [Right] ORDER BY 1)"));
            Assert.Equal("U1NIKE,U2ADI", Scalar("SELECT group_concat(UserNo || Brand) FROM (SELECT * FROM RightBrand ORDER BY 1)"));
            Assert.Equal("U1", Scalar("SELECT group_concat(UserNo) FROM RightCustEdit"));
            // DeleteRight removes the listed user from each rights table the query checks.
            bll.DeleteRight(Ds(Table("Users", "UserNo", R("U1"))));
            Assert.Equal("U2", Scalar("SELECT group_concat(UserNo) FROM (SELECT UserNo FROM [Right] UNION SELECT UserNo FROM RightAdd UNION SELECT UserNo FROM RightBrand)"));
            // The one-argument write replaces all users: afterwards only U3 is in Right, and
            // RightBrand and RightCustEdit are empty.
            bll.WriteRight(Ds(Table("Right", "UserNo", R("U3")), Table("RightAdd", "UserNo"), Table("RightCust", "UserNo"), Table("RightWare", "UserNo"),
                Table("RightBrand", "UserNo")));
            Assert.Equal("U3", Scalar("SELECT group_concat(UserNo) FROM (SELECT UserNo FROM [Right] UNION ALL SELECT UserNo FROM RightBrand UNION ALL SELECT UserNo FROM RightCustEdit)"));
        }

        [Fact]
        public void LoadedUserLogsInWithItsPasswordOnly()
        {
            LoadShop();
            var bll = new RightBusiness();
            // The user code is trimmed and matched without case; the password must match what was
            // encrypted at load.
            Assert.True(bll.VerifyUser(" u1", "123"));
            Assert.False(bll.VerifyUser("U1", "456"));
            Assert.False(bll.VerifyUser("U9", "123"));
            Assert.Equal("Ann", bll.GetRight("u1 ").Rows[0]["UserName"]);
            // A shut-out user fails even with the right password.
            Scalar("UPDATE [Right] SET ShutOut=1 WHERE UserNo='U1'");
            Assert.False(bll.VerifyUser("U1", "123"));
        }

        [Fact]
        public void UserRightsGiveModulesAndTheCustomersAndWarehousesTheUserMaySee()
        {
            LoadShop();
            // W3 is shut out.
            new GenericBusiness().WriteTableToDB(Table("Warehouse", "Warehouse_No,Name,ShutOut:Int32", R("W1", "Main", 0), R("W2", "Back", 0), R("W3", "Old", 1)), "Warehouse");
            var bll = new RightBusiness();
            // U1's two Check rows combine: AddNew comes from one, Modify from the other, and AddIn
            // is 1. ReadRec was never sent and reads 0.
            Assert.Equal("Check|1|1|0|1", Col(bll.GetRightAdd("u1"), "ModuleID|AddNew|Modify|ReadRec|AddIn"));
            Assert.Equal("C01", Col(bll.GetRightCust("U1"), "Customer_ID"));
            // U2's all-shops row lists the open shops C01 and C02, not the shut-out C03;
            // warehouses likewise leave out W3.
            Assert.Equal("C01,C02", Col(bll.GetRightCust("U2"), "Customer_ID"));
            Assert.Equal("C01", Col(bll.GetRightCustEdit("U1"), "Customer_ID"));
            Assert.Equal("W1", Col(bll.GetRightWare("U1"), "Warehouse_No"));
            Assert.Equal("W1,W2", Col(bll.GetRightWare("U2"), "Warehouse_No"));
            var cust = new CustomerBusiness();
            // U1 sees its own shop only. For U2 the result fits C01's Shops_ID SH1, giving C01 and
            // C02. Shops_ID sh2 holds only the shut-out C03, so nothing comes back.
            Assert.Equal("C01", Col(cust.GetShopCustomer("u1", "C01", "").Tables[0], "Customer_ID"));
            Assert.Equal("C01,C02", Col(cust.GetShopCustomer("U2", "c01", "").Tables[0], "Customer_ID", "Customer_ID"));
            Assert.Equal("", Col(cust.GetShopCustomer("U2", "", "sh2").Tables[0], "Customer_ID"));
        }

        [Fact]
        public void CustomerReloadReplacesItsMachinesDiscountsAndChannelOptions()
        {
            LoadShop();
            var bll = new CustomerBusiness();
            // Both machine rows, written under c01 and C01, belong to C01; the newest customer
            // stamp is C03's 700.
            Assert.Equal("M1,M2", Col(bll.GetCustomerMachine(" c01"), "MachineID"));
            Assert.Equal(700L, bll.GetMaxCustomerTimestamp());
            // C01 is resent with an extra NewServerColumn and new machines. A brand discount keyed
            // by a padded lower-case code and a channel option are sent with it.
            bll.WriteCustomer(Ds(Table("Customer", "Customer_ID,Abbrev,_UpdateTimestamp:Double,NewServerColumn", R("C01", "Shop 1", 800.0, "x")),
                Table("CustomerMachine", "Customer_ID,MachineID", R("C01", "M3")),
                Table("CustomerBrandMarketPlaceDiscount", "Customer_ID,Brand,Category,Discount:Decimal", R("c01 ", "NIKE", "", 0.9m)),
                Table("ChannelOptions", "OptionType,ChannelID,Name,Data", R("Customer", "C01", "Cust_CustomerRetailPayment", "01"))));
            Assert.Equal("Shop 1", bll.GetCustomer("c01").Rows[0]["Abbrev"]);
            Assert.Equal("M3", Col(bll.GetCustomerMachine("C01"), "MachineID"));
            Assert.Equal(800L, bll.GetMaxCustomerTimestamp());
            Assert.Equal("NIKE|0.9", Col(bll.GetCustomerBrandMarketPlaceDiscount("C01"), "Brand|Discount"));
            Assert.Equal("01", ChannelOptions.GetCustomerValue("C01", "Cust_CustomerRetailPayment"));
            // a server that sends no ChannelOptions table leaves the local options alone
            bll.WriteCustomer(Ds(Table("Customer", "Customer_ID,Abbrev,_UpdateTimestamp:Double", R("C01", "Shop 1", 900.0)), Table("CustomerMachine", "Customer_ID,MachineID")));
            Assert.Equal("01", ChannelOptions.GetCustomerValue("C01", "Cust_CustomerRetailPayment"));
        }

        [Fact]
        public void OptionsAndChannelOptionsAreStoredAndRead()
        {
            new GenericBusiness().UpdateDatabase();
            var opt = new OptionsBusiness();
            // The second write replaces the whole Options table, so Shop is gone and reads as
            // empty; names are matched trimmed and without case.
            opt.WriteOptions(Ds(Table("Options", "NAME,Data", R("BarcodeStartNum", "2"), R("Shop", "A"))));
            opt.WriteOptions(Ds(Table("Options", "NAME,Data", R("BarcodeStartNum", "3"))));
            Assert.Equal("3", opt.GetValue(" barcodestartnum "));
            Assert.Equal("", opt.GetValue("Shop"));
            // The two-argument write trims both name and value.
            opt.WriteOptions("shop ", " B ");
            Assert.Equal("B", opt.GetValue("SHOP"));
            var ch = new ChannelOptions();
            ch.WriteChannelOptions(Ds(Table("ChannelOptions", "OptionType,ChannelID,Name,Data", R("Customer", "C01", "A", "1"), R("Customer", "C01", "B", "2"),
                R("Customer", "C02", "A", "3"))));
            // Channel options are replaced per channel: C01's B is gone and its A is now 4, while
            // C02's A from the first write stays 3.
            ch.WriteChannelOptions(Ds(Table("ChannelOptions", "OptionType,ChannelID,Name,Data", R("Customer", "C01", "A", "4"))));
            Assert.Equal("4", ChannelOptions.GetValue("Customer", "C01", "A"));
            Assert.Equal("", ChannelOptions.GetCustomerValue("C01", "B"));
            Assert.Equal("3", ChannelOptions.GetCustomerValue("C02", "A"));
        }

        [Fact]
        public void PaymentMethodsAreListedPerShopAndFlaggedForSplitPromotions()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new RetailPaymentBusiness();
            // Payment 03, named 旧卡作废, appears in neither list below; 02 has SortID 0 and NoSPromo
            // 1.
            bll.WriteRetailPayment(Ds(Table("RetailPayment", "PaymentID,PaymentName,NoSPromo:Int32,SortID:Int32",
                R("01", "Cash", 0, 1), R("02", "Card", 1, 0), R("03", "旧卡作废", 0, 3), R("ALIPAY_1", "Alipay", 0, 4))));
            new ChannelOptions().WriteChannelOptions(Ds(Table("ChannelOptions", "OptionType,ChannelID,Name,Data", R("Customer", "C01", "Cust_CustomerRetailPayment", "01"))));
            // C01's Cust_CustomerRetailPayment option of 01 keeps 01 and drops 02, while ALIPAY_1
            // still shows. C02 has no option and lists 01, 02 and ALIPAY_1, with 02's SortID 0
            // read as 9999.
            Assert.Equal("01,ALIPAY_1", Col(bll.GetRetailPaymentList("C01"), "PaymentID"));
            Assert.Equal("01|1,02|9999,ALIPAY_1|4", Col(bll.GetRetailPaymentList("C02"), "PaymentID|SortID"));
            // The payment code is trimmed.
            Assert.True(bll.IsNoSPromo(" 02"));
            Assert.False(bll.IsNoSPromo("01"));
        }

        [Fact]
        public void SalespeopleAreLoadedAndPickedByTheShopsGroup()
        {
            LoadShop();
            var bll = new BuisnessManBusiness();
            // B5 is shut out, B3 works for C03 in group H, and B4 has no shop; the others belong
            // to shops in group G.
            bll.WriteBuisnessMan(Ds(Table("BuisnessMan", "BuisnessManID,Name,Sex,CustomerID,ShutOut:Int32,_UpdateTimestamp:Double", R("B1", "Amy", "F", "C01", 0, 1.0),
                R("B2", "Ben", "M", "C02", 0, 2.0), R("B3", "Cid", "M", "C03", 0, 3.0), R("B4", "Dan", "M", "", 0, 4.0), R("B5", "Eve", "F", "C01", 1, 5.0))));
            // The code is trimmed and matched without case; a shut-out salesperson, or one asked
            // for at another shop, gives no row.
            Assert.Equal("Amy", bll.GetBuisnessMan(" b1 ").Rows[0]["Name"]);
            Assert.Equal(0, bll.GetBuisnessMan("B5").Rows.Count);
            Assert.Equal(0, bll.GetBuisnessMan("B1", "C02").Rows.Count);
            // For C01 the group G gives B1 and B2 plus B4, which has no shop, and leaves out B3 of
            // group H and the shut-out B5. Asking for B3 this way gives nothing.
            Assert.Equal("B1,B2,B4", Col(bll.SelectByBusinessManGroup("c01", ""), "BuisnessManID", "BuisnessManID"));
            Assert.Equal("", Col(bll.SelectByBusinessManGroup("C01", "b3"), "BuisnessManID"));
        }

        [Fact]
        public void SuppliersAreReplacedPerSupplierAndTheSyncMarkAdvances()
        {
            new GenericBusiness().UpdateDatabase();
            const string supply = "Supply_No,Supply_Na,Type:Int32,_UpdateTimestamp:Double", rebate = "Supply_No,RebateType,Rebate:Decimal";
            // Each write replaces the suppliers it sends and all their rebates: S1 becomes New
            // with rebate C only, and S2 stays.
            Supply.WriteSupply(Ds(Table("Supply", supply, R("S1", "Old", 1, 40.0), R("S2", "Other", 1, 41.0)),
                Table("SupplyRebate", rebate, R("S1", "A", 0.1m), R("S1", "B", 0.2m))));
            Supply.WriteSupply(Ds(Table("Supply", supply, R("S1", "New", 1, 42.0)), Table("SupplyRebate", rebate, R("S1", "C", 0.3m))));
            Assert.Equal("New,Other", Scalar("SELECT group_concat(Supply_Na) FROM (SELECT * FROM Supply ORDER BY Supply_No)"));
            Assert.Equal("C", Scalar("SELECT group_concat(RebateType) FROM SupplyRebate"));
            // The sync mark is the newest _UpdateTimestamp, 42, as a long.
            Assert.Equal(42L, Supply.GetMaxSupplyTimestamp());
            // S1 sent again with all its rebates removed on the server
            Supply.WriteSupply(Ds(Table("Supply", supply, R("S1", "New", 1, 42.0)), Table("SupplyRebate", rebate)));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM SupplyRebate"));
        }

        [Fact]
        public void StockSnapshotReplacesTheShopsRows()
        {
            LoadShop();
            // The keys are padded, and the same snapshot is written twice.
            DataSet stock = Ds(Table("CustomerStock", "Customer_ID,Goods_No,ColorID,Long,S1:Int32,S2:Int32,S3:Int32", R("C01 ", "G1 ", "RED", "L1", 1, 2, 3)));
            Stock.WriteStock(stock);
            Stock.WriteStock(stock);
            // Only one row remains, so a rewrite replaces the shop's rows instead of adding them.
            Assert.Equal("C01|G1|1|2|3", Scalar("SELECT group_concat(Customer_ID || '|' || Goods_No || '|' || s1 || '|' || s2 || '|' || s3) FROM CustomerStock"));
            // a fourth size after the table was made
            new DictSizeBusiness().WriteDictSize(Ds(Table("DictSize", "Size,Size_Class,DisplayIndex:Int32,FieldName",
                R("S", "A", 1, "S1"), R("M", "A", 2, "S2"), R("L", "A", 3, "S3"), R("XL", "A", 4, "S4"))));
            // Written after a fourth size S4 joins the dictionary; the stored row gains s4 = 4 and
            // is still not duplicated.
            Stock.WriteStock(Ds(Table("CustomerStock", "Customer_ID,Goods_No,ColorID,Long,S1:Int32,S2:Int32,S3:Int32,S4:Int32", R("C01", "G1", "RED", "L1", 1, 2, 3, 4))));
            Assert.Equal("C01|G1|4", Scalar("SELECT group_concat(Customer_ID || '|' || Goods_No || '|' || s4) FROM CustomerStock"));
        }
    }
}
