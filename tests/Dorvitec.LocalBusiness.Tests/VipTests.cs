using System;
using System.Data;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class VipTests : TestDb
    {
        const string MemberCols = "Vip,Name,BegainDate:DateTime,ExpireDate:DateTime,Customer_ID,VipGrade,Discount:Decimal,Status,Flag:Boolean,Posted:Boolean,Passwords,Tel,_UpdateTimestamp:Int64,Picture";
        static readonly DateTime Begin = new DateTime(2024, 1, 1), End = new DateTime(2026, 12, 31);

        static object[] Member(string vip, string name, string customer, string grade, decimal discount, long stamp)
        {
            return new object[] { vip, name, Begin, End, customer, grade, discount, "", false, true, "", "", stamp, "p.jpg" };
        }

        static DataSet Set(params DataTable[] tables)
        {
            var ds = new DataSet();
            foreach (DataTable t in tables) ds.Tables.Add(t);
            return ds;
        }

        static DataTable Children(params object[][] rows)
        {
            return Table("CustomerVipChildren", "Vip,Name,Sex,BirthDay:DateTime", rows);
        }

        /// <summary>Accounts S01 and S02 in use group G1, S03 in G2, as the server sends them.</summary>
        static void Accounts()
        {
            new GenericBusiness().UpdateDatabase();
            new CustomerBusiness().WriteCustomer(Set(Table("Customer", "Customer_ID,Customer_Na,VipUseGroup",
                new object[] { "S01", "Shop 1", "G1" }, new object[] { "S02", "Shop 2", "g1 " }, new object[] { "S03", "Shop 3", "G2" }), Table("CustomerMachine", "Customer_ID,MachineID")));
        }

        [Fact]
        public void FullDownloadReplacesMembersAndChildrenAndGivesSyncPoints()
        {
            Accounts();
            var bll = new CustomerVip();
            Assert.Equal(0L, bll.GetMaxCustomerTimestamp());
            bll.WriteCustomerVip(Set(Table("CustomerVip", MemberCols, Member("V1", "Ann", "S01", "GOLD", 0.9m, 100),
                Member("V2", "Bob", "S03", "", 0, 300)), Children(new object[] { "V1", "Kid", "M", new DateTime(2015, 5, 1) })));
            // a second download replaces V1 and its children, leaves V2
            bll.WriteCustomerVip(Set(Table("CustomerVip", MemberCols, Member("V1", "Anna", "S01", "GOLD", 0.85m, 200)),
                Children(new object[] { "V1", "Kid2", "F", DBNull.Value })));
            Assert.Equal("Anna|0.85", Scalar("SELECT Name || '|' || Discount FROM CustomerVip WHERE Vip='V1'"));
            Assert.Equal("Kid2", Scalar("SELECT group_concat(Name) FROM CustomerVipChildren"));
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM CustomerVip"));
            Assert.Equal(300L, bll.GetMaxCustomerTimestamp());
            Assert.Equal(200L, bll.GetMaxCustomerTimestamp(" g1"));
            Assert.Equal(300L, bll.GetMaxCustomerTimestamp("G2"));
            CustomerVip.DeleteByVip(" v2 ");
            Assert.Equal(0, bll.GetCustomerVip("v2").Rows.Count);
            Assert.Equal(200L, bll.GetMaxCustomerTimestamp());
        }

        [Fact]
        public void SyncPerAccountAndGroupStoresTheLastStampOfTheDownload()
        {
            Accounts();
            var bll = new CustomerVip();
            bll.WriteCustomerVip(Set(Table("CustomerVip", MemberCols, Member("V1", "Ann", "S01", "", 1, 100),
                Member("V2", "Bob", "S02", "", 1, 150), Member("V3", "Cy", "S03", "", 1, 300))));
            // first call seeds the sync point from the members of the group's accounts
            Assert.Equal(150L, bll.GetMaxCustomerTimestamp("G1", "S01"));
            Assert.Equal(0L, bll.GetMaxCustomerTimestamp("", "S01"));
            bll.WriteCustomerVip(Set(Table("CustomerVip", MemberCols, Member("V1", "Anna", "S01", "", 1, 400), Member("V4", "Dan", "S01", "", 1, 500)),
                Children(new object[] { "V4", "Kid", "M", DBNull.Value })), "S01", "G1");
            Assert.Equal(500L, bll.GetMaxCustomerTimestamp("G1", "S01"));
            Assert.Equal(300L, bll.GetMaxCustomerTimestamp("G2", "S01"));
            Assert.Equal("Anna", bll.GetCustomerVip("v1").Rows[0]["Name"]);
            Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM CustomerVip"));
            Assert.Equal("V4:Kid", Scalar("SELECT Vip || ':' || Name FROM CustomerVipChildren"));
        }
    }
}
