/*
 * Runs the ticket store against a freshly built local database. Each test calls UpdateDatabase,
 * writes tickets through CheckBusiness.WriteCheck, then reads them back through its getters or
 * through raw SQL with Scalar. Ticket builds a ticket as a DataSet of header, detail and payment
 * tables from lines packed by L. AddParts adds one row to each optional side table, so it needs a
 * DataSet that Ticket has already filled. The tests cover ID numbering per shop, machine and day
 * or per machine address, lookups by IDs in any case with stray spaces, the posted and dealt flags
 * that decide what lists, counts and reports include, and deletion. Master data such as staff,
 * colours or shops is seeded inside each test, before the tickets that join to it.
 */
using System;
using System.Data;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class CheckTests : TestDb
    {
        /// <summary>
        /// Base time that every ticket offsets from in minutes. Its date part is what the IDs and
        /// the day counter are keyed on, so offsets of 1440 or -1440 move a ticket to the next or
        /// the previous day.
        /// </summary>
        static readonly DateTime Day = new DateTime(2026, 3, 15, 9, 0, 0);

        /// <summary>A detail line: goods, colour, size, quantity, unit price, salesperson.</summary>
        static object[] L(string goods, string color, string size, decimal qty, decimal price, string man)
        {
            // Ticket reads positions 3 and 4 back with decimal casts, so quantity and price must
            // stay boxed decimals in this order.
            return new object[] { goods, color, size, qty, price, man };
        }

        /// <summary>A ticket as the till sends it to WriteCheck: shop S01, machine 01, one cash payment of the total.</summary>
        static DataSet Ticket(string id, int minute, string shift, int posted, params object[][] lines)
        {
            // CheckDate gets the date part of this time and CheckTime the full value, so only
            // whole-day offsets change the day a ticket is counted on.
            DateTime time = Day.AddMinutes(minute);
            var ds = new DataSet();
            // Manual_ID and CheckOrderID take the minute offset, so a ticket at minute 1440 gets
            // order ID O1440, which the reprint test uses to tell newest from oldest. Money stays
            // 0, and the posted flag comes from the caller.
            ds.Tables.Add(Table("LocalCheck", "CheckID,Customer_ID,MachineID,ClassName,CheckDate:DateTime,CheckTime:DateTime,Operator,PostUser,VIP_Card,"
                + "Manual_ID,CheckOrderID,MarketVipCardType,Type:Int32,Status:Int32,Posted:Int32,Money:Decimal,CheckCounteractIntegral:Decimal",
                new object[] { id, "S01", "01", shift, time.Date, time, "U1", null, null, "M" + minute, "O" + minute, null, 0, 0, posted, 0m, null }));
            // GoodsLong is always "-", which is why the quantity lookups pass "-" for the length.
            var detail = Table("LocalCheckDetail", "CheckID,lSale,Barcode,GoodsId,ColorID,GoodsLong,GoodsSize,Quantity:Decimal,UnitPrice:Decimal,Amount:Decimal,BuisnessMan");
            decimal total = 0;
            foreach (object[] l in lines)
            {
                // Amount is quantity times unit price. For example, 2 × 100 + 1 × 50 gives the 250
                // that the first test expects in both the detail sum and the payment.
                decimal amount = (decimal)l[3] * (decimal)l[4];
                total += amount;
                detail.Rows.Add(id, "S", null, l[0], l[1], "-", l[2], l[3], l[4], amount, l[5]);
            }
            ds.Tables.Add(detail);
            // A single cash row pays the whole total, so any split payment has to be set up by the
            // caller afterwards.
            ds.Tables.Add(Table("LocalPayment", "CheckID,PaymentId,PaymentName,Amount:Decimal", new object[] { id, "01", "Cash", total }));
            return ds;
        }

        /// <summary>Adds every optional part of a ticket, one row each.</summary>
        static void AddParts(DataSet ds)
        {
            // The ID is read from the header row, so Ticket must have built the DataSet first;
            // every part row below uses it.
            string id = (string)ds.Tables["LocalCheck"].Rows[0]["CheckID"];
            ds.Tables.Add(Table("CheckTokenCoil", "CheckID,TokenCoilID,PaymentID", new object[] { id, "T1", "05" }));
            // VIP amounts go in as strings and are read back as strings.
            ds.Tables.Add(Table("CheckVipAmount", "CheckID,Vip,Amount,PayAmount", new object[] { id, "V1", "20", "15" }));
            // Shares of 0.6 and 0.4 for E1 and E2; after LoadStaff they come back joined as
            // Ann/Bob and 0.6/0.4.
            ds.Tables.Add(Table("CheckScale", "CheckID,Employee,Scale:Decimal", new object[] { id, "E1", 0.6m }, new object[] { id, "E2", 0.4m }));
            ds.Tables.Add(Table("CheckSPromoEx", "CheckID,SPromoID,ReturnMoney:Double", new object[] { id, "P1", 5.0 }));
            ds.Tables.Add(Table("DepositCardUse", "CheckID,CardID,Amount:Decimal,SequenceNo,BusiManID", new object[] { id, "C1", 30m, "Q1", "E1" }));
            // This row links to the ticket through AccBillNo rather than a CheckID column, and the
            // purge test expects it to be removed with its ticket.
            ds.Tables.Add(Table("GoodsLabelBill", "LabelNo,AccBillType,AccBillNo,CartonMark", new object[] { "LB1", "核销单", id, "K1" }));
            ds.Tables.Add(Table("CheckBankCardTran", "CheckID,ID,Data,TranID", new object[] { id, "B1", "d", "TR1" }));
            ds.Tables.Add(Table("CheckAlipay", "CheckID,TradeDate:DateTime,Customer_ID,Amount:Decimal,Quantity:Decimal,SellerID,BuyerID,TradeNo,OutTradeNo,IsManual:Int32",
                new object[] { id, Day, "S01", 12m, 1m, "SE", "BU", "AT1", "AO1", 0 }));
            ds.Tables.Add(Table("CheckWeiXinPay", "CheckID,TradeNo,OutTradeNo,TradeDate:DateTime,Customer_ID,Amount:Decimal,MchID,OutRefundNo,Openid,IsManual:Int32",
                new object[] { id, "WT1", "WO1", Day, "S01", 8m, "MC", null, "OP", 1 }));
        }

        /// <summary>
        /// Loads salespeople E1 (Ann) and E2 (Bob) of shop S01 through the library's own loader, so
        /// the name joins on a ticket's salespeople have rows to find.
        /// </summary>
        static void LoadStaff()
        {
            var ds = new DataSet();
            ds.Tables.Add(Table("BuisnessMan", "BuisnessManID,Name,Sex,CustomerID", new object[] { "E1", "Ann", "F", "S01" }, new object[] { "E2", "Bob", "M", "S01" }));
            new BuisnessManBusiness().WriteBuisnessMan(ds);
        }

        [Fact]
        public void WriteCheckStoresHeaderDetailPaymentsAndAdvancesTheDayCounter()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new CheckBusiness();
            var ds = Ticket("S0101260315K70007", 0, "A", 0, L("G1", "RED", "M", 2, 100m, "E1"), L("G2", "BLUE", "L", 1, 50m, "E2"));
            // Ticket leaves this column null, so it is set here to check that the value is written
            // through.
            ds.Tables["LocalCheck"].Rows[0]["MarketVipCardType"] = "GOLD";
            AddParts(ds);
            bll.WriteCheck("AA-BB", ds);

            Assert.Equal("GOLD", Scalar("SELECT MarketVipCardType FROM LocalCheck WHERE CheckID='S0101260315K70007'"));
            Assert.Equal(250m, Convert.ToDecimal(Scalar("SELECT SUM(Amount) FROM LocalCheckDetail")));
            Assert.Equal(250m, Convert.ToDecimal(Scalar("SELECT Amount FROM LocalPayment")));
            // The day counter is keyed by shop plus machine (here S0101) and the ticket date. It
            // takes the last four digits of the written ID, 0007.
            Assert.Equal(7L, Scalar("SELECT ID FROM LocalCheckID WHERE Customer_ID='S0101' AND Date='2026-03-15'"));
            // GetMaxCheckId2 reports the counter as shop, machine, the date digits, then four
            // digits.
            Assert.Equal("S0101260315" + "0007", bll.GetMaxCheckId2("S01", "01", Day));
        }

        [Fact]
        public void DayNumberingHandsOutTheNextNumberAndWriteCheckIdKeepsTheHighest()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new CheckBusiness();
            // Before anything is written the counter reads 0000, and the shop code comes back
            // upper-cased and trimmed.
            Assert.Equal("S0101260315" + "0000", bll.GetMaxCheckId2("s01 ", "01", Day));
            // The handed-out ID carries two characters from 1-9 or A-Z between the date digits and
            // the four-digit number.
            string first = bll.GetMaxCheckId("s01 ", "01", Day);
            Assert.Matches("^S0101260315[1-9A-Z]{2}0001$", first);
            // Writing the handed-out ID back records it as the day's highest number.
            bll.WriteCheckID("S01", "01", Day, first);
            Assert.Equal("S0101260315" + "0001", bll.GetMaxCheckId2("S01", "01", Day));
            string second = bll.GetMaxCheckId("S01", "01", Day);
            Assert.EndsWith("0002", second);
            bll.WriteCheckID("S01", "01", Day, second);
            // Writing the lower ID again must not pull the counter back, so it stays at 0002.
            bll.WriteCheckID("S01", "01", Day, first);
            Assert.Equal("S0101260315" + "0002", bll.GetMaxCheckId2("S01", "01", Day));
            // another machine and another day count on their own
            Assert.EndsWith("0001", bll.GetMaxCheckId("S01", "02", Day));
            Assert.EndsWith("0001", bll.GetMaxCheckId("S01", "01", Day.AddDays(1)));
        }

        [Fact]
        public void MacNumberingAdvancesPerMachine()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new CheckBusiness();
            // The machine address is trimmed and upper-cased, and its counter has eight digits,
            // all zero before any write.
            Assert.Equal("AABBCC00000000", bll.GetMaxCheckIdFromMac2("S01", "aabbcc "));
            for (int i = 1; i <= 3; i++)
            {
                // Each round writes its ID back, so the next call counts on from it: 1, 2, then 3.
                string id = bll.GetMaxCheckIdFromMac("S01", "aabbcc");
                Assert.Equal("AABBCC" + i.ToString().PadLeft(8, '0'), id);
                bll.WriteCheckIDByMac("aabbcc", id);
            }
            Assert.Equal("AABBCC00000003", bll.GetMaxCheckIdFromMac2("S01", "AABBCC"));
            // A different address starts its own count at 1.
            Assert.Equal("DDEEFF00000001", bll.GetMaxCheckIdFromMac("S01", "DDEEFF"));
        }

        [Fact]
        public void OneTicketIsLoadedWithAllItsParts()
        {
            new GenericBusiness().UpdateDatabase();
            LoadStaff();
            // A promotion of type 6 gives GetCheckSPromoEx a description and a type to join to the
            // ticket's promotion row P1.
            Scalar("INSERT INTO SPromoEx (SPromoID, SPromoTypeID, Description) VALUES ('P1', 6, 'Spring')");
            var bll = new CheckBusiness();
            var ds = Ticket("S0101260315K70001", 0, "A", 0, L("G1", "RED", "M", 2, 100m, "E1"));
            // Ticket leaves the points field null; GetCheckCounteractIntegral is expected to read
            // back this 12.
            ds.Tables["LocalCheck"].Rows[0]["CheckCounteractIntegral"] = 12m;
            AddParts(ds);
            bll.WriteCheck("", ds);

            // Lower case with spaces on both sides, yet every getter below must still find the
            // ticket.
            const string id = " s0101260315k70001 ";
            Assert.True(bll.IsExistsCheckId(id));
            Assert.False(bll.IsExistsCheckId("S0101260315K70002"));
            Assert.Equal("U1", bll.GetCheck(id).Rows[0]["Operator"]);
            Assert.Equal(200m, Convert.ToDecimal(bll.GetCheckDetail(id).Rows[0]["Amount"]));
            Assert.Equal(200m, Convert.ToDecimal(bll.GetPayment(id).Rows[0]["Amount"]));
            Assert.Equal(2, bll.GetCheckScale(id).Rows.Count);
            DataRow scale = bll.GetCheckScaleAndLScale(id).Rows[0];
            // Names and shares come joined with a slash, in the order E1 then E2.
            Assert.Equal("Ann/Bob", scale["Name"]);
            Assert.Equal("0.6/0.4", scale["Scale"]);
            Assert.Equal("T1", bll.GetCheckTokenCoil(id).Rows[0]["TokenCoilID"]);
            Assert.Equal("15", bll.GetCheckVipAmount(id).Rows[0]["PayAmount"]);
            Assert.Equal(30m, Convert.ToDecimal(bll.GetDepositCardUse(id).Rows[0]["Amount"]));
            DataRow promo = bll.GetCheckSPromoEx(id).Rows[0];
            Assert.Equal("买满立减(按单)", promo["SPromoType"]);
            Assert.Equal("Spring", promo["Description"]);
            Assert.Equal("LB1", bll.GetGoodsLabelBill(id).Rows[0]["LabelNo"]);
            Assert.Equal("TR1", bll.GetCheckBankCardTran(id).Rows[0]["TranID"]);
            Assert.Equal("AT1", bll.GetCheckAlipay(id).Rows[0]["TradeNo"]);
            DataTable wx = bll.GetCheckWeiXinPay(id);
            // The returned table is expected to be named after its source table.
            Assert.Equal("CheckWeiXinPay", wx.TableName);
            Assert.Equal(8m, Convert.ToDecimal(wx.Rows[0]["Amount"]));
            Assert.Equal(12m, bll.GetCheckCounteractIntegral(id));
        }

        [Fact]
        public void ReprintPickersListTheNewestTicketsAndSizeVerticalAddsShopAndUsers()
        {
            new GenericBusiness().UpdateDatabase();
            // A shop and two users, so the size-vertical query can add their names.
            Scalar(@"INSERT INTO Customer (Customer_ID, Customer_Na, Abbrev) VALUES ('S01', 'Shop One', 'One');
                INSERT INTO [Right] (UserNo, UserName) VALUES ('U1', 'Cashier'), ('P1', 'Poster')");
            var bll = new CheckBusiness();
            bll.WriteCheck("", Ticket("S0101260315K70001", 0, "A", 0, L("G1", "RED", "M", 2, 100m, "E1")));
            // Next day's ticket: lines of 1 × 100 and 3 × 10 give 4 pieces and 130.
            var ds = Ticket("S0101260316K70001", 1440, "A", 0, L("G1", "RED", "M", 1, 100m, "E1"), L("G2", "RED", "M", 3, 10m, "E1"));
            // PostUser is set so the size-vertical query has a second user to look up.
            ds.Tables["LocalCheck"].Rows[0]["PostUser"] = "P1";
            bll.WriteCheck("", ds);

            // Asking for one ticket returns only the newest, with quantity and amount summed over
            // its lines.
            DataTable dt = bll.GetCheckListForRePrint("S01", 1).Tables["LocalCheckData"];
            Assert.Equal(1, dt.Rows.Count);
            Assert.Equal("S0101260316K70001", dt.Rows[0]["CheckID"]);
            Assert.Equal(4m, Convert.ToDecimal(dt.Rows[0]["Quantity"]));
            Assert.Equal(130m, Convert.ToDecimal(dt.Rows[0]["Amount"]));
            dt = bll.GetCheckOrderListForRePrint("S01", 10).Tables["LocalCheckData"];
            // Newest first: O1440 from the second day comes before O0, and the older ticket's
            // total of 200 sits in the second row.
            Assert.Equal(new object[] { "O1440", "O0" }, new[] { dt.Rows[0]["CheckOrderID"], dt.Rows[1]["CheckOrderID"] });
            Assert.Equal(200m, Convert.ToDecimal(dt.Rows[1]["Amount"]));

            // Looked up in lower case, as the other ID lookups are.
            DataSet sv = bll.GetShopSalesForSizeVertical("s0101260316k70001");
            DataTable check = sv.Tables["Check"];
            // the shop and the two users come as rows of their own after the ticket row
            Assert.Equal(4, check.Rows.Count);
            Assert.Equal("S0101260316K70001", check.Rows[0]["CheckID"]);
            Assert.Equal("Shop One", check.Rows[1]["check_Customer_Na"]);
            Assert.Equal("Cashier", check.Rows[2]["operator_UserName"]);
            Assert.Equal("Poster", check.Rows[3]["postedUser_UserName"]);
            // An unknown ID returns null, not an empty set.
            Assert.Null(bll.GetShopSalesForSizeVertical("T9"));
        }

        [Fact]
        public void UnsentTicketsAreListedAndMarkedSentInOneGo()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new CheckBusiness();
            bll.WriteCheck("", Ticket("S0101260315K70001", 0, "A", 0, L("G1", "RED", "M", 2, 100m, "E1"), L("G2", "RED", "M", 1, 30m, "E1")));
            bll.WriteCheck("", Ticket("S0101260315K70002", 1, "A", 0, L("G1", "RED", "M", 1, 100m, "E1")));
            // Posted from the start, so it is left out of the unsent list.
            bll.WriteCheck("", Ticket("S0101260315K70003", 2, "A", 1, L("G1", "RED", "M", 1, 100m, "E1")));

            DataTable dt = CheckBusiness.GetCheckByNotPosted();
            Assert.Equal(2, dt.Rows.Count);
            DataRow first = dt.Select("CheckID='S0101260315K70001'")[0];
            // Lines are summed per ticket: 2 + 1 pieces and 200 + 30 in DpAmount.
            Assert.Equal(3m, Convert.ToDecimal(first["Quantity"]));
            Assert.Equal(230m, Convert.ToDecimal(first["DpAmount"]));

            // Rows that mark tickets as sent; the second carries a PostedDate that does not parse.
            var sent = Table("LocalCheck", "CheckID,Posted:Int32,PostedDate,PostUser",
                new object[] { "S0101260315K70001", 1, "2026-03-15 18:00:00", " P1 " }, new object[] { "S0101260315K70002", 1, "not a date", "P1" });
            // One bad date fails the whole batch. The call returns 0, and the unchanged count
            // below shows the first row was not applied either.
            Assert.Equal(0, CheckBusiness.UpdateCheckData(sent));
            Assert.Equal(2, CheckBusiness.GetCheckByNotPosted().Rows.Count);
            sent.Rows[1]["PostedDate"] = "2026-03-15 18:00:00";
            // Once every date parses, the call returns 1 and both tickets are marked, so the
            // result is a success flag, not a row count.
            Assert.Equal(1, CheckBusiness.UpdateCheckData(sent));
            Assert.Equal(0, CheckBusiness.GetCheckByNotPosted().Rows.Count);
            // The PostUser sent with spaces is stored trimmed.
            Assert.Equal("P1", bll.GetCheck("S0101260315K70001").Rows[0]["PostUser"]);
        }

        [Fact]
        public void PendingTicketsAreListedCountedAndDealt()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new CheckBusiness();
            int n = 0;
            // Shop, machine and posted flag for each ticket: three posted tickets (one on machine
            // 02, one at shop S02) plus one unposted at S01 machine 01.
            foreach (var t in new[] { new object[] { "S01", "01", 1 }, new object[] { "S01", "02", 1 }, new object[] { "S01", "01", 0 }, new object[] { "S02", "01", 1 } })
            {
                string shop = (string)t[0], mac = (string)t[1];
                // ++n runs before n is read as the minute, so the IDs end in 1 to 4 and each
                // minute offset matches its ID's last digit.
                var ds = Ticket(shop + mac + "260315K7000" + ++n, n, "A", (int)t[2], L("G1", "RED", "M", 1, 100m, "E1"));
                // Ticket fixes shop S01 and machine 01, so both are overwritten from the table
                // above.
                ds.Tables["LocalCheck"].Rows[0]["Customer_ID"] = shop;
                ds.Tables["LocalCheck"].Rows[0]["MachineID"] = mac;
                bll.WriteCheck("", ds);
            }
            // Lists include unposted tickets: 4 in all, 3 at S01 and 2 at S01 machine 01.
            Assert.Equal(4, bll.GetToDealCheckList().Rows.Count);
            Assert.Equal(3, bll.GetToDealCheckList("S01").Rows.Count);
            Assert.Equal(2, bll.GetToDealCheckList("S01", "01").Rows.Count);
            // the counts take posted tickets only
            Assert.Equal(3, bll.GetToDealCheckListCount());
            Assert.Equal(2, bll.GetToDealCheckListCount(" s01"));
            Assert.Equal(1, bll.GetToDealCheckListCount("S01", "01"));

            // Dealing the posted S01/01 ticket drops it from both lists and counts, leaving the
            // unposted one listed but not counted.
            bll.DealCheck(" s0101260315k70001");
            Assert.Equal(3, bll.GetToDealCheckList().Rows.Count);
            Assert.Equal(0, bll.GetToDealCheckListCount("S01", "01"));
            Assert.Equal(1, bll.GetToDealCheckList("S01", "01").Rows.Count);
        }

        [Fact]
        public void ShiftAndDayReportsJoinMasterDataAndPaymentsPivotPerShiftAndMachine()
        {
            new GenericBusiness().UpdateDatabase();
            LoadStaff();
            var colors = new DataSet();
            // Colour names for the ColorName join.
            colors.Tables.Add(Table("DictColor", "ColorID,Color", new object[] { "RED", "Red" }, new object[] { "BLUE", "Blue" }));
            new DictColorBusiness().WriteDictColor(colors);
            // Goods names, the shop abbreviation, and one barcode that maps to G1 in RED, length
            // "-", size M.
            Scalar(@"INSERT INTO Goods (Goods_No, Goods_Name, Brand) VALUES ('G1', 'Shirt', 'BR'), ('G2', 'Hat', 'BR');
                INSERT INTO Customer (Customer_ID, Abbrev) VALUES ('S01', 'One');
                INSERT INTO Barcode (Goods_No, ColorID, Long, Size, Barcode) VALUES ('G1', 'RED', '-', 'M', '690001')");
            var bll = new CheckBusiness();
            // Posted shift A ticket on machine 01: G1 2 × 100 and G2 1 × 50, paid 250 in cash.
            bll.WriteCheck("", Ticket("S0101260315K70001", 0, "A", 1, L("G1", "RED", "M", 2, 100m, "E1"), L("G2", "BLUE", "L", 1, 50m, "E2")));
            var ds = Ticket("S0102260315K70001", 1, "B", 1, L("G1", "RED", "M", 1, 100m, "E1"));
            ds.Tables["LocalCheck"].Rows[0]["MachineID"] = "02";
            // The machine 02 ticket's 100 is split into 60 under one payment name and 40 under
            // another.
            ds.Tables["LocalPayment"].Rows[0]["PaymentName"] = "Credit Card";
            ds.Tables["LocalPayment"].Rows[0]["Amount"] = 60m;
            ds.Tables["LocalPayment"].Rows.Add("S0102260315K70001", "02", "微信(扫码)", 40m);
            bll.WriteCheck("", ds);
            // Unposted shift A ticket with one more G1 line of 100.
            bll.WriteCheck("", Ticket("S0101260315K70002", 2, "A", 0, L("G1", "RED", "M", 1, 100m, "E1")));

            // Two rows come back for shift A (given in lower case), and G1 shows 2 and 200, so the
            // unposted ticket's G1 line is not counted here.
            DataTable dt = bll.GetLocalCheckData("s01", Day, "a");
            Assert.Equal(2, dt.Rows.Count);
            DataRow shirt = dt.Select("GoodsID='G1'")[0];
            Assert.Equal(new object[] { "Ann", "Shirt", "Red", 2m, 200m }, new[] { shirt["SalesManName"], shirt["GoodsName"], shirt["ColorName"],
                Convert.ToDecimal(shirt["Quantity"]), Convert.ToDecimal(shirt["Amount"]) });

            // Three tickets for the shop and day until one is dealt, then two.
            Assert.Equal(3, bll.GetLocalCheckCount("S01", Day));
            bll.DealCheck("S0101260315K70002");
            Assert.Equal(2, bll.GetLocalCheckCount("S01", Day));
            Assert.Equal(3, bll.GetLocalCheckData("S01", Day, Day, "", false).Rows.Count);
            // Over the two-day range with the last flag set, three rows come back and G1's
            // DpAmount adds up to 300.
            dt = bll.GetLocalCheckData("S01", Day.AddDays(-1), Day, "A", true);
            Assert.Equal(3, dt.Rows.Count);
            Assert.Equal(300m, Convert.ToDecimal(dt.Compute("SUM(DpAmount)", "GoodsID='G1'")));

            // Filtering by a table of goods numbers leaves only the G2 line, with the shop
            // abbreviation, salesman and colour names joined in.
            dt = bll.GetLocalCheckDetailData("S01", Day, "", Table("G", "Goods", new object[] { "G2" }));
            Assert.Equal(1, dt.Rows.Count);
            Assert.Equal(new object[] { "One", "Bob", "Blue" }, new[] { dt.Rows[0]["CustomerAbbrev"], dt.Rows[0]["SalesManName"], dt.Rows[0]["ColorName"] });
            // Filtering by barcode: 690001 stands for G1 RED M, whose quantities across the three
            // tickets are 2 + 1 + 1.
            dt = bll.GetLocalCheckDetailData("S01", Day, "", "690001");
            Assert.Equal(3m, Convert.ToDecimal(dt.Compute("SUM(Quantity)", "")));

            // One row per shift and machine, with a column per payment name and a Total. The dealt
            // third ticket's 100 in cash is not in A's 250.
            dt = bll.GetPosPayment("S01", Day);
            Assert.Equal(2, dt.Rows.Count);
            DataRow a = dt.Select("ClassName='A'")[0], b = dt.Select("ClassName='B'")[0];
            Assert.Equal(new object[] { "01", 250m, 250m }, new[] { a["MachineID"], a["Cash"], a["Total"] });
            Assert.Equal(new object[] { "02", 60m, 40m, 100m }, new[] { b["MachineID"], b["Credit Card"], b["微信(扫码)"], b["Total"] });
        }

        [Fact]
        public void PendingQuantityOfAnItemAndPendingVipPointsLeaveDealtTicketsOut()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new CheckBusiness();
            var tickets = new[] {
                Ticket("S0101260315K70001", 0, "A", 1, L("G1", "RED", "M", 2, 100m, "E1"), L("G1", "RED", "L", 1.5m, 100m, "E1")),
                Ticket("S0101260315K70002", 1, "A", 0, L("G1", "RED", "M", 1, 100m, "E1")),
                Ticket("S0101260315K70003", 2, "A", 1, L("G1", "RED", "M", 4, 100m, "E1")) };
            for (int i = 0; i < 3; i++)
            {
                // All three tickets share VIP card V1, with 10, 20 and 30 points.
                tickets[i].Tables["LocalCheck"].Rows[0]["VIP_Card"] = "V1";
                tickets[i].Tables["LocalCheck"].Rows[0]["CheckCounteractIntegral"] = 10m * (i + 1);
                bll.WriteCheck("", tickets[i]);
            }
            // The third ticket is dealt, so its 4 pieces and 30 points drop out of the figures
            // below.
            bll.DealCheck("S0101260315K70003");

            // Arguments are given in any case with stray spaces; G1 RED M counts 2 + 1 from the
            // undealt tickets.
            Assert.Equal(3, bll.GetLocalCheckQuantity(" s01", "g1", "red ", "-", "m"));
            // The decimal overload keeps the 1.5 pieces on size L.
            Assert.Equal(1.5m, bll.GetLocalCheckQuantityByDecimal("S01", "G1", "RED", "-", "L"));
            Assert.Equal(0m, bll.GetLocalCheckQuantityByDecimal("S01", "G1", "BLUE", "-", "M"));
            // 10 + 20 from the two undealt tickets.
            Assert.Equal(30m, bll.GetNotDealedCheckCounteractIntegral(" v1 "));
            Assert.Equal(0m, bll.GetNotDealedCheckCounteractIntegral("V2"));
        }

        [Fact]
        public void TicketsAreDeletedOrPurgedAndModuleCachesCleared()
        {
            new GenericBusiness().UpdateDatabase();
            var bll = new CheckBusiness();
            // Dated the day before and given every side table, so the purge can be checked on
            // them.
            var old = Ticket("S0101260314K70001", -1440, "A", 1, L("G1", "RED", "M", 1, 100m, "E1"));
            AddParts(old);
            bll.WriteCheck("", old);
            bll.WriteCheck("", Ticket("S0101260315K70001", 0, "A", 1, L("G1", "RED", "M", 1, 100m, "E1")));
            bll.WriteCheck("", Ticket("S0101260315K70002", 1, "A", 1, L("G1", "RED", "M", 1, 100m, "E1")));
            bll.WriteCheck("", Ticket("S0101260315K70003", 2, "A", 1, L("G1", "RED", "M", 1, 100m, "E1")));
            // Both the old ticket and one of the day's tickets are dealt, but only the old one
            // falls before the purge day.
            bll.DealCheck("S0101260314K70001");
            bll.DealCheck("S0101260315K70001");

            // dealt tickets before the day go, with their label and bank card rows
            bll.DeleteDealedCheck(Day);
            Assert.False(bll.IsExistsCheckId("S0101260314K70001"));
            Assert.Equal(0, bll.GetGoodsLabelBill("S0101260314K70001").Rows.Count);
            Assert.Equal(0, bll.GetCheckBankCardTran("S0101260314K70001").Rows.Count);
            // Dealt, but dated on the purge day itself, so it stays.
            Assert.True(bll.IsExistsCheckId("S0101260315K70001"));

            // The ID is matched in lower case with spaces.
            bll.DeleteCheck(" s0101260315k70002 ");
            Assert.False(bll.IsExistsCheckId("S0101260315K70002"));
            // The expected 2 for a one-line ticket is what this call returns; the detail rows go
            // too.
            Assert.Equal(2, CheckBusiness.DeleteLocalCheck("s0101260315k70003"));
            Assert.Equal(0, bll.GetCheckDetail("S0101260315K70003").Rows.Count);

            // A goods row, and update-time rows for two shops.
            Scalar(@"INSERT INTO Goods (Goods_No) VALUES ('G1');
                INSERT INTO UpdateTimeList (ModuleID, Customer_ID, Key, UpdateTimestamp) VALUES ('Goods', 'S01', 'k', 1), ('Goods', 'S02', 'k', 1)");
            // A blank entry is passed along with the others. Goods is emptied, only S01's
            // update-time row goes, and the lower-case "check" entry empties the ticket tables.
            bll.ClearLocalCache(new System.Collections.Generic.List<string> { "Goods", " ", "check" }, "S01");
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Goods"));
            Assert.Equal("S02", Scalar("SELECT Customer_ID FROM UpdateTimeList"));
            Assert.Equal(0L, Scalar("SELECT (SELECT COUNT(*) FROM LocalCheck) + (SELECT COUNT(*) FROM LocalCheckDetail) + (SELECT COUNT(*) FROM CheckScale)"));
        }
    }
}
