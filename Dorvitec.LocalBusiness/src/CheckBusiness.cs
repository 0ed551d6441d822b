/*
 * Reads and writes sales checks in a local SQLite database. Every method opens its own connection
 * from Common.NewDbProviderFactory on Common.DataBaseName and closes it before returning, so no
 * connection or transaction spans two calls. WriteCheck stages a caller's DataSet in TEMP tables,
 * copies it into the real tables and resets the per-day number in LocalCheckID inside one
 * transaction; GetMaxCheckId, GetMaxCheckId2 and WriteCheckID read and advance that number, or
 * hand off to an external assembly when its DLL sits beside the executable. Static methods create
 * and migrate tables, and queries bind positional '?' parameters in the order they are added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using System.Data;
using System.Data.SQLite;
using Torvoza.Common.GenericCommon;
using Torvoza.Core;
using System.IO;
using System.Windows.Forms;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Holds no fields, so instances carry no state and can be created per call. The instance
    /// methods and the static helpers both reach the database only through Common and bind their
    /// positional parameters through AddParameter or DbProviderFactory.CreateParameter. Dealed=1,
    /// set by DealCheck, is the flag most queries use to split handled checks from open ones;
    /// Posted=1, set through UpdateCheckData, is the flag the counts and several reports add on top
    /// of it.
    /// </summary>
    public class CheckBusiness
    {
        #region 建表语句
        // CheckAlipay
        public const string CheckAlipayTable = @"CREATE {0} TABLE {2} '{1}CheckAlipay' (
            CheckID VARCHAR,TradeDate DATE,Customer_ID VARCHAR,Amount NUMERIC,Quantity NUMERIC,
            SellerID VARCHAR,BuyerID VARCHAR,TradeNo VARCHAR,OutTradeNo VARCHAR
        )";

        // CheckWeiXinPay
        public const string CheckCheckWeiXinPay = @"CREATE {0} TABLE {2} '{1}CheckWeiXinPay' (
            CheckID VARCHAR, TradeNo VARCHAR, OutTradeNo VARCHAR, TradeDate DATE,Customer_ID VARCHAR,Amount NUMERIC,
            MchID VARCHAR,OutRefundNo VARCHAR,Openid VARCHAR
        )";
        #endregion

        /// <summary>
        /// 补打获得当前的单据列表
        /// </summary>
        /// <param name="customer_Id">门店ID</param>
        /// <param name="pages">页数：30*页数</param>
        /// <returns>单据列表</returns>
        public DataSet GetCheckListForRePrint(string customer_Id, int pages)
        {
            // Returns one row per check, newest CheckTime first, with Quantity and Amount
            // (Quantity × UnitPrice) summed over its detail lines. A check with no
            // LocalCheckDetail rows drops out because of the inner join. The pages argument is
            // appended to LIMIT 0,n exactly as given, so pages = 30 yields at most 30 rows. A
            // single connection and command are used and disposed before the DataSet is returned.
            DataSet ds = null;
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand comm = conn.CreateCommand())
                {
                    sb.Clear();
                    sb.AppendLine(" SELECT A.CheckID,A.Manual_ID,SUM(B.Quantity) AS Quantity, SUM(B.Quantity*B.UnitPrice) AS Amount, A.Vip_Card ");
                    sb.AppendLine(" FROM LocalCheck A ");
                    sb.AppendLine(" INNER JOIN LocalCheckDetail B ON A.CheckID = B.CheckID ");
                    // CheckDate is part of the grouping as well as CheckID, so a check whose
                    // detail rows all share the header's date gives exactly one row; the header
                    // fields are copied once per group and the sums cover all its detail lines.
                    sb.AppendLine(" GROUP BY A.CheckDate,A.CheckID,A.Manual_ID,A.Vip_Card");
                    sb.AppendLine(" ORDER BY A.CheckTime DESC ");
                    sb.AppendLine(" LIMIT 0," + pages.ToString());
                    comm.CommandText = sb.ToString();

                    DbDataAdapter adapter = dpf.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    ds = new DataSet();
                    // Fill always adds a table to the DataSet, even when the query matches
                    // nothing, so Tables[0] below exists and may simply have zero rows.
                    adapter.Fill(ds);

                    DataTable dt = ds.Tables[0];
                    // The filled table is renamed LocalCheckData; the DataSet is returned with
                    // that one table.
                    dt.TableName = "LocalCheckData";

                }
            }

            return ds;
        }

        /// <summary>
        /// 补打获得当前的单据订单列表
        /// </summary>
        /// <param name="customer_Id">门店ID</param>
        /// <param name="pages">页数：30*页数</param>
        /// <returns>单据订单列表</returns>
        public DataSet GetCheckOrderListForRePrint(string customer_Id, int pages)
        {
            // Like GetCheckListForRePrint but grouped by CheckOrderID: every check sharing one
            // order ID (and the same CheckDate) folds into a single row whose Quantity and Amount
            // add up all their detail lines. SQLite groups NULL keys together, so checks with no
            // CheckOrderID on the same date also collapse into one row. Rows are sorted by
            // CheckDate, newest first, and pages again becomes the LIMIT count unchanged.
            DataSet ds = null;
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand comm = conn.CreateCommand())
                {
                    sb.Clear();
                    sb.AppendLine(" SELECT A.CheckOrderID,A.Manual_ID,SUM(B.Quantity) AS Quantity, SUM(B.Quantity*B.UnitPrice) AS Amount, A.Vip_Card ");
                    sb.AppendLine(" FROM LocalCheck A ");
                    sb.AppendLine(" INNER JOIN LocalCheckDetail B ON A.CheckID = B.CheckID ");
                    sb.AppendLine(" GROUP BY A.CheckDate,A.CheckOrderID,A.Manual_ID,A.Vip_Card");
                    sb.AppendLine(" ORDER BY A.CheckDate DESC ");
                    sb.AppendLine(" LIMIT 0," + pages.ToString());
                    comm.CommandText = sb.ToString();

                    DbDataAdapter adapter = dpf.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    ds = new DataSet();
                    adapter.Fill(ds);

                    DataTable dt = ds.Tables[0];
                    // Renamed to LocalCheckData, the same name the check-level list uses, so both
                    // methods hand back a DataSet with a table of that name.
                    dt.TableName = "LocalCheckData";

                }
            }

            return ds;
        }

        /// <summary>
        /// 写单据操作
        /// </summary>
        /// <param name="mac">Mac地址</param>
        /// <param name="dsCheck">单据数据集</param>
        public void WriteCheck(string mac, DataSet dsCheck)
        {
            // dsCheck must contain a LocalCheck table, since its row count is read before any
            // check; with zero header rows nothing is written at all. Row 0 of that table later
            // supplies the customer, machine, date and check number that reset LocalCheckID, so a
            // multi-row LocalCheck table still updates that counter from its first row only.
            if (dsCheck.Tables["LocalCheck"].Rows.Count <= 0) return;

            if (dsCheck.Tables.Contains("LocalCheckDetail"))
            {
                // Adds SizeField, SPromoInfo and SaleTypeID (typed int) to the caller's detail
                // DataTable when they are missing. The new columns hold nulls for existing rows.
                // This changes dsCheck itself, so the caller sees the extra columns after the call
                // returns.
                if (!dsCheck.Tables["LocalCheckDetail"].Columns.Contains("SizeField"))
                    dsCheck.Tables["LocalCheckDetail"].Columns.Add("SizeField");
                if (!dsCheck.Tables["LocalCheckDetail"].Columns.Contains("SPromoInfo"))
                    dsCheck.Tables["LocalCheckDetail"].Columns.Add("SPromoInfo");
                if (!dsCheck.Tables["LocalCheckDetail"].Columns.Contains("SaleTypeID"))
                    dsCheck.Tables["LocalCheckDetail"].Columns.Add("SaleTypeID", typeof(int));
            }

            DbProviderFactory dpf = Common.NewDbProviderFactory();

            #region 创建临时表并更新总表

            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                // The connection stays open for the whole write. TEMP tables created further down
                // belong to this connection alone and disappear when it closes, which is why a
                // fresh connection per call can create them without IF NOT EXISTS.
                conn.Open();
                // check GoodsLabelBill
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        // Makes sure GoodsLabelBill exists before the transaction, because the
                        // INSERT INTO [GoodsLabelBill] built later would fail on a database
                        // without it. Any error here is swallowed and the write carries on.
                        comm.CommandText = @"CREATE TABLE IF NOT EXISTS 'GoodsLabelBill' ('LabelNo' VARCHAR,'AccBillType' VARCHAR,'AccBillNo' VARCHAR,'CartonMark' VARCHAR);";
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                {

                }
                finally
                { }

                // 获取[LocalCheck]表中的列名字符串
                string lstFields = string.Empty;
                DataTable dtCheck = null;
                using (DbCommand comm = conn.CreateCommand())
                {
                    // LIMIT 0 returns no rows but still fills the column schema of the real
                    // LocalCheck table, which is all the loop below needs.
                    comm.CommandText = "SELECT * FROM [LocalCheck] LIMIT 0";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dtCheck = ds.Tables[0];
                }
                StringBuilder sbFields = new StringBuilder();
                // Collects the header columns present both in the caller's table and in the
                // database, as ",[Name]" fragments. Example: caller columns CheckID, Extra, Remark
                // with Extra absent from the database gives ",[CheckID],[Remark]".
                foreach (DataColumn c in dsCheck.Tables["LocalCheck"].Columns)
                {
                    if (dtCheck.Columns.Contains(c.ColumnName))
                    {
                        sbFields.AppendFormat(",[{0}]", c.ColumnName);
                    }
                }
                // Remove(0,1) strips the leading comma, turning ",[CheckID],[Remark]" into
                // "[CheckID],[Remark]". At least one column must be shared; with none, the builder
                // is empty and Remove throws ArgumentOutOfRangeException before any data is
                // written.
                lstFields = sbFields.Remove(0, 1).ToString();

                // Staging, the copy into the real tables, the LocalCheckID reset and the two
                // payment inserts all sit between BeginTransaction and Commit. An exception
                // anywhere in between skips Commit, and disposing the uncommitted transaction
                // rolls back what it holds.
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    #region 创建本地临时表

                    // One command object is reused for every staging CREATE, the batch INSERT and
                    // the LocalCheckID statements, so its Parameters collection accumulates: the
                    // two parameters added near the end must be the only ones at that point, and
                    // they are, because nothing earlier on this command binds any.
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        #region LocalCheck
                        // Column list of the staging table. It must contain every column named by
                        // the INSERT INTO [LocalCheck] ... SELECT below, or that statement fails.
                        comm.CommandText = String.Format(
            @"CREATE {0} TABLE '{1}LocalCheck' (
	'CheckID' VARCHAR COLLATE NOCASE NOT NULL,
	'Warehouse_No' VARCHAR COLLATE NOCASE ,
	'Customer_ID' VARCHAR COLLATE NOCASE ,
	'ClassName' VARCHAR COLLATE NOCASE ,
	'CheckDate' DATETIME ,
	'Remark' VARCHAR COLLATE NOCASE ,
	'Modi_Date' DATETIME ,
	'Operator' VARCHAR COLLATE NOCASE ,
	'CheckQt' INTEGER ,
	'PaymentWay' VARCHAR COLLATE NOCASE ,
	'PaymentWay1' VARCHAR COLLATE NOCASE ,
	'VIP_Card' VARCHAR COLLATE NOCASE ,
	'Class' VARCHAR COLLATE NOCASE ,
	'Type' INTEGER NOT NULL,
	'Status' INTEGER NOT NULL,
	'Posted' INTEGER NOT NULL,
	'PostedDate' DATETIME ,
	'PostUser' VARCHAR COLLATE NOCASE ,
	'Money' NUMERIC ,
	'Money1' NUMERIC ,
	'Input_Date' DATETIME ,
	'BuisnessManID' VARCHAR COLLATE NOCASE ,
	'Manual_ID' VARCHAR COLLATE NOCASE ,
	'CheckTime' DATETIME ,
	'TotalMoney' NUMERIC ,
	'FormulaID' VARCHAR COLLATE NOCASE ,
	'Stamp' INTEGER ,
	'UsedStamp' INTEGER ,
	'BuyType' VARCHAR COLLATE NOCASE ,
	'PaymentWay2' VARCHAR COLLATE NOCASE ,
	'PaymentWay3' VARCHAR COLLATE NOCASE ,
	'Money2' NUMERIC ,
	'Money3' NUMERIC ,
	'MachineID' VARCHAR COLLATE NOCASE ,
	'IntegralAmount' NUMERIC ,
	'TokenCoilAmount' NUMERIC ,
	'DiscountAmount' NUMERIC ,
	'JiZhang' INTEGER ,
	'JzOperator' VARCHAR COLLATE NOCASE ,
	'JzDate' DATETIME ,
	'BusinessType' VARCHAR COLLATE NOCASE ,
	'DegressionIntegral' INTEGER ,
	'DegressionMoney' NUMERIC ,
	'EqualMoney' NUMERIC ,
	'Weather' VARCHAR COLLATE NOCASE ,
	'Temperature1' INTEGER ,
	'Temperature2' INTEGER ,
    'Dealed' INTEGER,
	'CheckCounteractAmount' NUMERIC,
	'CheckCounteractIntegral' NUMERIC,
	'CheckOrderID' VARCHAR COLLATE NOCASE ,    
	'MarketCheckID' VARCHAR COLLATE NOCASE ,
	'MarketVip' VARCHAR COLLATE NOCASE ,
	'MarketSPromoID' VARCHAR COLLATE NOCASE,
	'SPromoEx12Integral' NUMERIC ,
	'MarketVipCardType' VARCHAR COLLATE NOCASE 
)"
                            ,
                            "TEMP",
                            "tmpx_");
                        // Creates temp.tmpx_LocalCheck. Format fills {0} with TEMP and {1} with
                        // tmpx_, giving CREATE TEMP TABLE 'tmpx_LocalCheck'. CheckID, Type, Status
                        // and Posted are NOT NULL here, so header rows lacking any of them fail
                        // when loaded into staging.
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region LocalPayment
                        // The staging payment table's column order has to match the real
                        // LocalPayment table, because the copy below uses INSERT INTO
                        // [LocalPayment] SELECT *, which pairs columns by position, not by name.
                        comm.CommandText = String.Format(
                            @"CREATE {0} TABLE '{1}LocalPayment' ('CheckID' VARCHAR COLLATE NOCASE,PaymentId VARCHAR COLLATE NOCASE
        ,PaymentName VARCHAR COLLATE NOCASE,Amount NUMERIC,IsReturnChange NUMERIC,SetDefault INTEGER,NumNo VARCHAR COLLATE NOCASE,Balance NUMERIC)"
                            ,
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region LocalCheckDetail
                        // Staging detail table. It includes SizeField, SPromoInfo and SaleTypeID,
                        // the columns added to the caller's detail DataTable above, plus the
                        // columns named in the explicit INSERT INTO [LocalCheckDetail] list
                        // further down.
                        comm.CommandText = String.Format(
                            @"CREATE {0} TABLE '{1}LocalCheckDetail' ('CheckID' VARCHAR COLLATE NOCASE,lSale VARCHAR COLLATE NOCASE,Barcode VARCHAR COLLATE NOCASE,GoodsId VARCHAR COLLATE NOCASE,GoodsName VARCHAR COLLATE NOCASE,ColorID VARCHAR COLLATE NOCASE,ColorName VARCHAR COLLATE NOCASE,GoodsLong VARCHAR COLLATE NOCASE,GoodsSize VARCHAR COLLATE NOCASE,UnitPrice NUMERIC,RetailPrice NUMERIC,RetailPriceUP NUMERIC,Discount NUMERIC,BalancePrice NUMERIC,MarketPlaceDiscount NUMERIC,Quantity NUMERIC,Amount NUMERIC,BuisnessMan VARCHAR COLLATE NOCASE,Integral NUMERIC,ShouQuanRen VARCHAR COLLATE NOCASE,SizeField VARCHAR COLLATE NOCASE
        ,Explain VARCHAR COLLATE NOCASE,PurchasePrice NUMERIC,pre_discountprice NUMERIC,SPromoInfo VARCHAR(2000),SaleTypeID INTEGER,Warehouse_No VARCHAR(50),RetailOrderID VARCHAR(50),OriginalCheckGoodsID VARCHAR COLLATE NOCASE,GoodsSortID INTEGER)"
                            ,
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region CheckTokenCoil
                        // CheckTokenCoil, CheckVipAmount, CheckScale, CheckSPromoEx and
                        // DepositCardUse are copied with SELECT *, so each staging table's columns
                        // must line up by position with the real table of the same name.
                        comm.CommandText = string.Format(@"CREATE {0} TABLE '{1}CheckTokenCoil' ('CheckID' VARCHAR COLLATE NOCASE,'TokenCoilID' VARCHAR COLLATE NOCASE,'PaymentID'VARCHAR COLLATE NOCASE);",
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region CheckVipAmount
                        comm.CommandText = string.Format(@"CREATE {0} TABLE '{1}CheckVipAmount' ('CheckID' VARCHAR COLLATE NOCASE,'Vip' VARCHAR COLLATE NOCASE,'Amount'VARCHAR COLLATE NOCASE,'PayAmount'VARCHAR COLLATE NOCASE);",
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region CheckScale
                        comm.CommandText = String.Format(
            @"CREATE {0} TABLE '{1}CheckScale' (
        [CheckID] VARCHAR(50) NULL 
        ,[Employee] VARCHAR(50) NULL
        ,[Scale] DECIMAL NULL 
        )"
                            ,
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region CheckBankCardTran
                        // The CheckBankCardTran staging table comes from the template in Common
                        // shared with GetCheckBankCardTran, here filled with TEMP and tmpx_
                        // instead of the empty strings that method passes.
                        comm.CommandText = String.Format(
            Common.CheckBankCardTranTable
                            ,
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region CheckSPromoEx
                        comm.CommandText = String.Format(
            @"CREATE {0} TABLE '{1}CheckSPromoEx' (
        [CheckID] VARCHAR(50) NULL 
        ,[SPromoID] VARCHAR(50) NULL
        ,[ReturnMoney] REAL
        )"
                            ,
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region DepositCardUse
                        comm.CommandText = String.Format(
            @"CREATE {0} TABLE '{1}DepositCardUse' (
        [CheckID] VARCHAR(50) NULL 
        ,[CardID] VARCHAR(50) NULL
        ,[Amount] DECIMAL  NULL
        ,[SequenceNo] VARCHAR(50) NULL
        ,[BusiManID]  VARCHAR(50) NULL
        )"
                            ,
                            "TEMP",
                            "tmpx_");
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region GoodsLabelBill
                        // The same GoodsLabelBill layout as CreateGoodsLabelBillTable, but with
                        // TEMP and tmpx_ and an empty {2}, so no IF NOT EXISTS is emitted for the
                        // staging copy.
                        comm.CommandText = String.Format(
            @"CREATE {0} TABLE {2} '{1}GoodsLabelBill' (
        'LabelNo' VARCHAR,'AccBillType' VARCHAR,'AccBillNo' VARCHAR,'CartonMark' VARCHAR
        )"
                            ,
                            "TEMP",
                            "tmpx_",
                            ""
                            );
                        comm.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        #endregion

                        #region

                        // Each DataTable the caller supplied is handed to Common.UpdateData
                        // together with its staging table name. A table missing from dsCheck
                        // leaves its staging table empty, and its INSERT is also left out of the
                        // batch below.
                        if (dsCheck.Tables.Contains("LocalCheck"))
                            Common.UpdateData(dpf, conn, "tmpx_LocalCheck", dsCheck.Tables["LocalCheck"]);
                        if (dsCheck.Tables.Contains("LocalPayment"))
                            Common.UpdateData(dpf, conn, "tmpx_LocalPayment", dsCheck.Tables["LocalPayment"]);
                        if (dsCheck.Tables.Contains("LocalCheckDetail"))
                            Common.UpdateData(dpf, conn, "tmpx_LocalCheckDetail", dsCheck.Tables["LocalCheckDetail"]);
                        if (dsCheck.Tables.Contains("CheckTokenCoil"))
                            Common.UpdateData(dpf, conn, "tmpx_CheckTokenCoil", dsCheck.Tables["CheckTokenCoil"]);
                        if (dsCheck.Tables.Contains("CheckVipAmount"))
                            Common.UpdateData(dpf, conn, "tmpx_CheckVipAmount", dsCheck.Tables["CheckVipAmount"]);
                        if (dsCheck.Tables.Contains("CheckScale"))
                            Common.UpdateData(dpf, conn, "tmpx_CheckScale", dsCheck.Tables["CheckScale"]);
                        if (dsCheck.Tables.Contains("CheckSPromoEx"))
                            Common.UpdateData(dpf, conn, "tmpx_CheckSPromoEx", dsCheck.Tables["CheckSPromoEx"]);
                        if (dsCheck.Tables.Contains("DepositCardUse"))
                            Common.UpdateData(dpf, conn, "tmpx_DepositCardUse", dsCheck.Tables["DepositCardUse"]);
                        if (dsCheck.Tables.Contains("GoodsLabelBill"))
                            Common.UpdateData(dpf, conn, "tmpx_GoodsLabelBill", dsCheck.Tables["GoodsLabelBill"]);
                        if (dsCheck.Tables.Contains("CheckBankCardTran"))
                            Common.UpdateData(dpf, conn, "tmpx_CheckBankCardTran", dsCheck.Tables["CheckBankCardTran"]);

                        #endregion

                        #region 更新到总表
                        // Builds every staging-to-real copy into one multi-statement command.
                        // LocalCheck is always present at this point, since its row count was read
                        // at the top, so the batch is never empty.
                        StringBuilder sbCmd = new StringBuilder();
                        // Every column named in this list must exist in the real LocalCheck table.
                        // UpdateTable adds MarketVipCardType for older databases; other names are
                        // assumed present in the deployed schema.
                        if (dsCheck.Tables.Contains("LocalCheck"))
                            sbCmd.AppendLine(string.Format(
                @"INSERT INTO [LocalCheck]('CheckID','Warehouse_No','Customer_ID','ClassName','CheckDate','Remark','Modi_Date','Operator','CheckQt','PaymentWay','PaymentWay1','VIP_Card','Class','Type','Status','Posted','PostedDate','PostUser' ,'Money','Money1','Input_Date','BuisnessManID','Manual_ID','CheckTime','TotalMoney','FormulaID','Stamp','UsedStamp','BuyType','PaymentWay2','PaymentWay3','Money2','Money3','MachineID','IntegralAmount','TokenCoilAmount','DiscountAmount','JiZhang','JzOperator','JzDate','BusinessType','DegressionIntegral','DegressionMoney','EqualMoney','Weather','Temperature1','Temperature2','Dealed','CheckCounteractAmount','CheckCounteractIntegral','CheckOrderID','MarketCheckID','MarketVip','MarketSPromoID','SPromoEx12Integral','MarketVipCardType') SELECT CheckID,Warehouse_No,Customer_ID,ClassName,CheckDate,Remark,Modi_Date,Operator,CheckQt,PaymentWay,PaymentWay1,VIP_Card,Class,Type,Status,Posted,PostedDate,PostUser ,Money,Money1,Input_Date,BuisnessManID,Manual_ID,CheckTime,TotalMoney,FormulaID,Stamp,UsedStamp,BuyType,PaymentWay2,PaymentWay3,Money2,Money3,MachineID,IntegralAmount,TokenCoilAmount,DiscountAmount,JiZhang,JzOperator,JzDate,BusinessType,DegressionIntegral,DegressionMoney,EqualMoney,Weather,Temperature1,Temperature2,Dealed,CheckCounteractAmount,CheckCounteractIntegral,CheckOrderID,MarketCheckID,MarketVip,MarketSPromoID,SPromoEx12Integral,MarketVipCardType FROM [{0}LocalCheck];"
                                , "tmpx_"));
                        if (dsCheck.Tables.Contains("LocalPayment"))
                            sbCmd.AppendLine(string.Format(
                                @"INSERT INTO [LocalPayment] SELECT * FROM [{0}LocalPayment];"
                                , "tmpx_"));
                        // Explicit column list for details. Among these, PurchasePrice is added by
                        // CreateCheckTable, and pre_discountprice, SPromoInfo, SaleTypeID,
                        // RetailOrderID and Warehouse_No by UpdateTable, so those migrations have
                        // to run on an older database before a check is written.
                        if (dsCheck.Tables.Contains("LocalCheckDetail"))

                            sbCmd.AppendLine(string.Format(
                                    @"INSERT INTO [LocalCheckDetail](
                                    CheckID,lSale,Barcode,GoodsId,GoodsName,ColorID,ColorName,GoodsLong,GoodsSize
                                    ,UnitPrice,RetailPrice,RetailPriceUP,Discount,BalancePrice,MarketPlaceDiscount
                                    ,Quantity,Amount,BuisnessMan,Integral,ShouQuanRen,SizeField,Explain,PurchasePrice
                                    ,pre_discountprice,SPromoInfo,SaleTypeID
                                    ,Warehouse_No,RetailOrderID,OriginalCheckGoodsID,GoodsSortID) 
                                SELECT CheckID,lSale,Barcode,GoodsId,GoodsName,ColorID,ColorName,GoodsLong,GoodsSize
                                    ,UnitPrice,RetailPrice,RetailPriceUP,Discount,BalancePrice,MarketPlaceDiscount
                                    ,Quantity,Amount,BuisnessMan,Integral,ShouQuanRen,SizeField,Explain,PurchasePrice
                                    ,pre_discountprice,SPromoInfo,SaleTypeID,Warehouse_No,RetailOrderID,OriginalCheckGoodsID,GoodsSortID FROM [{0}LocalCheckDetail];"
                                , "tmpx_"));
                        if (dsCheck.Tables.Contains("CheckTokenCoil"))
                            sbCmd.AppendLine(string.Format(
                                @"INSERT INTO [CheckTokenCoil] SELECT * FROM [{0}CheckTokenCoil];"
                            , "tmpx_"));
                        if (dsCheck.Tables.Contains("CheckVipAmount"))
                            sbCmd.AppendLine(string.Format(
                                @"INSERT INTO [CheckVipAmount] SELECT * FROM [{0}CheckVipAmount];"
                            , "tmpx_"));
                        if (dsCheck.Tables.Contains("CheckScale"))
                            sbCmd.AppendLine(string.Format(
                                @"INSERT INTO [CheckScale] SELECT * FROM [{0}CheckScale];"
                            , "tmpx_"));
                        if (dsCheck.Tables.Contains("CheckSPromoEx"))
                            sbCmd.AppendLine(string.Format(
                                @"INSERT INTO [CheckSPromoEx] SELECT * FROM [{0}CheckSPromoEx];"
                            , "tmpx_"));
                        if (dsCheck.Tables.Contains("DepositCardUse"))
                            sbCmd.AppendLine(string.Format(
                                @"INSERT INTO [DepositCardUse] SELECT * FROM [{0}DepositCardUse];"
                            , "tmpx_"));
                        if (dsCheck.Tables.Contains("GoodsLabelBill"))
                            sbCmd.AppendLine(string.Format(
                                @"INSERT INTO [GoodsLabelBill] (LabelNo,AccBillType,AccBillNo,CartonMark) SELECT LabelNo,AccBillType,AccBillNo,CartonMark FROM [{0}GoodsLabelBill];"
                            , "tmpx_"));
                        // TranID is copied only when the caller's CheckBankCardTran table has that
                        // column. Example: with TranID present the statement becomes INSERT INTO
                        // [CheckBankCardTran](CheckID,ID,Data , TranID) SELECT CheckID,ID,Data ,
                        // TranID …; without it, only the three base columns are copied.
                        if (dsCheck.Tables.Contains("CheckBankCardTran"))
                            sbCmd.AppendLine(string.Format(
                    @"INSERT INTO [CheckBankCardTran](CheckID,ID,Data {1}) SELECT CheckID,ID,Data {1} FROM [{0}CheckBankCardTran];"
                            , "tmpx_", dsCheck.Tables["CheckBankCardTran"].Columns.Contains("TranID") ? ", TranID" : ""));
                        comm.CommandText = sbCmd.ToString();

                        // Runs the whole batch as one ExecuteNonQuery; a failing statement raises
                        // before Commit, so none of the copied rows stay.
                        comm.ExecuteNonQuery();
                        #endregion

                        #region 更新到 LocalCheckID
                        // 先删除当前的 LocalCheckID
                        string Customer_ID = dsCheck.Tables["LocalCheck"].Rows[0]["Customer_ID"].ToString().Trim().ToUpper();
                        // MachineID may be DBNull or missing in value; it then counts as an empty
                        // string, so the LocalCheckID key is the customer ID alone.
                        object objMachineId = dsCheck.Tables["LocalCheck"].Rows[0]["MachineID"];
                        string MachineID = "";
                        if (objMachineId != DBNull.Value && objMachineId != null)
                            MachineID = objMachineId.ToString().Trim();
                        string sDateTime = dsCheck.Tables["LocalCheck"].Rows[0]["CheckDate"].ToString();
                        // Normalises the header's CheckDate to yyyy-MM-dd, the text form
                        // GetMaxCheckId and GetMaxCheckId2 look up in LocalCheckID.Date. The parse
                        // goes through the DateTime's string form, so CheckDate must hold a value
                        // DateTime.Parse accepts.
                        sDateTime = DateTime.Parse(sDateTime).ToString("yyyy-MM-dd");
                        // Clearing the builder reuses it for the LocalCheckID statements; the
                        // command's parameter list is untouched and still empty.
                        sbCmd.Length = 0;
                        sbCmd.AppendLine(string.Format(@"DELETE FROM [LocalCheckID] WHERE RTRIM(Customer_ID)=? AND strftime('%Y-%m-%d',Date)='{0}';",
                            sDateTime));
                        // The first '?' belongs to the DELETE. Key = trimmed upper-case customer
                        // ID + trimmed machine ID; "S01" and "2" give "S012". The DELETE removes
                        // that key's row for the check's day, matched through strftime on the
                        // stored Date.
                        AddParameter(comm, Customer_ID + MachineID);
                        // 获取当前最大ID
                        string pre_key = Customer_ID + MachineID + DateTime.Parse(sDateTime).ToString("yyMMdd");
                        // currentID stays 0 when the four characters can't be parsed, and TryParse
                        // never throws, so a malformed number writes 0 as the new counter.
                        int currentID = 0;
                        string c_id = dsCheck.Tables["LocalCheck"].Rows[0]["CheckID"].ToString().Trim();
                        // The sequence sits after the prefix key + yyMMdd. Example: key "S012"
                        // plus six date digits gives a 10-character prefix; "S012"+date+"AB0007"
                        // is 16 long, 6 more, so the two random characters are skipped and
                        // Substring(12,4) = "0007" gives 7. Without the random pair the ID is 14
                        // long and Substring(10,4) is read.
                        if (c_id.Length - pre_key.Length == 6)
                        {
                            int.TryParse(dsCheck.Tables["LocalCheck"].Rows[0]["CheckID"].ToString().Substring(pre_key.Length + 2, 4), out currentID);
                        }
                        else
                        {
                            int.TryParse(dsCheck.Tables["LocalCheck"].Rows[0]["CheckID"].ToString().Substring(pre_key.Length, 4), out currentID);
                        }
                        // Inserts key, yyyy-MM-dd date and the parsed number by position into
                        // LocalCheckID. Because the day's row was deleted first, the stored
                        // counter becomes exactly this check's number even if a higher one was
                        // stored before; WriteCheckID, by contrast, keeps the larger value.
                        sbCmd.AppendLine(string.Format("INSERT INTO [LocalCheckID] " +
                            "VALUES(?,'{0}','{1}');"
                            , sDateTime, currentID));
                        // The second positional parameter binds the INSERT's '?'; the two values
                        // are added in the same order as the placeholders appear in the batch.
                        AddParameter(comm, Customer_ID + MachineID);
                        comm.CommandText = sbCmd.ToString();
                        comm.ExecuteNonQuery();
                        #endregion


                    }
                    #endregion

                    #region CheckAlipay
                    // Only the first CheckAlipay row is written. Named parameters are used here
                    // instead of positional ones, and the command is attached to tran explicitly.
                    // Every listed column, IsManual included, must exist in the caller's row, or
                    // the indexer throws and the whole write rolls back.
                    if (dsCheck.Tables.Contains("CheckAlipay"))
                    {
                        DataTable dtAlipay = dsCheck.Tables["CheckAlipay"];
                        if (dtAlipay.Rows.Count >= 1)
                        {
                            DataRow drAlipay = dtAlipay.Rows[0];
                            using (DbCommand comm = conn.CreateCommand())
                            {
                                string sql = @"INSERT INTO CheckAlipay(CheckID,TradeDate,Customer_ID,Amount,Quantity,SellerID,BuyerID,TradeNo,OutTradeNo,IsManual) 
                                       VALUES (@CheckID,@TradeDate,@Customer_ID,@Amount,@Quantity,@SellerID,@BuyerID,@TradeNo,@OutTradeNo,@IsManual)";
                                comm.CommandText = sql;
                                comm.CommandType = CommandType.Text;
                                comm.Transaction = tran;
                                comm.Parameters.Add(new SQLiteParameter("@CheckID", drAlipay["CheckID"]));
                                comm.Parameters.Add(new SQLiteParameter("@TradeDate", drAlipay["TradeDate"]));
                                comm.Parameters.Add(new SQLiteParameter("@Customer_ID", drAlipay["Customer_ID"]));
                                comm.Parameters.Add(new SQLiteParameter("@Amount", drAlipay["Amount"]));
                                comm.Parameters.Add(new SQLiteParameter("@Quantity", drAlipay["Quantity"]));
                                comm.Parameters.Add(new SQLiteParameter("@SellerID", drAlipay["SellerID"]));
                                comm.Parameters.Add(new SQLiteParameter("@BuyerID", drAlipay["BuyerID"]));
                                comm.Parameters.Add(new SQLiteParameter("@TradeNo", drAlipay["TradeNo"]));
                                comm.Parameters.Add(new SQLiteParameter("@OutTradeNo", drAlipay["OutTradeNo"]));
                                comm.Parameters.Add(new SQLiteParameter("@IsManual", drAlipay["IsManual"]));
                                comm.ExecuteNonQuery();
                            }
                        }
                    }
                    #endregion

                    #region CheckWeiXinPay
                    // Same pattern for CheckWeiXinPay: only row 0 is inserted, inside the same
                    // transaction, with the row's IsManual value; the database column IsManual is
                    // added by UpdateTable.
                    if (dsCheck.Tables.Contains("CheckWeiXinPay"))
                    {
                        DataTable dtWeiXinPay = dsCheck.Tables["CheckWeiXinPay"];
                        if (dtWeiXinPay.Rows.Count >= 1)
                        {
                            DataRow drWeiXinPay = dtWeiXinPay.Rows[0];
                            using (DbCommand comm = conn.CreateCommand())
                            {
                                string sql = @"INSERT INTO CheckWeiXinPay(CheckID,TradeNo,OutTradeNo,TradeDate,Customer_ID,Amount,MchID,OutRefundNo,Openid,IsManual) 
                                       VALUES (@CheckID,@TradeNo,@OutTradeNo,@TradeDate,@Customer_ID,@Amount,@MchID,@OutRefundNo,@Openid,@IsManual)";
                                comm.CommandText = sql;
                                comm.CommandType = CommandType.Text;
                                comm.Transaction = tran;
                                comm.Parameters.Add(new SQLiteParameter("@CheckID", drWeiXinPay["CheckID"]));
                                comm.Parameters.Add(new SQLiteParameter("@TradeNo", drWeiXinPay["TradeNo"]));
                                comm.Parameters.Add(new SQLiteParameter("@OutTradeNo", drWeiXinPay["OutTradeNo"]));
                                comm.Parameters.Add(new SQLiteParameter("@TradeDate", drWeiXinPay["TradeDate"]));
                                comm.Parameters.Add(new SQLiteParameter("@TradeDate", drWeiXinPay["TradeDate"]));
                                comm.Parameters.Add(new SQLiteParameter("@TradeDate", drWeiXinPay["TradeDate"]));
                                comm.Parameters.Add(new SQLiteParameter("@Customer_ID", drWeiXinPay["Customer_ID"]));
                                comm.Parameters.Add(new SQLiteParameter("@Amount", drWeiXinPay["Amount"]));
                                comm.Parameters.Add(new SQLiteParameter("@MchID", drWeiXinPay["MchID"]));
                                comm.Parameters.Add(new SQLiteParameter("@OutRefundNo", drWeiXinPay["OutRefundNo"]));
                                comm.Parameters.Add(new SQLiteParameter("@Openid", drWeiXinPay["Openid"]));
                                comm.Parameters.Add(new SQLiteParameter("@IsManual", drWeiXinPay["IsManual"]));
                                comm.ExecuteNonQuery();
                            }
                        }
                    }
                    #endregion
                    // Commit makes the real-table rows, the LocalCheckID reset and the payment
                    // rows visible together; the TEMP staging tables vanish when the connection
                    // closes at the end of the using block.
                    tran.Commit();
                }
            }
            #endregion
        }

        /// <summary>
        /// 处理单据
        /// </summary>
        /// <param name="checkId"></param>
        public void DealCheck(string checkId)
        {
            // Sets Dealed=1 on every LocalCheck row whose trimmed, upper-cased CheckID equals the
            // trimmed, upper-cased argument; several rows can match. The open-check queries below
            // then leave those checks out, and DeleteDealedCheck may later purge them.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sbCmd = new StringBuilder();

                        sbCmd.AppendLine("UPDATE [LocalCheck] SET [Dealed]=1");
                        sbCmd.AppendLine("WHERE UPPER(RTRIM(CheckID))=UPPER(?);");

                        // checkId must not be null, since Trim runs on it. The SQL applies UPPER
                        // to both sides and RTRIM to the column, so trailing blanks in storage and
                        // case differences don't stop a match.
                        AddParameter(comm, checkId.Trim());
                        comm.CommandText = sbCmd.ToString();
                        comm.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 取得当前待处理单据列表
        /// </summary>
        /// <returns>待处理单据列表</returns>
        public DataTable GetToDealCheckList()
        {
            // Returns every column of every check not yet dealt with (Dealed NULL or any value
            // other than 1), regardless of Posted and customer. The DataTable is detached from its
            // DataSet only in the sense that the DataSet goes out of scope; the connection is
            // closed on return.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "SELECT * FROM [LocalCheck] WHERE Dealed IS NULL OR Dealed <> 1";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得当前待处理单据列表
        /// </summary>
        ///<param name="customerId">门店</param>
        /// <returns>待处理单据列表</returns>
        public DataTable GetToDealCheckList(string customerId)
        {
            // Same filter narrowed to one customer. The argument is compared as passed, without
            // trimming or upper-casing, against the right-trimmed stored Customer_ID.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {

                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId;
                    comm.Parameters.Add(dp_customerId);

                    comm.CommandText = "SELECT * FROM [LocalCheck] WHERE (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得当前待处理单据列表
        /// </summary>
        ///<param name="customerId">门店</param>
        ///<param name="machineId">机号</param>
        /// <returns>待处理单据列表</returns>
        public DataTable GetToDealCheckList(string customerId, string machineId)
        {
            // Adds the machine filter; parameters are added customer first, machine second,
            // matching the order of the two '?' placeholders.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {

                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId;
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_machineID = dpf.CreateParameter();
                    dp_machineID.Value = machineId;
                    comm.Parameters.Add(dp_machineID);

                    comm.CommandText = "SELECT * FROM [LocalCheck] WHERE (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=? AND RTRIM(MachineID)=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得当前待处理单据列表的数量
        /// </summary>
        /// <returns>待处理单据列表的数量</returns>
        public int GetToDealCheckListCount()
        {
            // Unlike the list overloads, the count also requires Posted = 1. COUNT(*) always
            // returns exactly one value, 0 when nothing matches, so obj is never null here.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "SELECT COUNT(*) FROM [LocalCheck] WHERE Posted = 1 AND (Dealed IS NULL OR Dealed <> 1)";

                    int count = 0;
                    object obj = comm.ExecuteScalar();

                    int.TryParse(obj.ToString(), out count);
                    return count;
                }
            }
        }
        /// <summary>
        /// 取得当前待处理单据列表的数量
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <returns>待处理单据列表的数量</returns>
        public int GetToDealCheckListCount(string customerId)
        {
            // Here the customer ID is trimmed and upper-cased before binding, while the stored
            // value is only right-trimmed, so a match needs the stored ID in the same upper-case
            // form.
            customerId = customerId.Trim().ToUpper();

            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId;
                    comm.Parameters.Add(dp_customerId);

                    comm.CommandText = "SELECT COUNT(*) FROM [LocalCheck] WHERE Posted = 1 AND (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=?";

                    int count = 0;
                    object obj = comm.ExecuteScalar();

                    int.TryParse(obj.ToString(), out count);
                    return count;
                }
            }
        }
        /// <summary>
        /// 取得当前待处理单据列表的数量
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="machineId">机号</param>
        /// <returns>待处理单据列表的数量</returns>
        public int GetToDealCheckListCount(string customerId, string machineId)
        {
            // Only customerId is normalised; machineId is bound as passed and compared with the
            // right-trimmed MachineID, so its case and surrounding blanks must already match.
            customerId = customerId.Trim().ToUpper();

            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId;
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_machineID = dpf.CreateParameter();
                    dp_machineID.Value = machineId;
                    comm.Parameters.Add(dp_machineID);

                    comm.CommandText = "SELECT COUNT(*) FROM [LocalCheck] WHERE Posted = 1 AND (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=? AND RTRIM(MachineID)=?";

                    int count = 0;
                    object obj = comm.ExecuteScalar();

                    int.TryParse(obj.ToString(), out count);
                    return count;
                }
            }
        }



        /// <summary>
        /// 取得单据数据
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>单据数据</returns>
        public DataTable GetCheck(string checkId)
        {
            // Returns all LocalCheck columns for one check. The argument is trimmed and
            // upper-cased and the column is right-trimmed and upper-cased, so " ab1 " finds a
            // stored "AB1  ". No match yields an empty table, not null.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT * FROM [LocalCheck] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得付款方式
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>付款方式</returns>
        public DataTable GetPayment(string checkId)
        {
            // Payment lines of one check, matched with the same trim-and-upper rule on CheckID; an
            // empty table when the check has none.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT * FROM [LocalPayment] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得业绩分配数据
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>业绩分配数据</returns>
        public DataTable GetCheckScale(string checkId)
        {
            // Performance-split rows (CheckScale) of one check, one row per employee share,
            // matched on the normalised CheckID.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT * FROM [CheckScale] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得业绩分配数据
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>业绩分配数据</returns>
        public DataTable GetCheckScaleAndLScale(string checkId)
        {
            // Folds a check's CheckScale rows into one row, joining values with '/'. Example:
            // employee E1 at 0.6 and E2 at 0.4 give BuisnessManID "E1/E2" and Scale "0.6/0.4". The
            // inner join drops shares whose Employee has no BuisnessMan row, and a check with no
            // matching shares yields zero rows.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    StringBuilder sbSQL = new StringBuilder();

                    string checkid = checkId.Trim().ToUpper();

                    sbSQL.AppendLine("SELECT group_concat(a.CheckID,'/') CheckID , group_concat(bm.BuisnessManID,'/') BuisnessManID,group_concat(bm.Name,'/') Name,group_concat(a.Scale,'/') Scale");
                    sbSQL.AppendLine(" FROM CheckScale A INNER JOIN BuisnessMan BM ON A.Employee=BM.BuisnessManID");
                    sbSQL.AppendLine(" WHERE UPPER(RTRIM(a.CheckID))=?");
                    sbSQL.AppendLine(" Group by a.CheckID");
                    // One positional parameter, bound before the CommandText is set; only its
                    // position relative to the single '?' matters.
                    AddParameter(comm, checkid);

                    comm.CommandText = sbSQL.ToString();
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得单据明细数据
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>单据明细数据</returns>
        public DataTable GetCheckDetail(string checkId)
        {
            // Detail lines of one check, all columns, normalised CheckID match; empty table when
            // the check has no lines.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT * FROM [LocalCheckDetail] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得单据吊牌信息
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>吊牌信息</returns>
        public DataTable GetGoodsLabelBill(string checkId)
        {
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                // check GoodsLabelBill
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        // Creates GoodsLabelBill first when missing, so the SELECT below returns
                        // an empty table instead of failing on a database without it. Errors from
                        // the CREATE are ignored.
                        comm.CommandText = @"CREATE TABLE IF NOT EXISTS 'GoodsLabelBill' ('LabelNo' VARCHAR,'AccBillType' VARCHAR,'AccBillNo' VARCHAR,'CartonMark' VARCHAR);";
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                {

                }
                finally
                { }

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    // Returns label rows whose AccBillType equals the fixed literal used for check
                    // labels and whose AccBillNo matches the normalised check ID;
                    // DeleteDealedCheck removes rows with this same literal once their check is
                    // gone.
                    comm.CommandText = "SELECT * FROM [GoodsLabelBill] WHERE AccBillType='核销单' AND UPPER(RTRIM(AccBillNo))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得代金券明细数据
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>代金券明细</returns>
        public DataTable GetCheckTokenCoil(string checkId)
        {
            // Voucher rows (CheckTokenCoil) of one check, all columns, normalised CheckID match.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT * FROM [CheckTokenCoil] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得单据积分扣减数据
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>积分扣减数据</returns>
        public DataTable GetCheckVipAmount(string checkId)
        {
            // Returns only CheckID, Vip, Amount and PayAmount for the check; the staging table in
            // WriteCheck declares Amount and PayAmount as VARCHAR, so callers may receive them as
            // text.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT CheckID,Vip,Amount,PayAmount FROM [CheckVipAmount] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得当前最大单据编号
        /// </summary>
        /// <param name="customerId">门店编码</param>
        /// <param name="machineId">机号</param>
        /// <param name="date">Date</param>
        /// <returns>单据编号</returns>
        public string GetMaxCheckId2(string customerId, string machineId, DateTime date)
        {
            // 如果存在WinPos,则去用WinPos中的方式生成新的单号
            string path = Path.GetDirectoryName(Application.ExecutablePath) + "\\XQ5540.DLL";
            // When XQ5540.DLL sits in the executable's folder, the number comes from that
            // assembly: it is loaded, XQ5540.CheckIDBusiness is instantiated and its
            // GetMaxCheckId2 is invoked by reflection with the same three arguments, and the local
            // LocalCheckID lookup is skipped. The file is probed on every call.
            if (File.Exists(path))
            {
                System.Reflection.Assembly ass = System.Reflection.Assembly.LoadFile(path);
                object objSale = ass.CreateInstance("XQ5540.CheckIDBusiness");
                Type ty = ass.GetType("XQ5540.CheckIDBusiness");
                System.Reflection.MethodInfo mi = ty.GetMethod("GetMaxCheckId2");
                return (string)mi.Invoke(objSale, new object[] { customerId, machineId, date });
            }
            customerId = customerId.Trim().ToUpper();
            machineId = machineId.Trim().ToUpper();

            // Prefix = customer + machine + yyMMdd, e.g. "S01" + "2" + six date digits. Unlike
            // GetMaxCheckId, no random characters are inserted.
            string id = customerId + machineId + date.ToString("yyMMdd");


            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    // Looks up the stored counter for key customer+machine whose Date text equals
                    // yyyy-MM-dd exactly, the form WriteCheck and WriteCheckID write.
                    comm.CommandText = String.Format("SELECT MAX(id) FROM [LocalCheckID] WHERE UPPER(RTRIM(Customer_ID))=? AND [Date]='{0}';"
                        , date.ToString("yyyy-MM-dd"));
                    AddParameter(comm, customerId + machineId);

                    int maxID = 0;
                    object obj = comm.ExecuteScalar();
                    // MAX over no rows returns NULL, which arrives as DBNull; maxID then stays 0.
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out maxID);
                    }

                    // Returns the current number, not the next one. Example: stored 41 gives
                    // prefix + "0041"; no row gives prefix + "0000". WriteCheckID reads this value
                    // to learn the counter already stored.
                    return id + maxID.ToString().PadLeft(4, '0');
                }
            }
        }
        /// <summary>
        /// 取得当前最大单据编号
        /// </summary>
        /// <param name="customerId">门店编码</param>
        /// <param name="machineId">机号</param>
        /// <param name="date">Date</param>
        /// <returns>单据编号</returns>
        public string GetMaxCheckId(string customerId, string machineId, DateTime date)
        {
            string randomStr = string.Empty;
            // 如果存在WinPos,则去用WinPos中的方式生成新的单号
            string path = Path.GetDirectoryName(Application.ExecutablePath) + "\\XQ5540.DLL";
            // Same external-assembly hand-off as GetMaxCheckId2, invoking GetMaxCheckId instead;
            // the assembly's result is returned unchanged.
            if (File.Exists(path))
            {
                System.Reflection.Assembly ass = System.Reflection.Assembly.LoadFile(path);
                object objSale = ass.CreateInstance("XQ5540.CheckIDBusiness");
                Type ty = ass.GetType("XQ5540.CheckIDBusiness");
                System.Reflection.MethodInfo mi = ty.GetMethod("GetMaxCheckId");
                return (string)mi.Invoke(objSale, new object[] { customerId, machineId, date });
            }
            else
            {
                // Two random characters go between date and sequence. Both 'O' and '0' become 'X',
                // so "O7" turns into "X7" and "0B" into "XB"; the pair never contains either
                // character.
                randomStr = GenerateRandom(2);
                randomStr = randomStr.Replace("O", "X");
                randomStr = randomStr.Replace("0", "X");
                customerId = customerId.Trim().ToUpper();
                machineId = machineId.Trim().ToUpper();

                DbProviderFactory dpf = Common.NewDbProviderFactory();
                using (DbConnection conn = dpf.CreateConnection())
                {
                    conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    conn.Open();

                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = String.Format("SELECT MAX(id) FROM [LocalCheckID] WHERE UPPER(RTRIM(Customer_ID))=? AND [Date]='{0}'"
                            , date.ToString("yyyy-MM-dd"));
                        AddParameter(comm, customerId + machineId);

                        int maxID = 0;
                        object obj = comm.ExecuteScalar();
                        if (obj != DBNull.Value && obj != null)
                        {
                            // An unparsable MAX leaves maxID at 0, so the next number is 1.
                            int.TryParse(obj.ToString(), out maxID);
                        }

                        // Unlike GetMaxCheckId2, this returns the next number: a stored 41 yields
                        // sequence 0042.
                        maxID++;
                        // Example: "S01" + "2" + six date digits + "X7" + "0042" gives a
                        // 16-character ID, 6 longer than the prefix, which is the length
                        // WriteCheck and WriteCheckID recognise as carrying the two random
                        // characters.
                        string newCheckId = customerId + machineId + date.ToString("yyMMdd") + randomStr + maxID.ToString().PadLeft(4, '0');
                        // Replaces every 'O' in the whole ID, including those inside the customer
                        // or machine ID: "SO1" becomes "SA1". Lengths don't change, so the
                        // length-based parsing in WriteCheck still finds the sequence.
                        newCheckId = newCheckId.Replace('O', 'A');
                        return newCheckId;
                    }
                }
            }
        }

        /// <summary>
        /// 取得当前用户制定时间的单据明细数据
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="date">日期</param>
        /// <param name="UserShift">收银机交班号</param>
        /// <returns>单据明细数据</returns>
        public DataTable GetLocalCheckData(string customerId, DateTime date, string UserShift)
        {
            // Returns per-check, per-salesman, per-goods/colour lines for one customer and day,
            // only for posted (Posted treated as 0 when NULL) and not-dealt checks, newest first.
            // Parameters are added customer, date, shift, in the order their '?' placeholders
            // appear.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId.Trim().ToUpper();
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_date = dpf.CreateParameter();
                    dp_date.Value = date.ToString("yyyy-MM-dd");
                    comm.Parameters.Add(dp_date);

                    DbParameter dp_UserShift = dpf.CreateParameter();
                    dp_UserShift.Value = UserShift.Trim().ToUpper();
                    // UserShift must be non-null, as it is trimmed before the test. An empty shift
                    // neither binds the parameter nor adds the ClassName condition, so parameter
                    // and placeholder counts stay equal.
                    if (!string.IsNullOrEmpty(UserShift)) comm.Parameters.Add(dp_UserShift);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(@"SELECT a.CheckID CheckID,a.Manual_ID,b.BuisnessMan SalesManId,s.Name SalesManName");
                    sb.Append(",a.ClassName ClassName,b.GoodsID GoodsID");
                    sb.Append(",g.Goods_Name GoodsName,b.ColorID ColorID,clr.Color ColorName");
                    sb.Append(",SUM(b.Quantity) Quantity,SUM(b.Amount) Amount");
                    sb.AppendLine(",b.lSale Status,date(a.CheckTime) CheckDate,time(a.CheckTime) CheckTime");
                    sb.AppendLine(",a.vip_card,vip.name vipName, vip.MobileTel vipMobileTel");
                    sb.AppendLine(",g.Brand,g.Category");
                    sb.AppendLine("FROM localcheck a");
                    sb.AppendLine("inner join localcheckdetail b on a.checkid=b.checkid");
                    // The lookup joins are LEFT joins matched with UPPER(RTRIM()) on both sides,
                    // so a detail line whose salesman, goods or colour is unknown still appears,
                    // with those name columns null.
                    sb.AppendLine("left join  buisnessman s on UPPER(RTRIM(b.BuisnessMan))=UPPER(RTRIM(s.BuisnessManID))");
                    sb.AppendLine("left join Goods g on UPPER(RTRIM(b.GoodsID))=UPPER(RTRIM(g.Goods_No))");
                    sb.AppendLine("left join dictcolor clr on UPPER(RTRIM(b.Colorid))=UPPER(RTRIM(clr.ColorId))");
                    sb.AppendLine("left join CustomerVip vip on a.vip_card = vip.Vip");
                    sb.AppendLine("where UPPER(RTRIM(a.Customer_ID))=?");
                    sb.AppendLine("AND ifnull(a.Posted,0) = 1 ");
                    sb.AppendLine("AND strftime('%Y-%m-%d',CheckDate)=?");
                    if (!string.IsNullOrEmpty(UserShift)) sb.AppendLine("and UPPER(RTRIM(a.ClassName))=?");
                    sb.AppendLine("AND (a.dealed is null or a.dealed=0)");
                    sb.AppendLine("group by a.CheckID,a.Manual_ID,b.BuisnessMan,s.Name,b.GoodsID");
                    sb.AppendLine(",g.Goods_Name,b.ColorID ,clr.Color,b.lSale,a.CheckTime");
                    sb.AppendLine(",g.Brand,g.Category");
                    sb.AppendLine(",a.vip_card,vip.name,vip.mobiletel");
                    sb.AppendLine("Order BY A.CheckTime DESC");
                    comm.CommandText = sb.ToString();

                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // Split(':')[1] keeps only the text between the first and second colon:
                        // "E01:A:B" gives "A".
                        if (dr["SalesManId"].ToString().Contains(":"))
                        {
                            // A BuisnessMan value of the form "id:name": the part after the first
                            // ':' replaces the joined name. A bare id keeps the joined name.
                            dr["SalesManName"] = dr["SalesManId"].ToString().Split(':')[1].ToString();
                        }
                    }

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得当前用户制定时间的单据明细数据
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="beginDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <param name="UserShift">收银机交班号</param>
        /// <param name="hasDealed">是否包含已处理单据</param>
        /// <returns>单据明细数据</returns>
        public DataTable GetLocalCheckData(string customerId, DateTime beginDate, DateTime endDate, string UserShift, bool hasDealed)
        {
            // Range variant. Dates are compared as yyyy-MM-dd text, whose order equals date order,
            // so both ends are inclusive. There is no Posted filter here, and hasDealed = true
            // drops the Dealed condition entirely. Parameters go customer, begin, end, shift,
            // matching the placeholders.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId.Trim().ToUpper();
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_beginDate = dpf.CreateParameter();
                    dp_beginDate.Value = beginDate.ToString("yyyy-MM-dd");
                    comm.Parameters.Add(dp_beginDate);

                    DbParameter dp_endDate = dpf.CreateParameter();
                    dp_endDate.Value = endDate.ToString("yyyy-MM-dd");
                    comm.Parameters.Add(dp_endDate);

                    DbParameter dp_UserShift = dpf.CreateParameter();
                    dp_UserShift.Value = UserShift.Trim().ToUpper();
                    if (!string.IsNullOrEmpty(UserShift)) comm.Parameters.Add(dp_UserShift);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(@"SELECT a.CheckID CheckID,a.Manual_ID,b.BuisnessMan SalesManId,s.Name SalesManName");
                    sb.Append(",a.ClassName ClassName,b.GoodsID GoodsID");
                    sb.Append(",g.Goods_Name GoodsName,b.ColorID ColorID,clr.Color ColorName,b.GoodsLong,b.GoodsSize");
                    sb.Append(",b.UnitPrice DpPrice,b.RetailPrice,b.RetailPriceUP DiscountPrice");
                    sb.Append(",SUM(b.Quantity) Quantity,SUM(b.Amount) Amount");
                    // DpAmount sums Quantity × UnitPrice and RetailAmount Quantity × RetailPrice
                    // per group; the unit prices are part of the grouping, so lines at different
                    // prices stay in separate rows.
                    sb.Append(",SUM(b.Quantity*b.UnitPrice) DpAmount,SUM(b.Quantity*b.RetailPrice) RetailAmount");
                    sb.AppendLine(",b.lSale Status,date(a.CheckTime) CheckDate,time(a.CheckTime) CheckTime");
                    sb.AppendLine(",a.vip_card,vip.name vipName, vip.MobileTel vipMobileTel");
                    sb.AppendLine(",g.Brand,g.Category");
                    sb.AppendLine(",a.Remark");
                    sb.AppendLine("FROM localcheck a");
                    sb.AppendLine("inner join localcheckdetail b on a.checkid=b.checkid");
                    sb.AppendLine("left join  buisnessman s on UPPER(RTRIM(b.BuisnessMan))=UPPER(RTRIM(s.BuisnessManID))");
                    sb.AppendLine("left join Goods g on UPPER(RTRIM(b.GoodsID))=UPPER(RTRIM(g.Goods_No))");
                    sb.AppendLine("left join dictcolor clr on UPPER(RTRIM(b.Colorid))=UPPER(RTRIM(clr.ColorId))");
                    sb.AppendLine("left join CustomerVip vip on a.vip_card = vip.Vip");
                    sb.AppendLine("where UPPER(RTRIM(a.Customer_ID))=?");
                    sb.AppendLine("AND strftime('%Y-%m-%d',CheckDate)>=?");
                    sb.AppendLine("AND strftime('%Y-%m-%d',CheckDate)<=?");
                    if (!string.IsNullOrEmpty(UserShift)) sb.AppendLine("and UPPER(RTRIM(a.ClassName))=?");
                    // Only when hasDealed is false are dealt checks excluded; this adds no
                    // parameter, so the positional binding is unaffected.
                    if (!hasDealed) sb.AppendLine("AND (a.dealed is null or a.dealed=0)");
                    sb.AppendLine("group by a.CheckID,a.Manual_ID,b.BuisnessMan,s.Name,b.GoodsID");
                    sb.AppendLine(",g.Goods_Name,b.ColorID ,clr.Color,b.GoodsLong,b.GoodsSize,b.lSale,a.CheckTime");
                    sb.Append(",b.UnitPrice,b.RetailPrice,b.RetailPriceUP");
                    sb.AppendLine(",a.vip_card,vip.name,vip.mobiletel");
                    sb.AppendLine(",g.Brand,g.Category");
                    sb.AppendLine(",a.Remark");
                    sb.AppendLine("Order BY A.CheckTime DESC");
                    comm.CommandText = sb.ToString();

                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得当前用户制定时间的单据明细数据
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="date">日期</param>
        /// <param name="UserShift">收银机交班号</param>
        /// <returns>单据明细数据</returns>
        public DataTable GetLocalCheckDetailData(string customerId, DateTime date, string UserShift, DataTable dtGoods)
        {
            // Runs the same kind of day query for one customer and shift, then keeps only lines
            // whose GoodsID appears in the first column of dtGoods. Parameters are customer, date,
            // then shift.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId.Trim().ToUpper();
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_date = dpf.CreateParameter();
                    dp_date.Value = date.ToString("yyyy-MM-dd");
                    comm.Parameters.Add(dp_date);

                    DbParameter dp_UserShift = dpf.CreateParameter();
                    dp_UserShift.Value = UserShift.Trim().ToUpper();
                    if (!string.IsNullOrEmpty(UserShift)) comm.Parameters.Add(dp_UserShift);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(@"SELECT a.CheckID CheckID,a.Manual_ID,b.BuisnessMan SalesManId,s.Name SalesManName");
                    sb.Append(",a.ClassName ClassName,b.GoodsID GoodsID");
                    sb.Append(",g.Goods_Name GoodsName,b.ColorID ColorID,clr.Color ColorName");
                    sb.Append(",b.GoodsLong,b.GoodsSize,a.Customer_ID CustomerID,ct.Abbrev CustomerAbbrev");
                    sb.Append(",SUM(b.Quantity) Quantity,SUM(b.Amount) Amount");
                    sb.AppendLine(",b.lSale Status,date(a.CheckTime) CheckDate,time(a.CheckTime) CheckTime");
                    sb.AppendLine("FROM localcheck a");
                    sb.AppendLine("inner join localcheckdetail b on a.checkid=b.checkid");
                    sb.AppendLine("left join  Customer ct on UPPER(RTRIM(a.Customer_ID))=UPPER(RTRIM(ct.Customer_ID))");
                    sb.AppendLine("left join  buisnessman s on UPPER(RTRIM(b.BuisnessMan))=UPPER(RTRIM(s.BuisnessManID))");
                    sb.AppendLine("left join Goods g on UPPER(RTRIM(b.GoodsID))=UPPER(RTRIM(g.Goods_No))");
                    sb.AppendLine("left join dictcolor clr on UPPER(RTRIM(b.Colorid))=UPPER(RTRIM(clr.ColorId))");
                    sb.AppendLine("where UPPER(RTRIM(a.Customer_ID))=?");
                    sb.AppendLine("AND strftime('%Y-%m-%d',CheckDate)=?");
                    sb.AppendLine("AND ifnull(a.Posted,0) = 1 ");
                    if (!string.IsNullOrEmpty(UserShift)) sb.AppendLine("and UPPER(RTRIM(a.ClassName))=?");
                    sb.AppendLine("AND (a.dealed is null or a.dealed=0)");
                    sb.AppendLine("group by a.CheckID,a.Manual_ID,b.BuisnessMan,s.Name,b.GoodsID");
                    sb.AppendLine(",g.Goods_Name,b.ColorID ,clr.Color,b.lSale,a.CheckTime");
                    sb.AppendLine(",b.GoodsLong,b.GoodsSize,a.Customer_ID,ct.Abbrev");
                    sb.AppendLine("Order BY A.CheckTime DESC");
                    comm.CommandText = sb.ToString();

                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    DataTable dt = ds.Tables[0];
                    // Clone copies the schema only, so dt1 starts empty and receives copies of the
                    // matching rows.
                    DataTable dt1 = dt.Clone();
                    foreach (DataRow dr in dtGoods.Rows)
                    {
                        // A null first cell in dtGoods is skipped rather than matched.
                        if (dr[0] == DBNull.Value || dr[0] == null)
                        { continue; }

                        // Select filters the fetched rows in memory. Example: dtGoods rows
                        // "G1","G2" copy all G1 lines, then all G2 lines, each group still newest
                        // first; a goods ID listed twice appears twice in the result.
                        DataRow[] drs = dt.Select(string.Format("GoodsID='{0}'", dr[0]));
                        foreach (DataRow r in drs)
                        {
                            dt1.Rows.Add(r.ItemArray);
                        }
                    }

                    return dt1;
                }
            }
        }

        /// <summary>
        /// 取得当前用户制定时间的单据明细数据
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="date">日期</param>
        /// <param name="UserShift">收银机交班号</param>
        /// <returns>单据明细数据</returns>
        public DataTable GetLocalCheckDetailData(string customerId, DateTime date, string UserShift, string barcode)
        {
            // Barcode variant: the inner join to barcode on goods, colour, long and size plus the
            // Barcode filter keeps only lines of that exact SKU. Parameters are bound customer,
            // date, barcode, shift, the same order as the placeholders; there is no Posted filter.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId.Trim().ToUpper();
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_date = dpf.CreateParameter();
                    dp_date.Value = date.ToString("yyyy-MM-dd");
                    comm.Parameters.Add(dp_date);

                    DbParameter dp_barcode = dpf.CreateParameter();
                    dp_barcode.Value = barcode.Trim().ToUpper();
                    comm.Parameters.Add(dp_barcode);

                    DbParameter dp_UserShift = dpf.CreateParameter();
                    dp_UserShift.Value = UserShift.Trim().ToUpper();
                    if (!string.IsNullOrEmpty(UserShift)) comm.Parameters.Add(dp_UserShift);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(@"SELECT a.CheckID CheckID,a.Manual_ID,b.BuisnessMan SalesManId,s.Name SalesManName");
                    sb.Append(",a.ClassName ClassName,b.GoodsID GoodsID");
                    sb.Append(",g.Goods_Name GoodsName,b.ColorID ColorID,clr.Color ColorName");
                    sb.Append(",b.GoodsLong,b.GoodsSize,a.Customer_ID CustomerID,ct.Abbrev CustomerAbbrev");
                    sb.Append(",SUM(b.Quantity) Quantity,SUM(b.Amount) Amount");
                    sb.AppendLine(",b.lSale Status,date(a.CheckTime) CheckDate,time(a.CheckTime) CheckTime");
                    sb.AppendLine("FROM localcheck a");
                    sb.AppendLine("inner join localcheckdetail b on a.checkid=b.checkid");
                    sb.AppendLine("inner join barcode bar on UPPER(RTRIM(b.GoodsID))=UPPER(RTRIM(bar.Goods_No)) AND UPPER(RTRIM(b.ColorID))=UPPER(RTRIM(bar.ColorID)) AND UPPER(RTRIM(b.GoodsLong))=UPPER(RTRIM(bar.Long)) AND UPPER(RTRIM(b.GoodsSize))=UPPER(RTRIM(bar.Size))");
                    sb.AppendLine("left join  Customer ct on UPPER(RTRIM(a.Customer_ID))=UPPER(RTRIM(ct.Customer_ID))");
                    sb.AppendLine("left join  buisnessman s on UPPER(RTRIM(b.BuisnessMan))=UPPER(RTRIM(s.BuisnessManID))");
                    sb.AppendLine("left join Goods g on UPPER(RTRIM(b.GoodsID))=UPPER(RTRIM(g.Goods_No))");
                    sb.AppendLine("left join dictcolor clr on UPPER(RTRIM(b.Colorid))=UPPER(RTRIM(clr.ColorId))");
                    sb.AppendLine("where UPPER(RTRIM(a.Customer_ID))=?");
                    sb.AppendLine("AND strftime('%Y-%m-%d',CheckDate)=?");
                    sb.AppendLine("AND UPPER(RTRIM(bar.Barcode))=?");
                    if (!string.IsNullOrEmpty(UserShift)) sb.AppendLine("and UPPER(RTRIM(a.ClassName))=?");
                    sb.AppendLine("AND (a.dealed is null or a.dealed=0)");
                    sb.AppendLine("group by a.CheckID,a.Manual_ID,b.BuisnessMan,s.Name,b.GoodsID");
                    sb.AppendLine(",g.Goods_Name,b.ColorID ,clr.Color,b.lSale,a.CheckTime");
                    sb.AppendLine(",b.GoodsLong,b.GoodsSize,a.Customer_ID,ct.Abbrev");
                    sb.AppendLine("Order BY A.CheckTime DESC");
                    comm.CommandText = sb.ToString();

                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    DataTable dt = ds.Tables[0];

                    return dt;
                }
            }
        }

        /// <summary>
        /// 取得退货量
        /// </summary>
        /// <param name="customerId">门店</param>
        /// <param name="goodsId">货号</param>
        /// <param name="colorId">颜色</param>
        /// <param name="glong">长度</param>
        /// <param name="size">尺码</param>
        /// <returns>退货量</returns>
        public int GetLocalCheckQuantity(string customerId, string goodsId, string colorId, string glong, string size)
        {
            // Integer form of GetLocalCheckQuantityByDecimal; the decimal sum is converted by
            // ConvertService.ConvertToInt.
            return Torvoza.Core.ConvertService.ConvertToInt(GetLocalCheckQuantityByDecimal(customerId, goodsId, colorId, glong, size));
        }
        /// <summary>
        /// 取得退货量
        /// </summary>
        /// <param name="customerId">门店</param>
        /// <param name="goodsId">货号</param>
        /// <param name="colorId">颜色</param>
        /// <param name="glong">长度</param>
        /// <param name="size">尺码</param>
        /// <returns>退货量</returns>
        public decimal GetLocalCheckQuantityByDecimal(string customerId, string goodsId, string colorId, string glong, string size)
        {
            // Adds up detail quantities over not-dealt checks of one customer for one goods,
            // colour and long, normalised on both sides, while size is compared exactly against
            // the stored goodssize. No Posted filter is applied. SUM returns NULL when nothing
            // matches, and that value goes straight to ConvertService.ConvertToDecimal.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId.Trim().ToUpper();
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_goodsId = dpf.CreateParameter();
                    dp_goodsId.Value = goodsId.Trim().ToUpper();
                    comm.Parameters.Add(dp_goodsId);

                    DbParameter dp_colorId = dpf.CreateParameter();
                    dp_colorId.Value = colorId.Trim().ToUpper();
                    comm.Parameters.Add(dp_colorId);

                    DbParameter dp_long = dpf.CreateParameter();
                    dp_long.Value = glong.Trim().ToUpper();
                    comm.Parameters.Add(dp_long);

                    DbParameter dp_size = dpf.CreateParameter();
                    dp_size.Value = size.Trim().ToUpper();
                    comm.Parameters.Add(dp_size);

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("SELECT sum(b.quantity) FROM localcheck a");
                    sb.AppendLine("inner join localcheckdetail b on a.checkid=b.checkid");
                    sb.AppendLine("where (a.dealed is null or a.dealed=0)");
                    sb.AppendLine("and UPPER(RTRIM(a.customer_id))=? and UPPER(RTRIM(b.goodsId))=?");
                    sb.AppendLine("and UPPER(RTRIM(b.colorid))=? and UPPER(RTRIM(b.goodslong))=?");
                    sb.AppendLine("and b.goodssize=?");
                    comm.CommandText = sb.ToString();
                    object obj = comm.ExecuteScalar();

                    return Torvoza.Core.ConvertService.ConvertToDecimal(obj);
                }
            }
        }

        /// <summary>
        /// 写入当前号码
        /// </summary>
        /// <param name="customerID">门店ID</param>
        /// <param name="machineId">机号</param>
        /// <param name="date">日期</param>
        /// <param name="checkId">单据编号</param>
        public void WriteCheckID(string customerID, string machineId, DateTime date, string checkId)
        {
            // 如果存在WinPos,则去用WinPos中的方式生成新的单号
            string path = Path.GetDirectoryName(Application.ExecutablePath) + "\\CheckIDBusiness.DLL";
            // Probes CheckIDBusiness.DLL beside the executable, unlike the XQ5540.DLL the two
            // GetMaxCheckId methods probe, but creates the same XQ5540.CheckIDBusiness type and
            // invokes its WriteCheckID.
            if (File.Exists(path))
            {
                System.Reflection.Assembly ass = System.Reflection.Assembly.LoadFile(path);
                object objSale = ass.CreateInstance("XQ5540.CheckIDBusiness");
                Type ty = ass.GetType("XQ5540.CheckIDBusiness");
                System.Reflection.MethodInfo mi = ty.GetMethod("WriteCheckID");
                mi.Invoke(objSale, new object[] { customerID, machineId, date, checkId });
            }
            else
            {
                customerID = customerID.Trim().ToUpper();
                machineId = machineId.Trim().ToUpper();

                // Only the length of id is used: date + customer + machine is as long as the
                // customer + machine + yyMMdd prefix GetMaxCheckId2 returns, so Substring at
                // id.Length lands on the 4-digit sequence, e.g. "0041" gives currentID 41.
                string id = date.ToString("yyMMdd") + customerID + machineId;

                // GetMaxCheckId2 returns the current number, prefix plus the 4-digit sequence.
                // The digits after the prefix are parsed into currentID, and if that fails
                // currentID stays 0.
                string maxId = GetMaxCheckId2(customerID, machineId, date);

                int currentID = 0;
                int.TryParse(maxId.Substring(id.Length, maxId.Length - id.Length), out currentID);

                DbProviderFactory dpf = Common.NewDbProviderFactory();
                using (DbConnection conn = dpf.CreateConnection())
                {
                    conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    conn.Open();

                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        // Deletes the key's row for the day by exact Date text; the first
                        // positional parameter below binds this DELETE.
                        sb.AppendFormat("DELETE FROM [LocalCheckID] WHERE (RTRIM(Customer_ID))=? AND [Date]='{0}';",
                            date.ToString("yyyy-MM-dd"));
                        AddParameter(comm, customerID + machineId);
                        int ID = 0;
                        // A 4-character tail is the plain sequence. Otherwise the first 2
                        // (random) characters are skipped before parsing.
                        if (checkId.Length - id.Length == 4)
                        {
                            // Example: prefix 10 characters and checkId "…0042" of length 14 parse
                            // "0042" as 42.
                            int.TryParse(checkId.Substring(id.Length, checkId.Length - id.Length), out ID);
                        }
                        else
                        {
                            // Example: checkId "…X70042" of length 16 skips "X7" and parses
                            // "0042". Any other length also takes this branch and reads from the
                            // third character after the prefix.
                            int.TryParse(checkId.Substring(id.Length + 2, checkId.Length - id.Length - 2), out ID);
                        }
                        // Stores the larger of the counter already stored and the check's own
                        // number, so the counter never goes down: stored 41 and check 40 keep 41;
                        // check 45 raises it to 45.
                        sb.AppendFormat("INSERT INTO [LocalCheckID] " +
                            "VALUES(?,'{0}','{1}');"
                            , date.ToString("yyyy-MM-dd"), currentID >= ID ? currentID : ID);
                        // Binds the INSERT's '?', after the DELETE's, so both statements get the
                        // same customer+machine key in placeholder order.
                        AddParameter(comm, customerID + machineId);
                        comm.CommandText = sb.ToString();

                        comm.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// 删除指定时间之前的已经处理过的单据
        /// </summary>
        /// <param name="date">指定时间</param>
        public void DeleteDealedCheck(DateTime date)
        {
            // Deletes dealt checks whose CheckDate day falls strictly before date, then removes
            // label and bank-card rows left without a check, all in one transaction committed at
            // the end.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("DELETE FROM [LocalCheck]");
                        // yyyy-MM-dd text compares in date order, so checks on the given day
                        // itself are kept.
                        sb.AppendLine("WHERE strftime('%Y-%m-%d',CheckDate)<?");
                        sb.AppendLine("AND dealed=1;");

                        DbParameter dp_date = dpf.CreateParameter();
                        dp_date.Value = date.ToString("yyyy-MM-dd");
                        comm.Parameters.Add(dp_date);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();
                    }
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        // Orphan cleanup runs after the header delete, so it catches rows of
                        // checks just removed as well as older orphans. The NOT EXISTS test
                        // compares CheckID exactly, without trimming or case folding.
                        sb.AppendLine("DELETE FROM [GoodsLabelBill] WHERE AccBillType='核销单' AND NOT EXISTS(SELECT 0 FROM [LocalCheck] WHERE CheckID=GoodsLabelBill.AccBillNo);");
                        sb.AppendLine("DELETE FROM [CheckBankCardTran] WHERE NOT EXISTS(SELECT 0 FROM [LocalCheck] WHERE CheckID=CheckBankCardTran.CheckID)");

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();
                    }

                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 判断单据是否存在
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>判断单据是否存在</returns>
        public bool IsExistsCheckId(string checkId)
        {
            // True when at least one LocalCheck row has the normalised CheckID; more than one
            // match still returns true.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT COUNT(*) FROM [LocalCheck] WHERE UPPER(RTRIM(CheckID))=?";
                    int count = 0;
                    object obj = comm.ExecuteScalar();
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out count);
                    }

                    return count >= 1 ? true : false;
                }
            }
        }

        /// <summary>
        /// 开窗配货表
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>开窗配货表</returns>
        public DataSet GetShopSalesForSizeVertical(string checkId)
        {
            // Builds a single table named Check: the header row, then the customer and the two
            // user records appended to it. Returns null when the check doesn't exist. All lookups
            // share one open connection.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                StringBuilder sb = new StringBuilder();

                // first step:as base table
                DataSet dsResult = new DataSet();
                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter pra_CheckID = dpf.CreateParameter();
                    pra_CheckID.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(pra_CheckID);

                    comm.CommandText = "SELECT * FROM [LocalCheck] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    // Copy is needed because a DataTable can belong to only one DataSet and the
                    // filled table already belongs to ds.
                    dsResult.Tables.Add(ds.Tables[0].Copy());
                    dsResult.Tables[0].TableName = "Check";

                    // The header table is copied into dsResult before this test, but returning
                    // null discards it.
                    if (!(ds.Tables[0].Rows.Count > 0))
                        return null;
                }

                string Customer_Id = dsResult.Tables[0].Rows[0]["Customer_Id"].ToString();
                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_shopId = dpf.CreateParameter();
                    dp_shopId.Value = Customer_Id.Trim().ToUpper();
                    comm.Parameters.Add(dp_shopId);

                    // The customer match is right-trimmed on the column and case-insensitive
                    // through COLLATE NOCASE.
                    comm.CommandText = "SELECT * FROM [Customer] WHERE RTRIM(Customer_ID)=? COLLATE NOCASE";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    // Prefixing every column keeps the customer columns from colliding with header
                    // columns of the same name, such as Customer_ID becoming check_Customer_ID.
                    foreach (DataColumn dc in ds.Tables[0].Columns)
                        dc.ColumnName = "check_" + dc.ColumnName;

                    // Merge adds the prefixed columns to the Check table; with no primary key set,
                    // the customer rows are appended as extra rows whose header columns are null,
                    // and row 0 stays the header.
                    dsResult.Tables[0].Merge(ds.Tables[0].Copy());
                }

                // Rows[0] is still the header row after the merge, so Operator comes from the
                // check; the user record is looked up in [Right] by UserNo.
                string Operator = dsResult.Tables[0].Rows[0]["Operator"].ToString();
                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter pra_userNo = dpf.CreateParameter();
                    pra_userNo.Value = Operator.Trim().ToUpper();
                    comm.Parameters.Add(pra_userNo);

                    comm.CommandText = "SELECT * FROM [Right] WHERE UPPER(RTRIM(UserNo))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    foreach (DataColumn dc in ds.Tables[0].Columns)
                        dc.ColumnName = "operator_" + dc.ColumnName;

                    dsResult.Tables[0].Merge(ds.Tables[0].Copy());
                }

                // PostUser is likewise read from row 0, and its user record is appended with the
                // postedUser_ prefix.
                string PostUser = dsResult.Tables[0].Rows[0]["PostUser"].ToString();
                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter pra_userNo = dpf.CreateParameter();
                    pra_userNo.Value = PostUser.Trim().ToUpper();
                    comm.Parameters.Add(pra_userNo);

                    comm.CommandText = "SELECT * FROM [Right] WHERE UPPER(RTRIM(UserNo))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    foreach (DataColumn dc in ds.Tables[0].Columns)
                        dc.ColumnName = "postedUser_" + dc.ColumnName;

                    dsResult.Tables[0].Merge(ds.Tables[0].Copy());
                }
                return dsResult;
            }
        }

        /// <summary>
        /// 单据笔数
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="date">日期</param>
        /// <returns>单据笔数据</returns>
        public int GetLocalCheckCount(string customerId, DateTime date)
        {
            // Counts not-dealt checks of one customer on one day; unlike the pending counts,
            // Posted is not required. An empty match yields 0.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId.Trim().ToUpper();
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_date = dpf.CreateParameter();
                    dp_date.Value = date.ToString("yyyy-MM-dd");
                    comm.Parameters.Add(dp_date);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(@"SELECT COUNT(a.CheckID)");
                    sb.AppendLine("FROM localcheck a");
                    sb.AppendLine("where UPPER(RTRIM(a.Customer_ID))=?");
                    sb.AppendLine("AND strftime('%Y-%m-%d',CheckDate)=?");
                    sb.AppendLine("AND (a.dealed is null or a.dealed=0)");
                    comm.CommandText = sb.ToString();

                    int cnt = 0;
                    object obj = comm.ExecuteScalar();
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out cnt);
                    }

                    return cnt;
                }
            }
        }

        /// <summary>
        /// 取得分班对账表(pos)
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="date">日期</param>
        /// <returns>分班对账表</returns>
        public DataTable GetPosPayment(string customerId, DateTime date)
        {
            // Builds a pivot of payment totals: one row per shift (ClassName) and machine, one
            // decimal column per payment name, and a computed Total. Only posted, not-dealt checks
            // of one customer and day are included.
            DataTable dt = null;
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_customerId = dpf.CreateParameter();
                    dp_customerId.Value = customerId.Trim().ToUpper();
                    comm.Parameters.Add(dp_customerId);

                    DbParameter dp_date = dpf.CreateParameter();
                    dp_date.Value = date.ToString("yyyy-MM-dd");
                    comm.Parameters.Add(dp_date);

                    StringBuilder sb = new StringBuilder();
                    // Amount per group is the sum of payment amounts minus c.Money summed once per
                    // joined payment row. Example: two payment lines of 60 and 50 under one name
                    // on a check with Money 10 give 110 − 20 = 90.
                    sb.AppendLine("SELECT c.ClassName,c.MachineID, a.PaymentName,SUM(a.Amount)-SUM(c.Money) Amount");
                    sb.AppendLine("FROM [LocalPayment] a");
                    sb.AppendLine("INNER JOIN LocalCheck c ON a.CheckID=c.CheckID");
                    // Customer_ID is compared exactly, without RTRIM or UPPER on the column,
                    // against the trimmed, upper-cased argument.
                    sb.AppendLine("WHERE c.Customer_ID=? AND strftime('%Y-%m-%d',CheckDate)=?");
                    sb.AppendLine("AND (c.Dealed IS NULL OR c.Dealed <> 1)");
                    sb.AppendLine("AND c.Posted = 1 ");
                    sb.AppendLine("GROUP BY c.ClassName,c.MachineID,a.PaymentName");
                    comm.CommandText = sb.ToString();

                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    dt = ds.Tables[0];
                }
            }

            // 准备结果
            DataTable dtPaymentName = dt.DefaultView.ToTable(true, new string[] { "PaymentName" });
            // Distinct (ClassName, MachineID) pairs; each becomes one result row.
            DataTable dtClassName = dt.DefaultView.ToTable(true, new string[] { "ClassName", "MachineID" });
            DataTable dtMachineID = dt.DefaultView.ToTable(true, new string[] { "MachineID" });

            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("ClassName");
            dtResult.Columns.Add("MachineID");

            string sum = "0";
            foreach (DataRow dr in dtPaymentName.Rows)
            {
                string fieldName = string.Empty;
                if (dr[0] != null && dr[0] != DBNull.Value)
                    fieldName = dr[0].ToString();

                // Every distinct payment name becomes a decimal column named after it.
                dtResult.Columns.Add(fieldName, typeof(decimal));

                int cnt = 0;
                int.TryParse(fieldName, out cnt);
                // Builds the Total expression as "0+IsNull([Name1],0)+…". Example: payments Cash and
                // Card give "0+IsNull([Cash],0)+IsNull([Card],0)"; the brackets admit any name.
                sum += "+IsNull([" + fieldName + "],0)";
            }
            // Rows are created first with only shift and machine filled, so every payment cell
            // starts as DBNull.
            foreach (DataRow ClassName in dtClassName.Rows)
            {
                DataRow drResult = dtResult.NewRow();
                drResult[0] = ClassName[0];
                drResult[1] = ClassName[1];

                dtResult.Rows.Add(drResult);
            }

            // Fills each cell from a query row. Example: rows (A,1,Cash,100) and (A,1,Card,50) set
            // Cash = 100 and Card = 50 on the A/1 row.
            foreach (DataRow dr in dt.Rows)
            {
                DataRow drResult = dtResult.Select(string.Format("ClassName='{0}' AND MachineID='{1}'", dr["ClassName"].ToString(),dr["MachineID"].ToString()))[0];
                drResult[dr[2].ToString()] = dr[3];
            }

            // Total is an expression column, so DataTable computes it on read from the current
            // cell values; with the cells above it is 150, and IsNull turns empty cells into 0.
            dtResult.Columns.Add("Total", typeof(decimal)).Expression = sum;

            // AcceptChanges marks all rows Unchanged, so the returned table reports no pending
            // edits.
            dtResult.AcceptChanges();

            return dtResult;
        }

        /// <summary>
        /// 根据单号删除单据
        /// </summary>
        public void DeleteCheck(string checkID)
        {
            #region Update Table
            // Removes only the LocalCheck header row(s) matching the normalised ID; detail,
            // payment and other side rows are not touched here and no transaction is used.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("DELETE FROM [LocalCheck]");
                    sb.AppendLine("WHERE UPPER(RTRIM(CheckID))=?;");

                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkID.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = sb.ToString();
                    comm.ExecuteNonQuery();
                }
            }
            #endregion
        }

        /// <summary>
        /// 获取默认最大单号
        /// </summary>
        /// <param name="customer_id">门店编号</param>
        /// <param name="mac">Mac地址</param>
        /// <returns>最大单号</returns>
        public string GetMaxCheckIdFromMac(string customer_id, string mac)
        {
            // Builds the next number kept under the MAC key in Generic: stored Value 12 for key
            // "M1" gives "M1" + "00000013". The key is matched on the right-trimmed, upper-cased
            // Key column.
            customer_id = customer_id.Trim().ToUpper();
            mac = mac.Trim().ToUpper();
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "SELECT [Value] FROM [Generic] WHERE UPPER(RTRIM(Key))=?";
                    AddParameter(comm, mac);

                    int maxID = 0;
                    object obj = comm.ExecuteScalar();
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out maxID);
                    }

                    maxID++;

                    return mac + maxID.ToString().PadLeft(8, '0');
                }
            }
        }

        /// <summary>
        /// 获取默认最大单号
        /// </summary>
        /// <param name="customer_id">门店编号</param>
        /// <param name="mac">Mac地址</param>
        /// <returns>最大单号</returns>
        public string GetMaxCheckIdFromMac2(string customer_id, string mac)
        {
            // Same lookup as GetMaxCheckIdFromMac but without the increment: stored 12 returns
            // "M1" + "00000012", and no row returns eight zeros after the MAC.
            customer_id = customer_id.Trim().ToUpper();
            mac = mac.Trim().ToUpper();
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "SELECT [Value] FROM [Generic] WHERE UPPER(RTRIM(Key))=?";
                    AddParameter(comm, mac);

                    int maxID = 0;
                    object obj = comm.ExecuteScalar();
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out maxID);
                    }

                    return mac + maxID.ToString().PadLeft(8, '0');
                }
            }
        }

        /// <summary>
        /// 写入当前号码
        /// </summary>
        /// <param name="mac">Mac地址</param>
        /// <param name="checkId">单据编号</param>
        public void WriteCheckIDByMac(string mac, string checkId)
        {
            // Stores the counter carried in checkId under the MAC key. checkId must hold at least
            // MAC length + 8 characters, or Substring throws before anything runs.
            mac = mac.Trim().ToUpper();
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("DELETE FROM [Generic] WHERE UPPER(RTRIM(Key))=?;");
                    AddParameter(comm, mac);

                    string id = mac;
                    int currentID = 0;
                    // Reads the 8-digit counter after the MAC. The value is then stored as the
                    // new counter, replacing the old row through the DELETE followed by INSERT.
                    int.TryParse(checkId.Substring(id.Length, 8), out currentID);

                    // Three positional values: the MAC key via '?', a fixed literal for the second
                    // column, and the parsed counter; the DELETE's parameter is added first, so
                    // both statements get the MAC in placeholder order.
                    sb.AppendFormat("INSERT INTO [Generic] " +
                        "VALUES(?,'{0}','{1}');"
                        , "", currentID);
                    AddParameter(comm, mac);
                    comm.CommandText = sb.ToString();

                    comm.ExecuteNonQuery();
                }

            }
        }

        /// <summary>
        /// 获取未处理的单据价格调整积分
        /// </summary>
        /// <param name="vip">vip号码</param>
        /// <returns>积分</returns>
        public decimal GetNotDealedCheckCounteractIntegral(string vip)
        {
            // Sums CheckCounteractIntegral over the VIP's not-dealt checks. SUM over no rows
            // returns NULL, which comes back as DBNull and yields zero; otherwise the value is
            // parsed with decimal.Parse.
            vip = vip.Trim().ToUpper();
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_vip = dpf.CreateParameter();
                    dp_vip.Value = vip;
                    comm.Parameters.Add(dp_vip);
                    comm.CommandText = @"SELECT SUM(a.CheckCounteractIntegral) FROM LocalCheck a
                        WHERE UPPER(RTRIM(a.VIP_Card))=? AND (a.Dealed IS NULL OR a.Dealed <> 1)";

                    object result = comm.ExecuteScalar();
                    if (result != DBNull.Value && result != null) return decimal.Parse(result.ToString());
                    return decimal.Zero;
                }

            }
        }

        /// <summary>
        /// 获取单个的标准价折扣积分
        /// </summary>
        /// <param name="checkId">单号</param>
        /// <returns>积分</returns>
        public decimal GetCheckCounteractIntegral(string checkId)
        {
            // Reads CheckCounteractIntegral of the first matching check; no row or a NULL value
            // returns zero.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT CheckCounteractIntegral FROM [LocalCheck] WHERE UPPER(RTRIM(CheckID))=?";
                    object result = comm.ExecuteScalar();
                    if (result != DBNull.Value && result != null) return decimal.Parse(result.ToString());
                    return decimal.Zero;
                }
            }
        }

        /// <summary>
        /// 活动详表
        /// </summary>
        /// <param name="checkId">单号</param>
        /// <returns>活动详表</returns>
        public DataTable GetCheckSPromoEx(string checkId)
        {
            // Joins each CheckSPromoEx row of the check to its SPromoEx definition. The CASE maps
            // SPromoTypeID 1 to 19 to fixed labels and anything else, including a missing
            // definition, to an empty string; the LEFT JOIN keeps rows with no definition.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp1 = dpf.CreateParameter();
                    dp1.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp1);

                    comm.CommandText = @"SELECT a.*,b.SPromoTypeID,
                                CASE WHEN b.SPromoTypeID=1 THEN '买一送一'
                                     WHEN b.SPromoTypeID=2 THEN '买满打折(按货品)'
                                     WHEN b.SPromoTypeID=3 THEN '买满赠送(按货品)'
                                     WHEN b.SPromoTypeID=4 THEN '买满立减(按货品)'
                                     WHEN b.SPromoTypeID=5 THEN '买满打折(按单)'
                                     WHEN b.SPromoTypeID=6 THEN '买满立减(按单)'
                                     WHEN b.SPromoTypeID=7 THEN '零售价促销'
                                     WHEN b.SPromoTypeID=8 THEN '买满促销(按货品)'
                                     WHEN b.SPromoTypeID=9 THEN 'VIP生日促销'
                                     WHEN b.SPromoTypeID=10 THEN '买一送一(同类货品)'
                                     WHEN b.SPromoTypeID=11 THEN '付款方式促销'
                                     WHEN b.SPromoTypeID=12 THEN 'VIP积分兑换货品'
                                     WHEN b.SPromoTypeID=13 THEN '买满金额打折(按货品)'
                                     WHEN b.SPromoTypeID=14 THEN '代用券兑换货品'
                                     WHEN b.SPromoTypeID=15 THEN 'VIP按金额打折积分'
                                     WHEN b.SPromoTypeID=16 THEN 'VIP积分倍数'
                                     WHEN b.SPromoTypeID=17 THEN '买满金额开VIP卡'
                                     WHEN b.SPromoTypeID=18 THEN '还原零售价'
                                     WHEN b.SPromoTypeID=19 THEN '会员特殊政策'
                                ELSE '' END SPromoType,
                                b.Description
                            FROM [CheckSPromoEx] a
                                LEFT JOIN SPromoEx b ON a.SPromoID=b.SPromoID
                            WHERE UPPER(RTRIM(CheckID))=?";

                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }


        /// <summary>
        /// 取得储值卡使用明细数据
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns>储值卡使用明细数据</returns>
        public DataTable GetDepositCardUse(string checkId)
        {
            // Deposit-card usage rows of one check, normalised CheckID match, empty table when
            // none.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dp_checkId = dpf.CreateParameter();
                    dp_checkId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dp_checkId);

                    comm.CommandText = "SELECT * FROM [DepositCardUse] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 创建吊牌信息表GoodsLabelBill
        /// </summary>
        public static void CreateGoodsLabelBillTable()
        {
            // Format with "", "" and "IF NOT EXISTS" produces CREATE  TABLE IF NOT EXISTS
            // 'GoodsLabelBill', a real table in the main schema; running it again has no effect.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = String.Format(
            @"CREATE {0} TABLE {2} '{1}GoodsLabelBill' (
        'LabelNo' VARCHAR,'AccBillType' VARCHAR,'AccBillNo' VARCHAR,'CartonMark' VARCHAR
        )"
                            ,
                            "",
                            "",
                            "IF NOT EXISTS"
                            );
                    comm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 创建或修改本地表(主要用于历史库升级)
        /// </summary>
        public static void CreateCheckTable()
        {
            // Adds PurchasePrice to localcheckdetail. When the column already exists the ALTER
            // fails and the exception is swallowed, so the call can run on every start.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        string sql = @"ALTER TABLE localcheckdetail ADD PurchasePrice NUMERIC;";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// 修改表结构
        /// </summary>
        public static void UpdateTable()
        {
            // Migrates an existing database in sequence on one connection. Each step avoids
            // failing on rerun in one of three ways: IF NOT EXISTS, an ALTER whose error is
            // swallowed, or a GenericBusiness.ExistsField check. The ExistsField-guarded ALTERs
            // and the CREATEs have no try block, so an error there ends the method and skips later
            // steps.
            StringBuilder sbCmd = new StringBuilder();
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                // 2016-07-13 CheckBankCardTran表增加TranID字段：银联S1交易，存TranId,T1,T2交易存Merchant_code
                using (DbCommand comm = conn.CreateCommand())
                {
                    // Creates CheckBankCardTran with TranID when missing; a table that already
                    // exists without TranID gets it from the ExistsField check further down.
                    comm.CommandText = String.Format(
            @"CREATE {0} TABLE {2} '{1}CheckBankCardTran' ('CheckID' VARCHAR,'ID' VARCHAR,'Data' VARCHAR, 'TranID' VARCHAR);"
                            ,
                            "",
                            "",
                            "IF NOT EXISTS"
                            );
                    comm.ExecuteNonQuery();
                }
                // ALTER TABLE … ADD fails when the column exists; the empty catch turns that into
                // a no-op. RetailOrderID and Warehouse_No below follow the same pattern.
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = String.Format(
                @"ALTER TABLE 'localcheck' ADD 'MarketVipCardType' VARCHAR(50);");
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                {

                }
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = String.Format(
                @"CREATE TABLE IF NOT EXISTS 'GoodsLabelBill' ('LabelNo' VARCHAR,'AccBillType' VARCHAR,'AccBillNo' VARCHAR,'CartonMark' VARCHAR);");
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                {

                }
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = String.Format(
                @"ALTER TABLE 'localcheck' ADD 'RetailOrderID' VARCHAR(50);");
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                {

                }
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = String.Format(
                @"ALTER TABLE 'localcheckdetail' ADD 'RetailOrderID' VARCHAR(50);");
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                {

                }
                try
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = String.Format(
                @"ALTER TABLE 'localcheckdetail' ADD 'Warehouse_No' VARCHAR(50);");
                        comm.ExecuteNonQuery();
                    }
                }
                catch
                {

                }
                // ExistsField decides before altering, so no exception is expected on rerun;
                // pre_discountprice, SPromoInfo and SaleTypeID are the columns WriteCheck copies
                // into localcheckdetail.
                if (!new GenericBusiness().ExistsField("localcheckdetail", "pre_discountprice"))
                {
                    // 添加pre_discountprice字段
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'localcheckdetail' ADD 'pre_discountprice' NUMERIC;";

                        comm.ExecuteNonQuery();
                    }
                }

                if (!new GenericBusiness().ExistsField("localcheckdetail", "SPromoInfo"))
                {
                    // 添加SPromoInfo字段
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'localcheckdetail' ADD 'SPromoInfo' VARCHAR(2000);";

                        comm.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("localcheckdetail", "SaleTypeID"))
                {
                    // 添加SaleTypeID字段
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'localcheckdetail' ADD 'SaleTypeID' INTEGER;";

                        comm.ExecuteNonQuery();
                    }
                }
                // create payment table
                using (DbCommand comm = conn.CreateCommand())
                {
                    // Creates CheckAlipay and CheckWeiXinPay from the class templates with IF NOT
                    // EXISTS; the IsManual column WriteCheck inserts is added to both just below.
                    comm.CommandText = String.Format(
                        CheckAlipayTable,
                                "",
            "",
            "IF NOT EXISTS"
                        );
                    comm.ExecuteNonQuery();
                }
                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = String.Format(
                        CheckCheckWeiXinPay,
                                "",
            "",
            "IF NOT EXISTS"
                        );
                    comm.ExecuteNonQuery();
                }
                if (!new GenericBusiness().ExistsField("CheckAlipay", "IsManual"))
                {
                    // 添加IsManual字段 支付宝
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'CheckAlipay' ADD 'IsManual' INTEGER;";

                        comm.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("CheckWeiXinPay", "IsManual"))
                {
                    // 添加IsManual字段 微信
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'CheckWeiXinPay' ADD 'IsManual' INTEGER;";

                        comm.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("CheckBankCardTran", "TranID"))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'CheckBankCardTran' ADD 'TranID' VARCHAR(50);";

                        comm.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("localcheckdetail", "SplitRetailOrderID"))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'localcheckdetail' ADD 'SplitRetailOrderID' varchar(200);";

                        comm.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("localcheckdetail", "SplitRetailOrderAutoID"))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "ALTER TABLE 'localcheckdetail' ADD 'SplitRetailOrderAutoID' varchar(200);";

                        comm.ExecuteNonQuery();
                    }
                }
                // 添加allin支付宝微信交易详情表 2016-7-15 
                using (DbCommand comm = conn.CreateCommand())
                {
                    // CheckAllInPay, UnionpayHistory, KuaiQianPayHistory and LcYunMiPayHistory are
                    // only created here, empty, when missing.
                    comm.CommandText = String.Format(
                                @"CREATE TABLE IF NOT EXISTS 'CheckAllInPay' (CheckID Varchar, TradeNo Varchar, TradeNo1 Varchar, OutTradeNo Varchar, TradeDate Datetime, Customer_ID VARCHAR, Amount Numeric, MchID Varchar, OutRefundNo Varchar, RefundTradeNo Varchar, TradeType Varchar)"
                                );
                    comm.ExecuteNonQuery();
                }

                //2016-07-09 添加S1历史结果存储表 2016-7-14 改成S1、T1的通用表
                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = String.Format(
                                @"CREATE TABLE IF NOT EXISTS 'UnionpayHistory' (CheckID Varchar, PayCode Varchar, PaySheetId Varchar, PayMode Varchar, TermInalCode VARCHAR, MerchantCode Varchar, OrderId Varchar, ThirdPartyOrderId Varchar, TransActionDate Datetime, PayMoney Numeric, TraceNo Varchar, Customer_ID Varchar, MachineID Varchar, ThirdPartyName Varchar, CardNo Varchar)"
                                );
                    comm.ExecuteNonQuery();
                }

                //2016-09-06 添加快钱商户结果存储表 
                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = @"CREATE TABLE IF NOT EXISTS 'KuaiQianPayHistory' (CheckID Varchar, MerchantId Varchar, TerminalId Varchar,ExternalRefNumber Varchar, IdOrderCtrl Varchar, IdTxnCtrl Varchar, EntryTimeOriginalString Varchar, Customer_ID VARCHAR, MachineID Varchar, TxnStatus Varchar, ChannelName Varchar, Amount Varchar, TxnType Varchar , TermTraceNo Varchar, ThirdPartyBuyerId Varchar, ChannelTradeNo Varchar);";
                    comm.ExecuteNonQuery();
                }

                //2016-09-06 添加合利宝云米支付商户结果存储表 
                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = @"CREATE TABLE IF NOT EXISTS 'LcYunMiPayHistory' (CheckID Varchar, Customer_ID Varchar, TerminalTrace Varchar,RefundTerminalTrace Varchar, OutTradeNo Varchar, OutRefundTradeNo Varchar, TradeDate Varchar, Amount Numeric, MchID Varchar, terminal_no Varchar, TradeType Varchar);";
                    comm.ExecuteNonQuery();
                }

                //2016-11 修改Quantity为Numeric #2305
                using (DbCommand comm = conn.CreateCommand())
                {
                    bool bTable = false;//检查当前是否Quantity更新过，
                    comm.CommandText = @"PRAGMA TABLE_INFO(localcheckdetail)";
                    DbDataReader rr = comm.ExecuteReader();
                    while (rr.Read())
                    {
                        if (ConvertService.ConvertToString(rr["name"]).Equals("Quantity", StringComparison.InvariantCultureIgnoreCase) && ConvertService.ConvertToString(rr["type"]).Equals("Integer", StringComparison.InvariantCultureIgnoreCase))
                        {
                            bTable = true;
                            break;
                        }
                    }
                    rr.Close();
                    // 开始升级
                    if (bTable)
                    {
                        string sql = string.Empty;
                        // Reads the table's original CREATE statement from sqlite_master; if the
                        // table is missing, sql stays empty and nothing is rebuilt.
                        comm.CommandText = "SELECT sql FROM sqlite_master WHERE TYPE='table' and name ='localcheckdetail'";
                        rr = comm.ExecuteReader();
                        while (rr.Read())
                        {
                            sql = ConvertService.ConvertToString(rr[0]);
                        }
                        rr.Close();
                        if (!string.IsNullOrWhiteSpace(sql))
                        {
                            // A leftover localcheckdetail_new would make the CREATE below fail, so
                            // it is dropped first.
                            comm.CommandText = "DROP TABLE IF EXISTS localcheckdetail_new; ";
                            comm.ExecuteNonQuery();

                            // Only the spellings "Quantity INTEGER" and "[Quantity] INTEGER" are
                            // rewritten to NUMERIC; other spellings of the column definition are
                            // left as they are.
                            sql = sql.Replace("Quantity INTEGER", "Quantity NUMERIC");
                            sql = sql.Replace("[Quantity] INTEGER", "[Quantity] NUMERIC");

                            // Renames every case-insensitive occurrence of localcheckdetail in the
                            // DDL, so CREATE TABLE LocalCheckDetail becomes CREATE TABLE
                            // localcheckdetail_new.
                            sql = System.Text.RegularExpressions.Regex.Replace(sql, "localcheckdetail", "localcheckdetail_new", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            comm.CommandText = sql;
                            comm.ExecuteNonQuery();

                            sbCmd.Clear();
                            // SELECT * copies by position, which holds because the new table comes
                            // from the same DDL with the same column order; the old table is then
                            // dropped and the copy renamed back. All three statements run in one
                            // ExecuteNonQuery.
                            sbCmd.AppendLine("INSERT INTO 'localcheckdetail_new' SELECT * FROM 'localcheckdetail'; ");
                            sbCmd.AppendLine("DROP TABLE localcheckdetail;");
                            sbCmd.AppendLine("ALTER TABLE localcheckdetail_new RENAME TO localcheckdetail; ");

                            comm.CommandText = sbCmd.ToString();
                            comm.ExecuteNonQuery();
                        }
                    }
                }
                // 添加Numeric改造
                using (DbCommand comm = conn.CreateCommand())
                {
                    // Same Integer-to-Numeric rebuild for CheckAlipay's Quantity column, through a
                    // CheckAlipay_new table.
                    bool bTable = false;//检查当前是否CheckAlipay更新过，
                    comm.CommandText = @"PRAGMA TABLE_INFO(CheckAlipay)";
                    DbDataReader rr = comm.ExecuteReader();
                    while (rr.Read())
                    {
                        if (ConvertService.ConvertToString(rr["name"]).Equals("Quantity", StringComparison.InvariantCultureIgnoreCase) && ConvertService.ConvertToString(rr["type"]).Equals("Integer", StringComparison.InvariantCultureIgnoreCase))
                        {
                            bTable = true;
                            break;
                        }
                    }
                    rr.Close();
                    // 开始升级
                    if (bTable)
                    {
                        string sql = string.Empty;
                        comm.CommandText = "SELECT sql FROM sqlite_master WHERE TYPE='table' and name ='CheckAlipay'";
                        rr = comm.ExecuteReader();
                        while (rr.Read())
                        {
                            sql = ConvertService.ConvertToString(rr[0]);
                        }
                        rr.Close();
                        if (!string.IsNullOrWhiteSpace(sql))
                        {
                            comm.CommandText = "DROP TABLE IF EXISTS CheckAlipay_new; ";
                            comm.ExecuteNonQuery();

                            sql = sql.Replace("Quantity INTEGER", "Quantity NUMERIC");
                            sql = sql.Replace("[Quantity] INTEGER", "[Quantity] NUMERIC");

                            sql = System.Text.RegularExpressions.Regex.Replace(sql, "CheckAlipay", "CheckAlipay_new", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            comm.CommandText = sql;
                            comm.ExecuteNonQuery();

                            sbCmd.Clear();
                            sbCmd.AppendLine("INSERT INTO 'CheckAlipay_new' SELECT * FROM 'CheckAlipay'; ");
                            sbCmd.AppendLine("DROP TABLE CheckAlipay;");
                            sbCmd.AppendLine("ALTER TABLE CheckAlipay_new RENAME TO CheckAlipay; ");

                            comm.CommandText = sbCmd.ToString();
                            comm.ExecuteNonQuery();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// 银联卡支付明细
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns></returns>
        public DataTable GetCheckBankCardTran(string checkId)
        {
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            // Creates CheckBankCardTran from Common's template with empty placeholders when
            // ExistsTable reports it missing, on a separate connection, so the SELECT below never
            // fails for a missing table.
            bool isTableExists = new GenericBusiness().ExistsTable("CheckBankCardTran");
            if (!isTableExists)
            {
                using (DbConnection conn = dpf.CreateConnection())
                {
                    conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    conn.Open();
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = String.Format(
            Common.CheckBankCardTranTable
                        , "", "");
                        comm.ExecuteNonQuery();
                    }
                }
            }

            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dbP_CheckId = dpf.CreateParameter();
                    dbP_CheckId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dbP_CheckId);

                    // Bank-card transaction rows of one check, normalised CheckID match, empty
                    // table when none.
                    comm.CommandText = "SELECT * FROM [CheckBankCardTran] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 支付宝交易记录
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns></returns>
        public DataTable GetCheckAlipay(string checkId)
        {
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dbP_CheckId = dpf.CreateParameter();
                    dbP_CheckId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dbP_CheckId);

                    comm.CommandText = "SELECT * FROM [CheckAlipay] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    DataTable dt = ds.Tables[0];
                    // The returned table is named CheckAlipay, the name WriteCheck reads from
                    // dsCheck, so it can be added to such a DataSet directly.
                    dt.TableName = "CheckAlipay";
                    return dt;
                }
            }
        }


        /// <summary>
        /// 微信交易记录
        /// </summary>
        /// <param name="checkId">单据编号</param>
        /// <returns></returns>
        public DataTable GetCheckWeiXinPay(string checkId)
        {
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter dbP_CheckId = dpf.CreateParameter();
                    dbP_CheckId.Value = checkId.Trim().ToUpper();
                    comm.Parameters.Add(dbP_CheckId);

                    comm.CommandText = "SELECT * FROM [CheckWeiXinPay] WHERE UPPER(RTRIM(CheckID))=?";
                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    DataTable dt = ds.Tables[0];
                    // Named CheckWeiXinPay, again the table name WriteCheck reads.
                    dt.TableName = "CheckWeiXinPay";
                    return dt;
                }
            }
        }

        /// <summary>
        /// 通过单号在本地库中删除单据
        /// </summary>
        /// <param name="checkID">创建单据的单号</param>
        public static int DeleteLocalCheck(string checkID)
        {
            // Deletes the header and the detail lines of one check in one two-statement command,
            // each statement with its own '?', bound in order. The ID is upper-cased but not
            // trimmed, while the column is right-trimmed. The return value is whatever
            // ExecuteNonQuery reports for the batch.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            int result = 0;
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    StringBuilder sbCmd = new StringBuilder();
                    sbCmd.AppendLine("DELETE FROM [LocalCheck]");
                    sbCmd.Append("WHERE UPPER(RTRIM(CheckID))=?; \n");
                    AddParameter(comm, checkID.ToUpper());
                    sbCmd.AppendLine("DELETE FROM [LocalCheckDetail]");
                    sbCmd.Append("WHERE UPPER(RTRIM(CheckID))=?; \n");
                    AddParameter(comm, checkID.ToUpper());

                    comm.CommandText = sbCmd.ToString();
                    result = comm.ExecuteNonQuery();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取本地未传输的单据数据
        /// </summary>
        /// <returns></returns>
        public static DataTable GetCheckByNotPosted()
        {
            // Lists checks not yet posted (Posted NULL or not 1) with DpAmount (UnitPrice ×
            // Quantity), Quantity and Amount summed over their details; checks without detail
            // lines are left out by the inner join.
            StringBuilder sbCmd = new StringBuilder();
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    sbCmd.Clear();
                    sbCmd.AppendLine("SELECT A.CheckID, A.Manual_ID, A.CheckDate, SUM(B.UnitPrice*B.Quantity) AS DpAmount ");
                    sbCmd.AppendLine("      ,SUM(B.Quantity) AS Quantity,SUM(B.Amount) AS Amount");
                    sbCmd.AppendLine("FROM [LocalCheck] A ");
                    sbCmd.AppendLine("INNER JOIN [LocalCheckDetail] B ON A.CheckID = B.CheckID ");
                    sbCmd.AppendLine("WHERE A.Posted IS NULL OR A.Posted <> 1 ");
                    sbCmd.AppendLine("GROUP BY A.CheckID, A.Manual_ID, A.CheckDate");

                    comm.CommandText = sbCmd.ToString();

                    DbDataAdapter da = dpf.CreateDataAdapter();
                    da.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }

        }

        /// <summary>
        /// 更新单据传输状态数据（必须使用事务）
        /// </summary>
        /// <param name="dtCheck"></param>
        /// <returns></returns>
        public static int UpdateCheckData(DataTable dtCheck)
        {
            // Writes back posting state for every row of dtCheck in one transaction. Returns 1
            // after a successful commit, even for an empty table, and 0 if any row fails, in which
            // case nothing is committed and the rollback discards earlier rows too.
            int result = 0;
            StringBuilder sbCmd = new StringBuilder();
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                try
                {
                    using (DbTransaction tran = conn.BeginTransaction())
                    {
                        using (DbCommand comm = conn.CreateCommand())
                        {
                            foreach (DataRow dr in dtCheck.Rows)
                            {
                                sbCmd.Clear();
                                // The command is reused for each row, so its parameters are
                                // cleared first; otherwise the next row's five '?' would bind to
                                // the previous row's values.
                                comm.Parameters.Clear();
                                sbCmd.Append(" UPDATE [LocalCheck] SET CheckID = ? ");
                                sbCmd.Append("   ,Posted = ?");
                                sbCmd.Append("         ,PostedDate = ?");
                                sbCmd.Append("   ,PostUser = ?");
                                sbCmd.Append(" WHERE CheckID = ?");

                                // PostedDate
                                DateTime postedDate = Convert.ToDateTime(dr["PostedDate"]);
                                // Binding order matches the placeholders: new CheckID (trimmed),
                                // Posted, PostedDate, PostUser (trimmed), then the WHERE CheckID
                                // as given. A DBNull PostedDate makes Convert.ToDateTime throw,
                                // which sends the method to the catch and returns 0.
                                AddParameter(comm, dr["CheckID"].ToString().Trim());
                                AddParameter(comm, dr["Posted"]);
                                DbParameter dbDateTime = dpf.CreateParameter();
                                dbDateTime.Value = postedDate;
                                comm.Parameters.Add(dbDateTime);
                                AddParameter(comm, dr["PostUser"].ToString().Trim());
                                // The WHERE uses the untrimmed value while SET uses the trimmed
                                // one, so a stored "X1  " is matched exactly and rewritten as
                                // "X1".
                                AddParameter(comm, dr["CheckID"].ToString());

                                comm.CommandText = sbCmd.ToString();
                                // The command joins the transaction explicitly so every UPDATE
                                // belongs to it and commits or rolls back together.
                                comm.Transaction = tran;
                                comm.ExecuteNonQuery();
                            }
                        }
                        tran.Commit();
                        result = 1;
                    }
                }
                catch (Exception)
                {
                    // The exception is swallowed; disposing the uncommitted transaction rolled
                    // back every UPDATE from this call.
                    result = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// 添加位置参数
        /// </summary>
        private static void AddParameter(DbCommand comm, object value)
        {
            // Positional parameters have no name; SQLite binds them to '?' placeholders strictly
            // in the order they are added, so callers building multi-statement text must add
            // values in the order their placeholders appear.
            DbParameter dp = comm.CreateParameter();
            dp.Value = value;
            comm.Parameters.Add(dp);
        }

        #region Code逻辑区
        /// <summary>
        /// Returns Length characters drawn uniformly from the 36 digits and upper-case letters.
        /// Length 0 or negative gives an empty string. Its only caller here, GetMaxCheckId,
        /// replaces any 'O' or '0' it draws with 'X'. A new Random is created on every call.
        /// </summary>
        public static string GenerateRandom(int Length)
        {
            char[] Validchar = {
                                '1', '2', '3', '4', '5', '6', '7', '8', '9', '0',
                                'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M',
                                'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z'};
            StringBuilder result = new StringBuilder(Validchar.Length);
            Random random = new Random();
            for (int i = 0; i < Length; i++)
            {
                result.Append(Validchar[random.Next(Validchar.Length)]);
            }

            return result.ToString();
        }
        #endregion

        #region 清空本地缓存

        /// <summary>
        /// 清空本地缓存
        /// </summary>
        /// <param name="idList"></param>
        public void ClearLocalCache(List<string> idList, string shopID)
        {
            // For each keyword in idList, empties the local cache tables it names, using one
            // command on one connection and no transaction, so tables cleared before a failure
            // stay cleared.
            DbProviderFactory dpf = Common.NewDbProviderFactory();
            using (DbConnection conn = dpf.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    foreach (string value in idList)
                    {
                        if (string.IsNullOrWhiteSpace(value)) continue;

                        // Keywords are matched lower-cased and trimmed, so " Goods " selects the
                        // goods case; unknown keywords are ignored.
                        switch (value.ToLower().Trim())
                        {
                            case "goods":
                                ClearTable(comm, "Goods", "GoodsColor", "GoodsLong", "DictGoodsColor");
                                // Besides emptying the tables, removes the UpdateTimeList row for
                                // module Goods and this shop; barcode, spromoex and customervip do
                                // the same for their own module names.
                                ClearUpdateTimeList(comm, "Goods", shopID);
                                break;
                            case "buisnessman":
                                ClearTable(comm, "BuisnessMan");
                                break;
                            case "options":
                                ClearTable(comm, "Options");
                                break;
                            case "channeloptions":
                                ClearTable(comm, "ChannelOptions");
                                break;
                            case "customer":
                                ClearTable(comm, "Customer", "CustomerBrandMarketPlaceDiscount", "CustomerMachine");
                                break;
                            case "check":
                                // Clears every table whose name begins with Check, which covers
                                // CheckAlipay, CheckScale and the other side tables, then the
                                // check header, detail and payment tables.
                                ClearTableByPrefix(comm, "Check");
                                ClearTable(comm, "LocalCheck", "localcheckdetail", "LocalPayment");
                                break;
                            case "barcode":
                                ClearTable(comm, "Barcode", "BarcodeSetting");
                                ClearUpdateTimeList(comm, "Barcode", shopID);
                                break;
                            case "innershopdiscount":
                                ClearTable(comm, "InnerShopDiscount");
                                break;
                            case "spromoex":
                                ClearTableByPrefix(comm, "SpromoEx");
                                ClearUpdateTimeList(comm, "SpromoEx", shopID);
                                break;
                            case "supply":
                                ClearTable(comm, "Supply", "SupplyRebate");
                                break;
                            case "customervip":
                                ClearTable(comm, "CustomerVip", "CustomerVipChildren");
                                ClearUpdateTimeList(comm, "CustomerVip", shopID);
                                break;
                            case "vipintegralpolicy":
                                ClearTable(comm, "VIPGradeIntegralBase", "VIPGradeDiscountBase");
                                break;
                            case "vippolicy":
                                ClearTable(comm, "VipGrade" );
                                break;
                            case "basicdata":
                                // Empties every table whose name starts with Dict.
                                ClearTableByPrefix(comm, "Dict");
                                break;
                        }
                    }
                }
            }
        }

        private void ClearTable(DbCommand comm, params string[] tableNames)
        {
            // For each name, checks sqlite_master first, so a missing table is skipped instead of
            // making DELETE fail. Table names are compared case-insensitively and inserted into
            // the SQL text directly.
            bool isTableExists = false;
            StringBuilder sb = new StringBuilder();

            foreach (string tableName in tableNames)
            {
                sb.Clear();
                sb.AppendLine("SELECT COUNT(*)  FROM sqlite_master  WHERE type='table' and name ='" + tableName + "' COLLATE NOCASE");
                comm.CommandText = sb.ToString();
                isTableExists = ConvertService.ConvertToInt(comm.ExecuteScalar()) > 0;

                if (isTableExists)
                {
                    sb.Clear();
                    // DELETE without WHERE removes every row but keeps the table and its schema;
                    // the brackets quote the name.
                    sb.AppendLine("DELETE FROM [" + tableName + "]");

                    comm.CommandText = sb.ToString();
                    comm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 根据表名前缀删除表中数据、仅限库存表（prefix_GoodsID、prefix_SizeField等）
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="tableNamePrefix"></param>
        private void ClearTableByPrefix(DbCommand comm, string tableNamePrefix)
        {
            List<string> tableNames = new List<string>();
            // LIKE 'prefix%' in SQLite ignores ASCII case, so prefix Check also matches a table
            // named checkfoo.
            comm.CommandText = "SELECT name FROM sqlite_master WHERE type='table' and name LIKE '" + tableNamePrefix + "%' ";
            DbDataReader rr = comm.ExecuteReader();
            while (rr.Read())
            {
                tableNames.Add(ConvertService.ConvertToString(rr[0]));
            }
            // The reader is closed before ClearTable reuses the same command, which can't run
            // another statement while a reader on it is open.
            rr.Close();

            ClearTable(comm, tableNames.ToArray());
        }

        private void ClearUpdateTimeList(DbCommand comm, string moduleID ,string shopID)
        {
            // Removes the UpdateTimeList row for one module and shop when that table exists; when
            // it doesn't, nothing runs and no parameters are added.
            bool isTableExists = false;
            StringBuilder sb = new StringBuilder();
            sb.Clear();

            moduleID = moduleID.Trim();
            shopID = shopID.Trim();

            sb.AppendLine("SELECT COUNT(*)  FROM sqlite_master  WHERE type = 'table' and name ='UpdateTimeList' COLLATE NOCASE");
            comm.CommandText = sb.ToString();
            isTableExists = ConvertService.ConvertToInt(comm.ExecuteScalar()) > 0;
            if (isTableExists)
            {
                sb.Clear();
                // COLLATE NOCASE applies to the ModuleID comparison only; Customer_ID must match
                // the trimmed shop ID exactly.
                sb.AppendLine("DELETE FROM UpdateTimeList WHERE Customer_ID=? AND ModuleID = ? COLLATE NOCASE");
                AddParameter(comm, shopID);
                AddParameter(comm, moduleID);
                comm.CommandText = sb.ToString();
                comm.ExecuteNonQuery();
                // Clears the two parameters so later statements on the shared command, such as
                // ClearTable's parameterless SQL, don't carry them.
                comm.Parameters.Clear();
            }
        }
        #endregion
    }
}
