/*
 * Saves and reads stocktake sheets through PdStockBusiness on top of SizedDb, whose constructor
 * builds the schema and loads three sizes of class C1 before each test. Bill builds a new sheet as
 * a header, a goods line and one colour row with sizes in columns S1 to S3. The save packs these
 * into one comma list, with 0 for a missing size. The tests check replacement under an ID given in
 * another case, deletion and purge of dealt sheets, the to-deal lists and counts, the joins to
 * goods and shop data, and posting.
 */
using System;
using System.Data;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    /// <summary>Master data the stocktake and order tests load through the library's own loaders.</summary>
    public abstract class SizedDb : TestDb
    {
        /// <summary>
        /// Runs before every test in a derived class, so each test starts with the schema and sizes
        /// S, M and L at display positions 1 to 3.
        /// </summary>
        protected SizedDb()
        {
            new GenericBusiness().UpdateDatabase();
            var sizes = new DataSet();
            sizes.Tables.Add(Table("DictSize", "Size,Size_Class,DisplayIndex:Int32",
                new object[] { "S", "C1", 1 }, new object[] { "M", "C1", 2 }, new object[] { "L", "C1", 3 }));
            new DictSizeBusiness().WriteDictSize(sizes);
        }

        /// <summary>Goods G1 (unit price 100, tag price 2 = 90, colour RED "Red") and shop S01 pricing by tag price 2.</summary>
        protected static void LoadGoodsAndShop()
        {
            // Goods and shop go through the library's loaders, so the joins read the rows those
            // loaders store.
            var goods = new DataSet();
            goods.Tables.Add(Table("Goods", "Goods_No,Goods_Name,Size_Class,UnitPrice:Decimal,DpPrice2:Decimal", new object[] { "G1", "Coat", "C1", 100m, 90m }));
            goods.Tables.Add(Table("GoodsColor", "Goods_No,ColorID", new object[] { "G1", "RED" }));
            goods.Tables.Add(Table("DictGoodsColor", "Goods_No,ColorID,Color", new object[] { "G1", "RED", "Red" }));
            goods.Tables.Add(Table("GoodsLong", "Goods_No,Long"));
            new GoodsBusiness().WriteGoods(goods);
            var shop = new DataSet();
            shop.Tables.Add(Table("Customer", "Customer_ID,Customer_Na,Abbrev,DpPriceType", new object[] { "S01", "Shop One", "One", "吊牌价2" }));
            shop.Tables.Add(Table("CustomerMachine", "Customer_ID,MachineID", new object[] { "S01", "01" }));
            new CustomerBusiness().WriteCustomer(shop);
        }

        /// <summary>A bill (sheet or order) with one goods line and one colour row of sizes S1..S3, as the program builds a new one: no AutoID yet.</summary>
        protected static DataSet Bill(string kind, string id, string customer, string date, object s1, object s3)
        {
            // Any kind other than PdStock builds an order: header Orders, keyed by OrderID and
            // dated by Order_Date, while the line tables still take their names from kind.
            string head = kind == "PdStock" ? "PdStock" : "Orders", key = kind == "PdStock" ? "PdStockID" : "OrderID";
            string date_ = kind == "PdStock" ? "PdStock_Date" : "Order_Date", line = kind + "GoodsID";
            var ds = new DataSet();
            ds.Tables.Add(Table(head, key + ",Customer_ID," + date_ + ":DateTime", new object[] { id, customer, DateTime.Parse(date) }));
            ds.Tables.Add(Table(kind + "Goods", line + "," + key + ",Goods_No,Quantity:Int32", new object[] { id + "-1", id, "G1", 7 }));
            // AutoID and S2 are left null, so the save must supply the ID and store the missing
            // size as 0.
            ds.Tables.Add(Table(kind + "Detail", "AutoID:Int32," + key + "," + line + ",ColorID,Long,S1:Int32,S2:Int32,S3:Int32",
                new object[] { DBNull.Value, id, id + "-1", "RED", "", s1, DBNull.Value, s3 }));
            return ds;
        }
    }

    public class PdStockTests : SizedDb
    {
        [Fact]
        public void SheetsAreSavedWithPackedSizesReplacedRenumberedAndDeleted()
        {
            var bll = new PdStockBusiness();
            bll.WritePdStock(Bill("PdStock", "PD1", "S01", "2024-03-01", 2, 5));
            // a second new sheet: its detail rows get their own AutoIDs
            bll.WritePdStock(Bill("PdStock", "PD2", "S01", "2024-03-01", 1, 1));
            // Sizes 2, missing, 5 are packed as 2,0,5.
            Assert.Equal("2,0,5", Scalar("SELECT Data FROM PdStockDetail WHERE PdStockID='PD1'"));

            // saved again under the same id in another case: replaced, not doubled
            bll.WritePdStock(Bill("PdStock", "pd1 ", "S01", "2024-03-01", 3, 4));
            Assert.Equal("3,0,4", Scalar("SELECT group_concat(Data) FROM PdStockDetail WHERE UPPER(RTRIM(PdStockID))='PD1'"));
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM PdStock"));

            // Sets the manual number of an existing sheet, found by its ID given in another case.
            bll.WritePdStock("Pd2", "M-7");
            Assert.Equal("M-7", Scalar("SELECT Manual_ID FROM PdStock WHERE PdStockID='PD2'"));
            // Removes the header, goods and detail rows.
            bll.DeletePdStock("pd2");
            Assert.Equal(0L, Scalar("SELECT (SELECT COUNT(*) FROM PdStock WHERE PdStockID='PD2') + (SELECT COUNT(*) FROM PdStockGoods WHERE PdStockID='PD2') + (SELECT COUNT(*) FROM PdStockDetail WHERE PdStockID='PD2')"));

            // purge: only dealt sheets dated before the day
            bll.WritePdStock(Bill("PdStock", "PD3", "S01", "2024-03-02", 1, 0));
            bll.DealPdStock("pd1");
            bll.DealPdStock("PD3");
            // PD1 is dealt and dated the day before the cutoff, so it goes. PD3 is dealt but dated
            // on the cutoff's own day, so it stays even though the cutoff falls later that day.
            bll.DeleteDealedPdStock(new DateTime(2024, 3, 2, 18, 0, 0));
            Assert.False(bll.IsExistsPdStockId("PD1"));
            Assert.True(bll.IsExistsPdStockId(" pd3"));
        }

        [Fact]
        public void SheetsAreListedReadMarkedAndPosted()
        {
            LoadGoodsAndShop();
            var bll = new PdStockBusiness();
            // An upper-case GUID as the ID, which the GUID lists pick out; PD2 is not one.
            string guid = Guid.NewGuid().ToString().ToUpper();
            bll.WritePdStock(Bill("PdStock", guid, "S01", "2024-03-01", 2, 5));
            // The shop ID is given in lower case and has no shop data loaded.
            bll.WritePdStock(Bill("PdStock", "PD2", "s02", "2024-03-01", 1, 1));

            Assert.Equal(2, bll.GetToDealPdStockList().Rows.Count);
            Assert.Equal(2, bll.GetToDealPdStockListCount());
            Assert.Equal(1, bll.GetToDealPdStockList("S01").Rows.Count);
            Assert.Equal(1, bll.GetToDealPdStockListCount("S01"));
            // the count agrees with the list for the id as the sheet carries it
            Assert.Equal(bll.GetToDealPdStockList("s02").Rows.Count, bll.GetToDealPdStockListCount("s02"));
            Assert.Equal(guid, bll.GetGuidPdStockList().Rows[0]["PdStockID"]);
            Assert.Equal(1, bll.GetGuidPdStockList("S01").Rows.Count);
            Assert.Empty(bll.GetGuidPdStockList("s02").Rows);
            Assert.Equal("PD2", bll.GetPdStockList("s02").Rows[0]["PdStockID"]);

            // Customer name joined from the shop loaded above.
            DataTable head = bll.GetPdStock(guid.ToLower());
            Assert.Equal("Shop One", head.Rows[0]["CustomerName"]);
            DataRow goods = bll.GetPdStockGoods(guid).Rows[0];
            // DpPrice is the unit price of 100 and DpPriceByRetail the 90 of the shop's price
            // type; Quantity comes back as a long, 7.
            Assert.Equal(new object[] { "Coat", 100m, 90m, 7L }, new[] { goods["Goods_Name"], goods["DpPrice"], goods["DpPriceByRetail"], goods["Quantity"] });
            // Read by goods line ID, the packed sizes come back as strings, with the missing one
            // as "0".
            DataRow detail = bll.GetPdStockDetail(guid + "-1").Rows[0];
            Assert.Equal(new object[] { "Red", "2", "0", "5" }, new[] { detail["Color"], detail["S1"], detail["S2"], detail["S3"] });
            // Read by sheet ID, the sizes come back as decimals.
            detail = bll.GetPdStockDetailByPdStockId(guid.ToLower()).Rows[0];
            Assert.Equal(new object[] { "Red", 2m, 0m, 5m }, new[] { detail["Color"], detail["S1"], detail["S2"], detail["S3"] });

            // The user is stored trimmed, and the posted date without its time of day.
            bll.PostPdStock(guid.ToLower(), " boss ", new DateTime(2024, 3, 4, 9, 30, 0));
            Assert.Equal("1|2024-03-04|boss", Scalar("SELECT Posted || '|' || PostedDate || '|' || PostUser FROM PdStock WHERE Customer_ID='S01'"));
            bll.DealPdStock(guid);
            // With the flag set, a dealt sheet is not returned; without it, the sheet still is.
            Assert.Empty(bll.GetPdStock(guid, true).Rows);
            Assert.Equal(1, bll.GetPdStock(guid).Rows.Count);
            // Only PD2 is left to deal.
            Assert.Equal(1, bll.GetToDealPdStockListCount());
            Assert.Empty(bll.GetToDealPdStockList("S01").Rows);
        }
    }
}
