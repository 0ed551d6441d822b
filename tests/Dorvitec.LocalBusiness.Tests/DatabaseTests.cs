/*
 * Checks the database upkeep in GenericBusiness against a local file. It covers the schema that
 * UpdateDatabase builds and can build again, the init-data file that empties listed tables once
 * per CreateTime, and the SQL script whose statements run even past a failing one. It also covers
 * the key-value store and the goods price and trim helpers.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class DatabaseTests : TestDb
    {
        [Fact]
        public void UpdateDatabaseCreatesEveryTableOnANewFileAndRunsAgain()
        {
            var bll = new GenericBusiness();
            bll.UpdateDatabase();
            foreach (string table in new[] { "Goods", "GoodsColor", "DictGoodsColor", "GoodsLong", "Barcode", "Right", "RightAdd",
                "RightCust", "RightCustEdit", "RightWare", "RightBrand", "Customer", "CustomerMachine", "Options", "Generic",
                "DictColor", "DictSize", "DictWeather", "RetailPayment", "BuisnessMan", "PdStock", "PdStockGoods", "PdStockDetail",
                "ColumnRules", "LocalCheck", "LocalCheckDetail", "LocalPayment", "CheckTokenCoil", "CheckVipAmount", "CheckScale",
                "CheckSPromoEx", "DepositCardUse", "LocalCheckID", "CheckLog", "PosDayBalance", "UpdateTimeList", "CustomerVip",
                "VipGrade", "Supply", "ChannelOptions", "Orders", "InnerShopDiscount", "SPromoEx", "SPromoExType", "CheckAppPay" })
                Assert.True(bll.ExistsTable(table), table);
            // The schema includes this view as well as the tables.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type='view' AND name='vGoodsColor'"));
            Assert.True(bll.ExistsField("LocalCheckDetail", "GoodsSortID"));
            // A second run over the existing tables must not fail.
            bll.UpdateDatabase();
        }
    
        [Fact]
        public void InitDataResetsTheListedDataOnceAndUpdateSqlRuns()
        {
            // Both files are written beside the executable, where UpdateDatabase is expected to
            // look for them.
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string xml = Path.Combine(dir, "initdata.xml"), sql = Path.Combine(dir, "updatedb.sql");
            var bll = new GenericBusiness();
            bll.UpdateDatabase();
            // One row in a promotion sub-table and one barcode, for the reset to clear.
            const string insert = "INSERT INTO SPromoExSpType26 (SPromoID) VALUES ('P1'); INSERT INTO Barcode (Barcode) VALUES ('B1')";
            Scalar(insert);
            // EveryTimeExec is false, so the reset is tied to this CreateTime; the SPromoEx item
            // also clears SPromoExSpType26.
            File.WriteAllText(xml, "<InitData EveryTimeExec=\"false\" CreateTime=\"2026-01-02T03:04:05\"><Item Id=\"SPromoEx\" Name=\"p\"/><Item Id=\"Barcode\" Name=\"b\"/></InitData>");
            // The middle statement fails, and the insert after it must still run.
            File.WriteAllText(sql, "CREATE TABLE Custom1 (A VARCHAR);bad sql;INSERT INTO Custom1 VALUES('x')");
            try
            {
                bll.UpdateDatabase();
                Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM SPromoExSpType26"));
                Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Barcode"));
                Assert.Equal("x", Scalar("SELECT A FROM Custom1"));

                // the reset runs once per CreateTime
                Scalar(insert);
                bll.UpdateDatabase();
                // Same CreateTime, so this run leaves the new row alone.
                Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM SPromoExSpType26"));
            }
            finally
            {
                // Removed so that later runs in the same folder don't pick them up.
                File.Delete(xml);
                File.Delete(sql);
            }
        }
    
        [Fact]
        public void KeyValueStoreWritesReadsAndDeletes()
        {
            var bll = new GenericBusiness();
            bll.UpdateDatabase();
            // Keys are trimmed and compared without case, so the second write replaces the first.
            bll.WriteGeneric("Shop ", "S01");
            bll.WriteGeneric("shop", "S02");
            // A key can carry a second part: "" and "x" are stored apart, and a lookup of "X"
            // finds "x".
            bll.WriteGeneric("AA:BB", "", "7");
            bll.WriteGeneric("AA:BB", "x", "8");
            Assert.Equal("S02", bll.GetValue("SHOP", "none"));
            Assert.Equal("none", bll.GetValue("missing", "none"));
            Assert.Equal("8", bll.GetValue("aa:bb", "X", "none"));
            bll.DeleteGeneric("AA:BB", "x");
            Assert.Equal("none", bll.GetValue("AA:BB", "x", "none"));
            Assert.Equal("7", bll.GetValue("AA:BB", "", "none"));
        }

        [Fact]
        public void TrimDbEmptiesGoodsAndTrimsBarcodesAndZeroDpPriceClearsPrices()
        {
            new GenericBusiness().UpdateDatabase();
            Scalar(@"INSERT INTO Goods (Goods_No, UnitPrice, DpPrice2, WholeSalePrice) VALUES ('G1', 100, 90, 50);
                INSERT INTO GoodsColor VALUES ('G1', 'RED'); INSERT INTO GoodsLong VALUES ('G1', 'L');
                INSERT INTO Barcode (Goods_No, ColorID, Long, Size, Barcode) VALUES (' G1 ', 'RED ', 'L', 'M ', ' 690001 ')");
            // Zeroes UnitPrice and DpPrice2 but leaves WholeSalePrice at 50.
            new GoodsBusiness().ZeroDpPrice();
            Assert.Equal("0|0|50", Scalar("SELECT UnitPrice || '|' || DpPrice2 || '|' || WholeSalePrice FROM Goods"));
            // Empties the goods, colour and length tables and trims the spaces off the barcode
            // fields.
            Common.TrimDB();
            Assert.Equal(0L, Scalar("SELECT (SELECT COUNT(*) FROM Goods) + (SELECT COUNT(*) FROM GoodsColor) + (SELECT COUNT(*) FROM GoodsLong)"));
            Assert.Equal("G1|RED|M|690001", Scalar("SELECT Goods_No || '|' || ColorID || '|' || Size || '|' || Barcode FROM Barcode"));
        }
    }
}
