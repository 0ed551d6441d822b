/*
 * Exercises the local shop database through its business classes: shift logs and the sync point
 * taken from their row versions, day-end dates with their reserve money, and orders with their
 * goods, size details, dealing, posting and deletion. Each test creates a business object, writes
 * through it, and reads the result back through the same object or by raw SQL via Scalar. Shop and
 * order ids are often passed with a different case or with padding, to show that lookups still
 * match them.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class ShiftDayEndOrderTests : SizedDb
    {
        /// <summary>
        /// Fixed business days; the hours added to them below test whether the time of day is
        /// dropped or the comparison is made by day.
        /// </summary>
        static readonly DateTime Day1 = new DateTime(2024, 3, 1), Day2 = new DateTime(2024, 3, 2);

        [Fact]
        public void ShiftLogIsStoredAndGivesTheShiftsAndTheSyncPoint()
        {
            var bll = new CheckLogBusiness();
            // An empty log gives 0 as the sync point.
            Assert.Equal(0L, bll.GetMaxCheckLogTimestamp());
            var ds = new DataSet();
            ds.Tables.Add(Table("CheckLog", "ID:Int32,PosDate:DateTime,Customer_ID,ClassName,UpdateTimeStamp:Byte[]",
                new object[] { 1, Day1, "S01", "A", new byte[] { 0, 0, 0, 0, 0, 0, 0, 9 } },
                new object[] { 2, Day1, "S01", "B", new byte[] { 0, 0, 0, 1, 0, 0, 0, 2 } }));
            // Row 1's version reads as 9 and row 2's as 0x1_00000002 (4294967298), so the maximum
            // comes from row 2 even though row 1 was written first.
            bll.WriteCheckLog(ds);
            // the server's 8-byte row version, big-endian: 0x00000001_00000002
            Assert.Equal(0x100000002L, bll.GetMaxCheckLogTimestamp());
            // Both rows fall on Day1 and the shop id matches in any case; the expected class is
            // that of the second row.
            Assert.Equal("B", bll.GetClass("s01", Day1));
            Assert.Equal("A", bll.GetClass("S01", Day2));
            Assert.Equal(new[] { "C", "D" }, bll.GetClassList("s01", Day1.AddHours(10)));
        }

        [Fact]
        public void DayEndIsRecordedReadDealtAndUndone()
        {
            var bll = new PosDayBalanceBusiness();
            // With no day-end recorded, the date comes back as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, bll.GetPosDayBalanceDate("s01"));
            bll.WritePosDayBalanceDate("s01", Day2.AddHours(22), 500m);
            bll.WritePosDayBalanceDate("s01 ", Day1);
            bll.WritePosDayBalanceDate("s01", Day2, 300m);
            // read back with the shop id it was written with
            Assert.Equal(Day2, bll.GetPosDayBalanceDate("s01"));
            // The second Day2 write replaced the first (one Day2 row, reserve 300, time dropped).
            // The padded id was trimmed, so Day1 counts for s01. The write without money stored 0.
            // Dates come back as yyyy-MM-dd text.
            Assert.Equal("2024-03-01|0,2024-03-02|300", string.Join(",", bll.GetPosDayBalanceDateDataTable("s01").Rows.Cast<DataRow>()
                .Select(r => r["BalanceDate"] + "|" + r["ReserveMoney"])));

            // Dealing marks only the given day; the bool overload of the table separates dealt
            // days from undealt ones.
            bll.DealPosDayBalance("s01", Day1);
            Assert.True(bll.IsDealed("s01", Day1));
            Assert.False(bll.IsDealed("s01", Day2));
            Assert.Equal("2024-03-01", bll.GetPosDayBalanceDateDataTable("s01", true).Rows[0]["BalanceDate"]);
            Assert.Equal("2024-03-02", bll.GetPosDayBalanceDateDataTable("s01", false).Rows[0]["BalanceDate"]);
            // Deleting the latest day makes the earlier one the latest again.
            bll.DeletePosDayBalanceDate("s01", Day2);
            Assert.Equal(Day1, bll.GetPosDayBalanceDate("s01"));
        }

        [Fact]
        public void OrderIsSavedAndOpenedWithPricesAndSizes()
        {
            LoadGoodsAndShop();
            var bll = new Orders();
            // The last two numbers given to Bill come back as the S1 and S3 quantities read below.
            bll.WriteOrder(Bill("Order", "O1", "S01", "2024-03-01", 2, 5));
            bll.WriteOrder(Bill("Order", "O2", "S01", "2024-03-01", 1, 1));
            // saved again: replaced, not doubled
            bll.WriteOrder(Bill("Order", "o1", "S01", "2024-03-01", 3, 4));
            // Order id lookups trim the id and ignore case, here and in SelectByID, GetOrderDetail
            // and GetOrder below.
            Assert.True(bll.IsExistsOrderId(" O1"));
            Assert.False(bll.IsExistsOrderId("O9"));

            DataSet ds = bll.SelectByID("O1 ");
            // CustomerName comes from the shop loaded first.
            Assert.Equal("Shop One", ds.Tables["Orders"].Rows[0]["CustomerName"]);
            DataRow goods = ds.Tables["OrderGoods"].Rows[0];
            // The goods row carries both the price and the retail-based price.
            Assert.Equal(new object[] { "Coat", 100m, 90m }, new[] { goods["Goods_Name"], goods["DpPrice"], goods["DpPriceByRetail"] });
            DataRow detail = ds.Tables["OrderDetail"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "Red", 3, 0, 4 }, new[] { detail["Color"], detail["S1"], detail["S2"], detail["S3"] });
            // SelectByID returns the size counts as integers, while GetOrderDetail, keyed by the
            // detail id, returns them as text.
            detail = bll.GetOrderDetail("o1-1").Rows[0];
            Assert.Equal(new object[] { "Red", "3", "0", "4" }, new[] { detail["Color"], detail["S1"], detail["S2"], detail["S3"] });
            Assert.Equal(1, bll.GetOrder("o1", true).Rows.Count);
        }

        [Fact]
        public void OrdersAreListedMarkedAndPosted()
        {
            var bll = new Orders();
            string guid = Guid.NewGuid().ToString();
            bll.WriteOrder(Bill("Order", guid, "S01", "2024-03-01", 2, 5));
            bll.WriteOrder(Bill("Order", "O2", "s02", "2024-03-01", 1, 1));

            // Both orders are undealt, so the unfiltered list and count each give 2; filtering by
            // S01 leaves one.
            Assert.Equal(2, bll.GetToDealOrderList().Rows.Count);
            Assert.Equal(2, bll.GetToDealOrderListCount());
            Assert.Equal(1, bll.GetToDealOrderList("S01").Rows.Count);
            Assert.Equal(1, bll.GetToDealOrderListCount("S01"));
            // the count agrees with the list for the shop id as the order carries it
            Assert.Equal(bll.GetToDealOrderList("s02").Rows.Count, bll.GetToDealOrderListCount("s02"));
            // Only the GUID-numbered order appears in the GUID list; O2 in s02 does not.
            Assert.Equal(guid, bll.GetGuidOrderList().Rows[0]["OrderID"]);
            Assert.Equal(1, bll.GetGuidOrderList("S01").Rows.Count);
            Assert.Empty(bll.GetGuidOrderList("s02").Rows);
            Assert.Equal("O2", bll.GetOrderList("s02").Rows[0]["OrderID"]);

            // The two-string WriteOrder sets the manual number on an existing order. Post trims
            // the id and the user and stores only the date part, as the SQL below reads back.
            bll.WriteOrder("o2", "M-7");
            bll.Post("o2 ", " boss ", new DateTime(2024, 3, 4, 9, 30, 0));
            Assert.Equal("M-7|1|2024-03-04|boss", Scalar("SELECT Manual_ID || '|' || Posted || '|' || PostedDate || '|' || PostUser FROM Orders WHERE OrderID='O2'"));
            // Dealing matches the GUID in upper case. Afterwards GetOrder with true no longer
            // returns it, and the undealt count drops to 1.
            bll.DealOrder(guid.ToUpper());
            Assert.Empty(bll.GetOrder(guid, true).Rows);
            Assert.Equal(1, bll.GetToDealOrderListCount());
            Assert.Empty(bll.GetToDealOrderList("S01").Rows);
        }

        [Fact]
        public void OrdersAreDeletedAndDealtOnesPurged()
        {
            var bll = new Orders();
            bll.WriteOrder(Bill("Order", "O1", "S01", "2024-03-01", 1, 0));
            bll.WriteOrder(Bill("Order", "O2", "S01", "2024-03-02", 1, 0));
            bll.WriteOrder(Bill("Order", "O3", "S01", "2024-03-01", 1, 0));
            bll.WriteOrder(Bill("Order", "O4", "S01", "2024-03-01", 1, 0));
            // Deleting by a padded, lower-case id removes the order's rows from all three tables.
            bll.DeleteByID("o4 ");
            Assert.Equal(0L, Scalar("SELECT (SELECT COUNT(*) FROM Orders WHERE OrderID='O4') + (SELECT COUNT(*) FROM OrderGoods WHERE OrderID='O4') + (SELECT COUNT(*) FROM OrderDetail WHERE OrderID='O4')"));

            // purge: only dealt orders dated before the day
            bll.DealOrder("o1");
            bll.DealOrder("O2");
            // Cutoff 2024-03-02 18:00: O1 is dealt and dated 03-01, so it goes. O2 is dealt but
            // falls on the cutoff day, so it stays. O3 is not dealt and stays. O4 was already
            // deleted.
            bll.DeleteDealedOrder(Day2.AddHours(18));
            Assert.Equal("O2,O3", Scalar("SELECT group_concat(OrderID) FROM (SELECT OrderID FROM Orders ORDER BY OrderID)"));
        }
    }
}
