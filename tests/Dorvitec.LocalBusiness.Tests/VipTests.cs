/*
 * Tests the member side of the local store: full and per-account downloads of members and their
 * children, the sync timestamps read back from them, card lookup and validation, member search,
 * grade tables, points policy and in-shop discounts. Each test starts from
 * GenericBusiness.UpdateDatabase, directly or through Accounts. It then writes server-shaped
 * DataTables through the business classes and checks them with their read methods or with raw SQL
 * through Scalar. Many inputs vary case and surrounding spaces, so the assertions also pin down
 * that card numbers, accounts, use groups, grades, brands and categories are matched trimmed and
 * without case.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class VipTests : TestDb
    {
        /// <summary>
        /// Member must fill these fourteen columns in the same count and order.
        /// </summary>
        const string MemberCols = "Vip,Name,BegainDate:DateTime,ExpireDate:DateTime,Customer_ID,VipGrade,Discount:Decimal,Status,Flag:Boolean,Posted:Boolean,Passwords,Tel,_UpdateTimestamp:Int64,Picture";
        /// <summary>
        /// Validity window of every member Member builds; the validation test probes the end day
        /// itself and one day outside each side.
        /// </summary>
        static readonly DateTime Begin = new DateTime(2024, 1, 1), End = new DateTime(2026, 12, 31);

        /// <summary>
        /// A member built here has an empty status, Flag false, Posted true and no password, so it
        /// passes validation inside the window; stamp becomes _UpdateTimestamp, whose maximum is
        /// what the sync-point reads return.
        /// </summary>
        static object[] Member(string vip, string name, string customer, string grade, decimal discount, long stamp)
        {
            return new object[] { vip, name, Begin, End, customer, grade, discount, "", false, true, "", "", stamp, "p.jpg" };
        }

        static DataTable Children(params object[][] rows)
        {
            return Table("CustomerVipChildren", "Vip,Name,Sex,BirthDay:DateTime", rows);
        }

        /// <summary>Goods rows (number, brand, category in its own case), loaded as the server sends them.</summary>
        static void Goods(params string[] rows)
        {
            // Each row string is split on commas into the three columns.
            LoadGoods(Table("Goods", "Goods_No,Brand,Category", rows.Select(r => (object[])r.Split(',')).ToArray()));
        }

        static void Grades(params object[][] rows)
        {
            // The rows are wrapped in a DataSet and written as the whole grade table.
            new VipGrade().WriteVipGrade(Ds(Table("VipGrade", "VipGradeSN:Int32,VipGrade,Discount:Decimal,VipGradeName,IsDefault:Int32", rows)));
        }

        /// <summary>Accounts S01 and S02 in use group G1, S03 in G2, as the server sends them.</summary>
        static void Accounts()
        {
            new GenericBusiness().UpdateDatabase();
            // S02's group is sent as "g1 ", so S01 and S02 share G1 only if use groups are
            // compared trimmed and without case; CustomerMachine is sent empty.
            new CustomerBusiness().WriteCustomer(Ds(Table("Customer", "Customer_ID,Abbrev,VipUseGroup",
                new object[] { "S01", "Shop 1", "G1" }, new object[] { "S02", "Shop 2", "g1 " }, new object[] { "S03", "Shop 3", "G2" }), Table("CustomerMachine", "Customer_ID,MachineID")));
        }

        [Fact]
        public void FullDownloadReplacesMembersAndChildrenAndGivesSyncPoints()
        {
            Accounts();
            var bll = new CustomerVip();
            // Before any member is written the sync point is 0.
            Assert.Equal(0L, bll.GetMaxCustomerTimestamp());
            bll.WriteCustomerVip(Ds(Table("CustomerVip", MemberCols, Member("V1", "Ann", "S01", "GOLD", 0.9m, 100),
                Member("V2", "Bob", "S03", "", 0, 300)), Children(new object[] { "V1", "Kid", "M", new DateTime(2015, 5, 1) })));
            // a second download replaces V1 and its children, leaves V2
            bll.WriteCustomerVip(Ds(Table("CustomerVip", MemberCols, Member("V1", "Anna", "S01", "GOLD", 0.85m, 200)),
                Children(new object[] { "V1", "Kid2", "F", DBNull.Value })));
            Assert.Equal("Anna|0.85", Scalar("SELECT Name || '|' || Discount FROM CustomerVip WHERE Vip='V1'"));
            // group_concat over the whole table shows Kid was removed, not just joined by Kid2.
            Assert.Equal("Kid2", Scalar("SELECT group_concat(Name) FROM CustomerVipChildren"));
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM CustomerVip"));
            // With no argument the maximum spans all members, V2's 300.
            Assert.Equal(300L, bll.GetMaxCustomerTimestamp());
            // With a group only members of that group's accounts count: V1 at 200 through S01.
            Assert.Equal(200L, bll.GetMaxCustomerTimestamp(" g1"));
            Assert.Equal(300L, bll.GetMaxCustomerTimestamp("G2"));
            // DeleteByVip trims and ignores case, and afterwards the overall maximum falls back to
            // V1's 200.
            CustomerVip.DeleteByVip(" v2 ");
            Assert.Equal(0, bll.GetCustomerVip("v2").Rows.Count);
            Assert.Equal(200L, bll.GetMaxCustomerTimestamp());
        }

        [Fact]
        public void SyncPerAccountAndGroupStoresTheLastStampOfTheDownload()
        {
            Accounts();
            var bll = new CustomerVip();
            bll.WriteCustomerVip(Ds(Table("CustomerVip", MemberCols, Member("V1", "Ann", "S01", "", 1, 100),
                Member("V2", "Bob", "S02", "", 1, 150), Member("V3", "Cy", "S03", "", 1, 300))));
            // first call seeds the sync point from the members of the group's accounts
            Assert.Equal(150L, bll.GetMaxCustomerTimestamp("G1", "S01"));
            // An empty group gives 0 rather than the maximum over all members.
            Assert.Equal(0L, bll.GetMaxCustomerTimestamp("", "S01"));
            // Writing with an account and group adds and updates without clearing: V2 and V3 stay,
            // V1 is renamed and V4 added, giving four members, and the group's sync point becomes
            // this download's last stamp, 500.
            bll.WriteCustomerVip(Ds(Table("CustomerVip", MemberCols, Member("V1", "Anna", "S01", "", 1, 400), Member("V4", "Dan", "S01", "", 1, 500)),
                Children(new object[] { "V4", "Kid", "M", DBNull.Value })), "S01", "G1");
            Assert.Equal(500L, bll.GetMaxCustomerTimestamp("G1", "S01"));
            // G2 has no stored point yet, so it is still seeded from its members: V3's 300.
            Assert.Equal(300L, bll.GetMaxCustomerTimestamp("G2", "S01"));
            Assert.Equal("Anna", bll.GetCustomerVip("v1").Rows[0]["Name"]);
            Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM CustomerVip"));
            Assert.Equal("V4:Kid", Scalar("SELECT Vip || ':' || Name FROM CustomerVipChildren"));
            // a member sent without a name is stored with an empty one
            bll.WriteCustomerVip(Ds(Table("CustomerVip", MemberCols, Member("V5", null, "S01", "", 1, 600)), Children()), "S01", "G1");
            Assert.Equal("", Scalar("SELECT Name FROM CustomerVip WHERE Vip='V5'"));
        }

        [Fact]
        public void TillLooksUpAndValidatesACard()
        {
            Accounts();
            // V4 has no account and V5 an account not written by Accounts.
            var members = Table("CustomerVip", MemberCols, Member("V1", "Ann", "S01", "", 1, 1), Member("V2", "Bob", "S02", "", 1, 2),
                Member("V3", "Cy", "S03", "", 1, 3), Member("V4", "Dan", "", "", 1, 4), Member("V5", "Eve", "S09", "", 1, 5));
            // EncryptVIP is set only for V1, so only V1 can be found when VerifyVip is asked to
            // look up by it.
            members.Columns.Add("EncryptVIP");
            members.Rows[0]["Passwords"] = "abc";
            members.Rows[0]["EncryptVIP"] = "X1";
            members.Rows[1]["Posted"] = false;
            var bll = new CustomerVip();
            bll.WriteCustomerVip(Ds(members));
            Assert.Equal("Ann", bll.GetCustomerVip(" v1 ").Rows[0]["Name"]);

            string status;
            DateTime day = new DateTime(2025, 6, 1);
            // The end day itself passes, so expiry is inclusive; card and account are matched
            // without case.
            Assert.True(bll.VerifyVip(false, "v1", End, "s01", out status));
            Assert.Equal("正常", status);
            // True as the first argument looks the card up by EncryptVIP, so "x1" finds V1.
            Assert.True(bll.VerifyVip(true, "x1", day, "S01", out status));
            Assert.False(bll.VerifyVip(false, "V9", day, "S01", out status));
            Assert.Equal("没有此VIP卡号!", status);
            Assert.False(bll.VerifyVip(false, "V1", Begin.AddDays(-1), "S01", out status));
            Assert.Equal("此VIP尚未生效!", status);
            Assert.False(bll.VerifyVip(false, "V1", End.AddDays(1), "S01", out status));
            Assert.Equal("此VIP已过期!", status);
            // unposted cards pass until the option refuses them
            Assert.True(bll.VerifyVip(false, "V2", day, "S01", out status));
            // Writing VIPCannotUseWhenUnPosted as 1 turns V2's Posted false into a refusal, while
            // V1, posted, still passes.
            new OptionsBusiness().WriteOptions(Ds(Table("Options", "Name,Data", new object[] { "VIPCannotUseWhenUnPosted", "1" })));
            Assert.False(bll.VerifyVip(false, "V2", day, "S01", out status));
            Assert.Equal("此VIP未审核!", status);
            Assert.True(bll.VerifyVip(false, "V1", day, "S01", out status));

            // The password is matched trimmed and without case, " ABC " against "abc".
            Assert.True(CustomerVip.IsExistsVipByPassword("v1", " ABC "));
            // An empty password fails for a card that has one, but matches V3, whose password is
            // empty.
            Assert.False(CustomerVip.IsExistsVipByPassword("V1", ""));
            Assert.True(CustomerVip.IsExistsVipByPassword("V3", ""));

            // card account S02 shares group G1 with the till's S01; S03 is in G2; S09 is unknown
            Assert.True(CustomerVip.IsAccordVipUseGroup("v2", "s01"));
            Assert.False(CustomerVip.IsAccordVipUseGroup("V3", "S01"));
            // A card with no account may be used at any till, while V5's unknown account S09 and
            // the unknown card V9 are refused.
            Assert.True(CustomerVip.IsAccordVipUseGroup("V4", "S01"));
            Assert.False(CustomerVip.IsAccordVipUseGroup("V5", "S01"));
            Assert.False(CustomerVip.IsAccordVipUseGroup("V9", "S01"));
            // A till account that is not in Customer (S08) accepts even V3 from G2.
            Assert.True(CustomerVip.IsAccordVipUseGroup("V3", "S08"));
        }

        [Fact]
        public void BlockedCardsAreRefusedWithTheirReason()
        {
            new GenericBusiness().UpdateDatabase();
            var members = Table("CustomerVip", MemberCols, Member("V1", "A", "", "", 1, 1), Member("V2", "B", "", "", 1, 1),
                Member("V3", "C", "", "", 1, 1), Member("V4", "D", "", "", 1, 1), Member("V5", "E", "", "", 1, 1));
            string[] states = { "黑名单", "挂失", "退回", "", "金卡" };
            for (int i = 0; i < 5; i++) members.Rows[i]["Status"] = states[i];
            // V4 alone has Flag true, and its status is empty, so its refusal comes from the flag.
            members.Rows[3]["Flag"] = true;
            var bll = new CustomerVip();
            bll.WriteCustomerVip(Ds(members));
            string status;
            var got = new System.Collections.Generic.List<string>();
            foreach (string vip in new[] { "V1", "V2", "V3", "V4", "V5" })
                got.Add(bll.VerifyVip(false, vip, new DateTime(2025, 6, 1), "S01", out status) + ":" + status);
            // Each of the first three status texts gives its own refusal, Flag true gives another,
            // and any other status passes and is returned itself as the status.
            Assert.Equal(new[] { "False:此VIP已经列入黑名单!", "False:此VIP已经挂失!", "False:此VIP已经退回!", "False:此VIP已挂失或作废!", "True:金卡" }, got);
        }

        [Fact]
        public void MemberSearchGivesGradeDiscountAndShop()
        {
            Accounts();
            Grades(new object[] { 1, "GOLD", 0.8m, "Gold", 0 }, new object[] { 2, "SILVER", 0.9m, "Silver", 1 });
            var members = Table("CustomerVip", MemberCols, Member("V1", "Ann", "S01", "GOLD", 0.8m, 1),
                Member("V2", "Bob", "S03", "SILVER", 0.9m, 2), Member("V3", "Joann", "S01", "", 1, 3));
            members.Columns.Add("BirthDate", typeof(DateTime));
            members.Rows[0]["BirthDate"] = new DateTime(1985, 3, 15);
            members.Rows[1]["BirthDate"] = new DateTime(1990, 12, 1);
            members.Rows[1]["Tel"] = "0571-8800";
            var bll = new CustomerVip();
            bll.WriteCustomerVip(Ds(members));

            // Filter IDs match without case; Name matches a part of the name, so "ann" finds Ann
            // and Joann; only S01 members come back although a customer_id S03 entry is present,
            // and the DBNull tel entry filters nothing.
            DataTable dt = bll.GetVipInfo(Table("Filter", "ID,DATA", new object[] { "Name", "ann" }, new object[] { "FKCustomer_ID", "s01" },
                new object[] { "customer_id", "S03" }, new object[] { "tel", DBNull.Value }));
            Assert.Equal("CustomerVip", dt.TableName);
            // VipGradeDiscount comes from the grade table, GOLD's 0.8, and is DBNull for V3, which
            // has no grade; Abbrev is the shop name of the member's account.
            Assert.Equal(new object[] { "V1", 0.8m, "Shop 1", "V3", DBNull.Value, "Shop 1" }, new[] { dt.Rows[0]["Vip"], dt.Rows[0]["VipGradeDiscount"],
                dt.Rows[0]["Abbrev"], dt.Rows[1]["Vip"], dt.Rows[1]["VipGradeDiscount"], dt.Rows[1]["Abbrev"] });
            // The birth range matches by month and day only, so V1 is found though its birth year
            // lies outside the range.
            dt = bll.GetVipInfo(Table("Filter", "ID,DATA", new object[] { "beginbirth", "2000-03-01" }, new object[] { "endbirth", "2000-03-31" }));
            Assert.Equal("V1", dt.Rows[0]["Vip"]);
            Assert.Equal(1, dt.Rows.Count);
            // The tel filter matches a part of the number.
            Assert.Equal("V2", bll.GetVipInfo(Table("Filter", "ID,DATA", new object[] { "tel", "8800" })).Rows[0]["Vip"]);
            // A null filter returns every member.
            Assert.Equal(3, bll.GetVipInfo(null).Rows.Count);
        }

        [Fact]
        public void GradesAreReplacedInFullAndReadByCode()
        {
            new GenericBusiness().UpdateDatabase();
            Grades(new object[] { 1, "GOLD", 0.8m, "Gold", 0 }, new object[] { 2, "OLD", 0.95m, "Old", 0 });
            // The second write replaces the first in full, so OLD is gone and GOLD's discount is
            // 0.75.
            Grades(new object[] { 1, "GOLD", 0.75m, "Gold", 0 }, new object[] { 2, "SILVER", 0.9m, "Silver", 1 });
            var bll = new VipGrade();
            DataTable dt = bll.GetVipGrade(" gold ");
            Assert.Equal(1, dt.Rows.Count);
            Assert.Equal(0.75m, dt.Rows[0]["Discount"]);
            Assert.Equal("Silver", bll.GetVipGrade("SILVER").Rows[0]["VipGradeName"]);
            Assert.Equal(0, bll.GetVipGrade("OLD").Rows.Count);
        }

        [Fact]
        public void PointsPolicyTakesBrandCategoryRuleThenGradeThenMemberDiscount()
        {
            new GenericBusiness().UpdateDatabase();
            Goods("G1,NK,tee", "G2,AD,Tee", "G3,PU,tee", "G4,LN,tee");
            new CustomerVip().WriteCustomerVip(Ds(Table("CustomerVip", MemberCols, Member("V1", "Ann", "", "GOLD", 0.8m, 1), Member("V2", "Bob", "", "", 0, 2))));
            // The rules cover exact-limit, ranged, brand-wide, one-sided and gap cases; R1 and R2
            // are written in mixed case to match GOLD, NK and tee.
            new VIPGradeDiscountBase().WriteVIPGradeDiscountBase(Ds(Table("VIPGradeDiscountBase",
                "VIPGradeDiscountBaseID,VipGrade,Brand,Category,DiscountUpLimit:Decimal,DiscountDownLimit:Decimal,Discount:Decimal,DiscountAmount:Decimal,Integral:Decimal",
                new object[] { "R1", "gold", "NK", "tee", 1, 1, 0.8m, 1, 2 },
                new object[] { "R2", "GOLD", "nk", "tee", 0.9m, 0.7m, 0.7m, 1, 1 },
                new object[] { "R3", "GOLD", "AD", "", 0, 0, 0.9m, 0.5m, 3 },
                new object[] { "R4", "GOLD", "AD", "tee", 0, 0, 0.1m, 0.1m, 9 },
                new object[] { "R5", "GOLD", "LN", "tee", 0, 0.9m, 0.95m, 1, 1 },
                new object[] { "R6", "GOLD", "LN", "tee", 0.5m, DBNull.Value, 0.4m, 1, 0.5m })));
            new VIPGradeIntegralBase().WriteVIPGradeIntegralBase(Ds(Table("VIPGradeIntegralBase", "VIPGradeIntegralBaseID,VipGrade,Remark,Discount:Decimal,DiscountAmount:Decimal,Integral:Decimal",
                new object[] { "I1", "GOLD", "", 0.85m, 1, 1.2m })));

            // The third argument is the line's discount rate; the result is the first row's three
            // columns formatted as discount/amount/points, or "none" when nothing matches.
            Func<string, string, decimal, string> policy = (vip, goods, dpr) =>
            {
                DataTable dt = VIPGradeIntegralBase.GetIntegralPolicy(vip, goods, dpr).Tables[0];
                return dt.Rows.Count == 0 ? "none" : string.Format("{0:0.##}/{1:0.##}/{2:0.##}", dt.Rows[0][0], dt.Rows[0][1], dt.Rows[0][2]);
            };
            Assert.Equal("0.8/1/2", policy("v1", "g1", 1));      // full-price rule
            Assert.Equal("0.7/1/1", policy("V1", "G1", 0.8m));   // 0.7 <= 0.8 < 0.9
            Assert.Equal("0.9/0.5/3", policy("V1", "G2", 0.8m)); // brand-wide rule wins over the category rule
            Assert.Equal("0.85/1/1.2", policy("V1", "G3", 1));  // no brand rule: grade fallback
            Assert.Equal("0.95/1/1", policy("V1", "G4", 0.9m));  // lower bound only
            Assert.Equal("0.4/1/0.5", policy("V1", "G4", 0.3m)); // upper bound only
            Assert.Equal("0.85/1/1.2", policy("V1", "G4", 0.6m)); // between the ranges: grade fallback
            Assert.Equal("1/1/1", policy("V2", "G1", 1));        // no grade: member discount, 0 read as 1
            Assert.Equal("none", policy("V9", "G1", 1));
            // a locale with a decimal comma runs the three range queries and finds the same rule
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                // The rate must still reach the range queries as a plain number under a decimal
                // comma, while string.Format follows the culture and prints commas.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                Assert.Equal("0,4/1/0,5", policy("V1", "G4", 0.3m));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void InShopDiscountMatchesBrandAndCategoryOfTheItem()
        {
            new GenericBusiness().UpdateDatabase();
            Goods("G1,NK,tee", "G2,AD,Tee");
            // The rules mix brand and category case, and include an empty brand with the
            // all-categories value and an NK rule with an empty category.
            new GenericBusiness().WriteTableToDB(Table("InnerShopDiscount", "Brand,Category,Discount:Decimal,PriceType:Int32",
                new object[] { "nk", "TEE", 0.9m, 1 }, new object[] { "", "全部", 0.95m, 1 }, new object[] { "NK", "", 0.85m, 2 },
                new object[] { "AD", "tee", 0.5m, 1 }, new object[] { "NK", "pant", 0.7m, 1 }), "InnerShopDiscount", false);
            Func<string, string> rows = goods =>
            {
                var list = new System.Collections.Generic.List<string>();
                foreach (DataRow r in InnerShopDiscount.SelectByGoodsNo(goods).Rows) list.Add(string.Format("{0}/{1}/{2:0.##}/{3}", r["Brand"], r["Category"], r["Discount"], r["PriceType"]));
                // Ordinal sorting makes the expected string independent of query order; "/" and
                // uppercase sort before lowercase.
                list.Sort(StringComparer.Ordinal);
                return string.Join(" ", list);
            };
            // G1 matches nk/TEE without case, the catch-all rule and NK with an empty category,
            // but not NK/pant or AD/tee; rows keep their stored case.
            Assert.Equal("/全部/0.95/1 NK//0.85/2 nk/TEE/0.9/1", rows(" g1 "));
            Assert.Equal("/全部/0.95/1 AD/tee/0.5/1", rows("G2"));
            // An unknown goods matches nothing, not even the catch-all rule.
            Assert.Equal("", rows("G9"));
        }
    }
}
