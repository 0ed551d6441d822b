/*
 * Keeps a local database's customer data in step with downloaded data and answers customer lookups
 * from it. WriteCustomer stages each downloaded table in connection-scoped TEMP tables named with
 * the "sync_" prefix. In one transaction it then deletes the matching local rows and reinserts
 * them from staging, with IDs trimmed and upper-cased. The lookup methods trim and upper-case
 * their customer argument to match IDs stored that way. The static UpdateData adds newer Customer
 * columns and indexes. WriteCustomer copies only columns that already exist locally, so a
 * downloaded field is stored only once the local table has its column.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
using PluginManager;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 客户资料
    /// </summary>
    public class CustomerBusiness
    {
        /// <summary>
        /// Prefix for the staging tables that mirror the local tables, giving names such as
        /// "sync_Customer". It keeps the TEMP copies apart from the real tables that the same SQL
        /// statements read and write.
        /// </summary>
        private const string TableNamePrefix = "sync_";

        #region WriteCustomer 更新客户资料
        /// <summary>
        /// 更新到客户资料表
        /// </summary>
        /// <param name="dsCustomer"></param>
        public void WriteCustomer(DataSet dsCustomer)
        {
            // A null DataSet or an empty Customer table returns before any connection is opened,
            // so nothing local is deleted.
            if (dsCustomer == null) return;
            DataTable dtCustomer = dsCustomer.Tables["Customer"];
            if (dtCustomer.Rows.Count == 0) return;
            DbProviderFactory dbProduct = Common.NewDbProviderFactory();

            using (DbConnection conn = dbProduct.CreateConnection())
            {
                // Every method in this class opens its own connection from Common.DataBaseName.
                // The TEMP tables created below therefore exist only for the lifetime of this
                // using block.
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                string selectColumnString = string.Empty;

                #region 获得本地客户字段
                DataTable dtCustomerColumns = null;
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // LIMIT 0 returns no rows, but Fill still builds the table's columns. That
                    // gives the local Customer schema without reading any data.
                    cmd.CommandText = "SELECT * FROM [Customer] LIMIT 0";
                    DbDataAdapter sqlda = dbProduct.CreateDataAdapter();
                    sqlda.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    sqlda.Fill(ds);
                    dtCustomerColumns = ds.Tables[0];
                }
                #endregion
                #region 组合SQL用来做 INSERT..INTO
                // Builds the column list for the final INSERT from the columns present in both the
                // download and the local table. For example, a download with Customer_ID, Abbrev
                // and NewField against a local table with Customer_ID and Abbrev gives
                // "[Customer_ID],[Abbrev]".
                StringBuilder sbColumns = new StringBuilder();
                foreach (DataColumn dcx in dtCustomer.Columns)
                {
                    if (dtCustomerColumns.Columns.Contains(dcx.ColumnName))
                    {
                        sbColumns.AppendFormat(",[{0}]", dcx.ColumnName);
                    }
                }
                // Removes the leading comma that each AppendFormat adds. If no downloaded column
                // exists locally the builder is empty, and Remove(0, 1) throws
                // ArgumentOutOfRangeException before any change is made.
                selectColumnString = sbColumns.Remove(0, 1).ToString();

                #endregion
                #region 用事务更新客户资料 (只插入本地表已有的字段)
                // The deletes and inserts below only become permanent at Commit. An exception
                // before that leaves the transaction uncommitted, and it is rolled back when the
                // using block disposes it.
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    #region 创建TEMP表
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Fixed staging schema for customers. Customer_ID is a NOCASE primary key,
                        // so two downloaded rows whose IDs differ only in letter case collide
                        // here. Every column named in selectColumnString must also appear in this
                        // list, or the final INSERT ... SELECT fails.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}Customer' ('Customer_ID' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL , 'Customer_Na' VARCHAR COLLATE NOCASE, 'Abbrev' VARCHAR COLLATE NOCASE,'Address' VARCHAR COLLATE NOCASE,'Tel1' VARCHAR COLLATE NOCASE, 'Tel2' VARCHAR COLLATE NOCASE, 'ZipCode' VARCHAR COLLATE NOCASE, 'Fax' VARCHAR COLLATE NOCASE, 'KeyMan' VARCHAR COLLATE NOCASE, 'Mathod' VARCHAR COLLATE NOCASE, 'Saletarget' NUMERIC, 'Area' NUMERIC, 'Fee' NUMERIC, 'Flag' INTEGER, 'Email' VARCHAR COLLATE NOCASE, 'Credit' INTEGER, 'Discount' NUMERIC, 'Region' VARCHAR COLLATE NOCASE, 'Group' VARCHAR COLLATE NOCASE, 'Warehouse_No' VARCHAR COLLATE NOCASE, 'Calulate' VARCHAR COLLATE NOCASE, 'SaleMan' VARCHAR COLLATE NOCASE, 'FDiscount' NUMERIC, 'FormulaId' VARCHAR COLLATE NOCASE, 'OverCrdt' INTEGER, 'ExchangeRate' NUMERIC, 'ExchangeCyc' NUMERIC, 'ExchangeFirst' NUMERIC, 'Level' INTEGER, 'City' VARCHAR COLLATE NOCASE, 'FictitiousPerson' VARCHAR COLLATE NOCASE, 'Sort' VARCHAR COLLATE NOCASE, 'SortCycDays' INTEGER, 'Province' VARCHAR COLLATE NOCASE, 'Remark' VARCHAR COLLATE NOCASE, 'PuDiscount' NUMERIC, 'MaiDiscount' NUMERIC, 'DealInPattern' VARCHAR COLLATE NOCASE, 'PractiseDate' DATETIME, 'ShutOutDate' DATETIME, 'Deposit' NUMERIC, 'ShutOut' INTEGER, 'QiExchangeRate' NUMERIC, 'QiExchangeCyc' INTEGER, 'BuExchangeRate' NUMERIC, 'BuExchangeCyc' INTEGER, 'PuExchangeRate' NUMERIC, 'PuExchangeCyc' INTEGER, 'DpPriceType' VARCHAR COLLATE NOCASE, 'BalancePriceGetFromGoods' INTEGER, 'AllowMinusStock' INTEGER, 'MarketPlaceDiscount' NUMERIC, 'BalancePriceType' VARCHAR COLLATE NOCASE, 'Country' VARCHAR COLLATE NOCASE, 'Shops_ID' VARCHAR COLLATE NOCASE, 'Company_ID' VARCHAR COLLATE NOCASE, 'Item' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8),'NoSPromoScale' NUMERIC,'CheckMinusStockWhenPosDayBalance' INTEGER,'SPromoBeforeVip' INTEGER,'IsMall' INTEGER,'NotSendMobileMsg' INTEGER,VipUseGroup VARCHAR, '_UpdateTimestamp' REAL,BusinessManGroup VARCHAR,NotIntegral INT,repoffice_id VARCHAR,'PropertyLevel' VARCHAR COLLATE NOCASE);", "TEMP", TableNamePrefix);
                        cmd.ExecuteNonQuery();

                        // Staging table for customer-to-machine links. It has no key, so one
                        // customer can carry several MachineID rows.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}CustomerMachine' ('Customer_ID' VARCHAR COLLATE NOCASE NOT NULL , 'MachineID' VARCHAR COLLATE NOCASE NOT NULL);", "TEMP", TableNamePrefix);
                        cmd.ExecuteNonQuery();

                        // The brand discount staging table is always created. It is filled and
                        // used only when the download contains a CustomerBrandMarketPlaceDiscount
                        // table.
                        cmd.CommandText = string.Format(
                        @"CREATE {0} TABLE '{1}CustomerBrandMarketPlaceDiscount' (
            [Customer_ID] VARCHARCOLLATE NOCASE (50),
            [Brand] VARCHAR(50) COLLATE NOCASE NULL,
            [Category] VARCHAR(50) COLLATE NOCASE NULL,
            [Discount] DECIMAL  NULL
        )", "TEMP", TableNamePrefix);
                        cmd.ExecuteNonQuery();

                        // Indexes Customer_ID on the staging tables. The EXISTS subqueries below
                        // look up every local row against these tables by customer.
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}Customer ON {0}Customer(Customer_ID ASC)", TableNamePrefix);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}CustomerMachine ON {0}CustomerMachine(Customer_ID ASC)", TableNamePrefix);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        // The index on the brand discount staging table is built only when that
                        // table will actually be filled.
                        if (dsCustomer.Tables.Contains("CustomerBrandMarketPlaceDiscount"))
                        {
                            cmd.CommandText = string.Format("CREATE INDEX IX_{0}CustomerBrandMarketPlaceDiscount ON {0}CustomerBrandMarketPlaceDiscount(Customer_ID ASC)", TableNamePrefix);
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Hands each downloaded table and its staging table name to Common.UpdateData
                    // on this same connection, so the rows land in this connection's TEMP tables.
                    // CustomerMachine is staged without checking that the download contains it.
                    Common.UpdateData(dbProduct, conn, TableNamePrefix + "Customer", dsCustomer.Tables["Customer"]);
                    Common.UpdateData(dbProduct, conn, TableNamePrefix + "CustomerMachine", dsCustomer.Tables["CustomerMachine"]);

                    if (dsCustomer.Tables.Contains("CustomerBrandMarketPlaceDiscount"))
                        Common.UpdateData(dbProduct, conn, TableNamePrefix + "CustomerBrandMarketPlaceDiscount", dsCustomer.Tables["CustomerBrandMarketPlaceDiscount"]);
                    #endregion

                    #region 删除本地表中的旧记录，从TEMP表中插到本地表
                    // All statements go into one batch that runs as a single command in the
                    // transaction. The order matters: old rows are deleted first, staged IDs are
                    // normalised next, and rows are inserted last, so a reinserted row is never
                    // removed by its own delete.
                    StringBuilder sbRun = new StringBuilder();
                    sbRun.AppendLine("DELETE FROM [Customer]");
                    // Both sides are compared through UPPER(RTRIM(...)), so a local "ab01  " and a
                    // downloaded "AB01" count as the same customer and the local row is replaced.
                    sbRun.AppendLine(string.Format(@"WHERE EXISTS (SELECT * FROM [{0}Customer] a WHERE UPPER(RTRIM([Customer].Customer_ID))=UPPER(RTRIM(a.Customer_ID)));", TableNamePrefix));

                    sbRun.AppendLine("DELETE FROM [CustomerMachine]");
                    // Machine links are deleted for every downloaded customer, keyed on
                    // sync_Customer rather than sync_CustomerMachine. A customer downloaded
                    // without machine rows ends up with none locally.
                    sbRun.AppendLine(string.Format(@"WHERE EXISTS (SELECT * FROM [{0}Customer] a WHERE UPPER(RTRIM([CustomerMachine].Customer_ID))=UPPER(RTRIM(a.Customer_ID)));", TableNamePrefix));

                    if (dsCustomer.Tables.Contains("CustomerBrandMarketPlaceDiscount"))
                    {
                        sbRun.AppendLine("DELETE FROM [CustomerBrandMarketPlaceDiscount]");
                        // Brand discounts are deleted only for customers that appear in the
                        // downloaded discount table. A customer whose discounts are absent from
                        // that table keeps its local discount rows.
                        sbRun.AppendLine(string.Format(@"WHERE EXISTS (SELECT * FROM [{0}CustomerBrandMarketPlaceDiscount] a WHERE UPPER(RTRIM([CustomerBrandMarketPlaceDiscount].Customer_ID))=UPPER(RTRIM(a.Customer_ID)));", TableNamePrefix));
                        // Normalises staged IDs before inserting them. The lookup methods below
                        // pass Trim().ToUpper() values and compare them exactly, so stored IDs
                        // must already be upper-case with no trailing spaces.
                        sbRun.AppendFormat("UPDATE [{0}CustomerBrandMarketPlaceDiscount] SET Customer_ID=UPPER(RTRIM(Customer_ID));", TableNamePrefix);
                        sbRun.AppendLine(string.Format("INSERT INTO [CustomerBrandMarketPlaceDiscount](Customer_ID,Brand,Category,Discount) SELECT Customer_ID,Brand,Category,Discount FROM [{0}CustomerBrandMarketPlaceDiscount];", TableNamePrefix));
                    }

                    // The same normalisation for staged customers and machine links. Each UPDATE
                    // ends with ';', so appending without a line break still separates the
                    // statements.
                    sbRun.AppendFormat("UPDATE [{0}Customer] SET Customer_ID=UPPER(RTRIM(Customer_ID));", TableNamePrefix);
                    sbRun.AppendFormat("UPDATE [{0}CustomerMachine] SET Customer_ID=UPPER(RTRIM(Customer_ID));", TableNamePrefix);

                    // Inserts only the shared columns, naming each column in both the target list
                    // and the SELECT. Local columns missing from the download are not set by this
                    // statement.
                    sbRun.AppendFormat("INSERT INTO [Customer] ({0}) SELECT {0} FROM [{1}Customer];", selectColumnString, TableNamePrefix);
                    sbRun.AppendLine(string.Format("INSERT INTO [CustomerMachine](Customer_ID,MachineID) SELECT Customer_ID,MachineID FROM [{0}CustomerMachine];", TableNamePrefix));

                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Runs the whole batch and enlists it in the transaction so it is
                        // committed together with the channel option changes.
                        cmd.CommandText = sbRun.ToString();
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                        #endregion

                        #region 通道优惠 ChannelOption
                        // Existing customer channel options are removed for every downloaded
                        // customer only when the download has a ChannelOptions table. ChannelID
                        // is compared exactly, without UPPER/RTRIM.
                        string sql = string.Format(
                                    @"DELETE FROM [ChannelOptions]
                                    WHERE OptionType='Customer'
                                        AND EXISTS (SELECT * FROM [{0}Customer] a WHERE [ChannelOptions].ChannelID=a.Customer_ID);
                                    ", TableNamePrefix);

                        // When this table is absent, existing local options are kept.
                        if (dsCustomer.Tables.Contains("ChannelOptions"))//防止未升级服务器
                        {
                            cmd.CommandText = sql;
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();

                            // Downloaded channel options are staged in their own TEMP table. They
                            // are then inserted as they are, without filtering on OptionType or on
                            // the downloaded customers. The delete above removes only OptionType
                            // 'Customer' rows.
                            DataTable channelOption = dsCustomer.Tables["ChannelOptions"];
                            // The third format argument is an empty string, so nothing is placed
                            // between TABLE and the table name.
                            cmd.CommandText = string.Format(@"CREATE {0} TABLE {2} '{1}ChannelOptions' (
            'OptionType' VARCHAR,'ChannelID' VARCHAR,'Name' VARCHAR,'Data' VARCHAR
        )", "TEMP", TableNamePrefix, "");
                            cmd.ExecuteNonQuery();
                            Common.UpdateData(dbProduct, conn, TableNamePrefix + "ChannelOptions", channelOption);

                            sql = string.Format(
                                        @"INSERT INTO [ChannelOptions](OptionType,ChannelID,Name,Data)
                                        SELECT OptionType,ChannelID,Name,Data FROM [{0}ChannelOptions];", TableNamePrefix);

                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                        #endregion

                    }
                    // Commits the deletes and inserts as one unit. The TEMP tables are not dropped
                    // here and disappear when the connection closes.
                    trans.Commit();
                }
                #endregion
            }
        }

        #endregion

        #region 获得最大的客户_UpdateTimstamp
        /// <summary>
        /// 获得最大的客户_UpdateTimstamp
        /// </summary>
        /// <returns></returns>
        public long GetMaxCustomerTimestamp()
        {
            // Returns the largest _UpdateTimestamp among local customers. The REAL column value
            // from ExecuteScalar is turned into a long by ConvertService.ConvertToInt64.
            DbProviderFactory dbProduct = Common.NewDbProviderFactory();
            long time = 0;
            using (DbConnection conn = dbProduct.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT MAX(_UpdateTimestamp) FROM Customer";
                    time = ConvertService.ConvertToInt64(cmd.ExecuteScalar());
                }
            }
            return time;
        }
        #endregion

        /// <summary>
        /// Returns every machine row of one customer, ordered by MachineID. The argument is trimmed
        /// and upper-cased to match IDs that WriteCustomer stored normalised. A null argument
        /// throws at Trim.
        /// </summary>
        public DataTable GetCustomerMachine(string customer)
        {
            DbProviderFactory dbProduct = Common.NewDbProviderFactory();

            using (DbConnection conn = dbProduct.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The '?' placeholder is positional, so this single parameter binds to it
                    // regardless of its name.
                    DbParameter cParam = dbProduct.CreateParameter();
                    cParam.Value = customer.Trim().ToUpper();
                    cmd.Parameters.Add(cParam);
                    cmd.CommandText = "SELECT * FROM [CustomerMachine] WHERE Customer_ID=? ORDER BY Customer_ID,MachineID";

                    DbDataAdapter sqlda = dbProduct.CreateDataAdapter();
                    sqlda.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    sqlda.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Returns the local Customer rows whose ID equals the trimmed, upper-cased argument. The
        /// result is an empty table when nothing matches. The price-field methods read only the
        /// first row of this result.
        /// </summary>
        public DataTable GetCustomer(string customer)
        {
            DbProviderFactory dbProduct = Common.NewDbProviderFactory();

            using (DbConnection conn = dbProduct.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter cParam = dbProduct.CreateParameter();
                    cParam.Value = customer.Trim().ToUpper();
                    cmd.Parameters.Add(cParam);
                    cmd.CommandText = "SELECT * FROM [Customer] WHERE Customer_ID=?";

                    DbDataAdapter sqlda = dbProduct.CreateDataAdapter();
                    sqlda.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    sqlda.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 通过客户ID获取缺货调配单据价格类型字段名
        /// </summary>
        /// <param name="customer"></param>
        /// <returns></returns>
        public string GetBalanceDpPriceFieldNameByCustomer(string customer)
        {
            // Maps the customer's BalancePriceType label to the name of a price column. Labels
            // ending in 2 to 12 become "DpPrice2" to "DpPrice12", so "吊牌价7" gives "DpPrice7". No
            // customer, a null value or any other text gives "UnitPrice".
            DataTable dtCustomer = GetCustomer(customer);
            if (dtCustomer.Rows.Count > 0)
            {
                object obj = dtCustomer.Rows[0]["BalancePriceType"];
                if (obj == System.DBNull.Value || obj == null)
                    return "UnitPrice";
                else
                {//字段映射
                    // The cast assumes the column holds text. A non-string value would throw
                    // InvalidCastException instead of falling to the default.
                    switch ((string)obj)
                    {
                        case "吊牌价2":
                            return "DpPrice2";
                        case "吊牌价3":
                            return "DpPrice3";
                        case "吊牌价4":
                            return "DpPrice4";
                        case "吊牌价5":
                            return "DpPrice5";
                        case "吊牌价6":
                            return "DpPrice6";
                        case "吊牌价7":
                            return "DpPrice7";
                        case "吊牌价8":
                            return "DpPrice8";
                        case "吊牌价9":
                            return "DpPrice9";
                        case "吊牌价10":
                            return "DpPrice10";
                        case "吊牌价11":
                            return "DpPrice11";
                        case "吊牌价12":
                            return "DpPrice12";
                        default://0、单价
                            return "UnitPrice";
                    }
                }
            }
            else
                return "UnitPrice";
        }

        /// <summary>
        /// Same mapping as GetBalanceDpPriceFieldNameByCustomer, but read from the DpPriceType
        /// column. An unknown customer or a null value also yields "UnitPrice".
        /// </summary>
        public string GetDpPriceFieldNameByCustomer(string customer)
        {
            DataTable dtCustomer = GetCustomer(customer);
            if (dtCustomer.Rows.Count > 0)
            {
                object obj = dtCustomer.Rows[0]["DpPriceType"];
                if (obj == System.DBNull.Value || obj == null)
                    return "UnitPrice";
                else
                {//字段映射
                    switch ((string)obj)
                    {
                        case "吊牌价2":
                            return "DpPrice2";
                        case "吊牌价3":
                            return "DpPrice3";
                        case "吊牌价4":
                            return "DpPrice4";
                        case "吊牌价5":
                            return "DpPrice5";
                        case "吊牌价6":
                            return "DpPrice6";
                        case "吊牌价7":
                            return "DpPrice7";
                        case "吊牌价8":
                            return "DpPrice8";
                        case "吊牌价9":
                            return "DpPrice9";
                        case "吊牌价10":
                            return "DpPrice10";
                        case "吊牌价11":
                            return "DpPrice11";
                        case "吊牌价12":
                            return "DpPrice12";
                        default://0、单价
                            return "UnitPrice";
                    }

                }
            }
            else
                return "UnitPrice";
        }

        /// <summary>
        /// Applies the DpPriceType mapping to a customer table the caller already holds, avoiding
        /// another query. Only the first row is read. The table must have a DpPriceType column, and
        /// an empty table gives "UnitPrice".
        /// </summary>
        public string GetDpPriceFieldNameByCustomerTable(DataTable dtCustomer)
        {
            if (dtCustomer.Rows.Count > 0)
            {
                object obj = dtCustomer.Rows[0]["DpPriceType"];
                if (obj == System.DBNull.Value || obj == null)
                    return "UnitPrice";
                else
                {//字段映射
                    switch ((string)obj)
                    {
                        case "吊牌价2":
                            return "DpPrice2";
                        case "吊牌价3":
                            return "DpPrice3";
                        case "吊牌价4":
                            return "DpPrice4";
                        case "吊牌价5":
                            return "DpPrice5";
                        case "吊牌价6":
                            return "DpPrice6";
                        case "吊牌价7":
                            return "DpPrice7";
                        case "吊牌价8":
                            return "DpPrice8";
                        case "吊牌价9":
                            return "DpPrice9";
                        case "吊牌价10":
                            return "DpPrice10";
                        case "吊牌价11":
                            return "DpPrice11";
                        case "吊牌价12":
                            return "DpPrice12";
                        default://0、单价
                            return "UnitPrice";
                    }

                }
            }
            else
                return "UnitPrice";
        }

        #region GetCustomerBrandMarketPlaceDiscount 客户品牌折扣
        /// <summary>
        /// 客户品牌折扣
        /// </summary>
        /// <param name="customer"></param>
        /// <returns></returns>
        public DataTable GetCustomerBrandMarketPlaceDiscount(string customer)
        {
            DbProviderFactory dbProduct = Common.NewDbProviderFactory();
            using (DbConnection conn = dbProduct.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter cParam = dbProduct.CreateParameter();
                    cParam.Value = customer.Trim().ToUpper();
                    cmd.Parameters.Add(cParam);

                    cmd.CommandText = "SELECT * FROM [CustomerBrandMarketPlaceDiscount] WHERE Customer_ID=?";

                    DbDataAdapter sqlda = dbProduct.CreateDataAdapter();
                    sqlda.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    sqlda.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the customer's NoSPromoScale, or 0 when no customer matches or the stored value
        /// is NULL.
        /// </summary>
        public decimal GetNoSPromoScale(string customer_id)
        {
            customer_id = customer_id.Trim().ToUpper();
            DbProviderFactory dbProduct = Common.NewDbProviderFactory();
            using (DbConnection conn = dbProduct.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter cParam = dbProduct.CreateParameter();
                    cParam.Value = customer_id;
                    // Unlike the other lookups, this one also normalises the stored column. Rows
                    // saved with trailing spaces or lower case still match, for example a stored
                    // "ab01 " against the argument "AB01".
                    cmd.CommandText = "SELECT NoSPromoScale FROM Customer WHERE UPPER(RTRIM(Customer_ID))=?";
                    cmd.Parameters.Add(cParam);

                    // ExecuteScalar gives null when no row matches and DBNull when the column is
                    // NULL. The value is parsed from its string form, so a stored 0.8 becomes
                    // 0.8m.
                    object oDecimal = cmd.ExecuteScalar();
                    if (oDecimal != DBNull.Value && oDecimal != null)
                        return decimal.Parse(oDecimal.ToString());
                    else
                        return 0;
                }
            }
        }

        /// <summary>
        /// 本地数据库结构升级.
        /// </summary>
        public static void UpdateData()
        {
            DbProviderFactory dbProduct = Common.NewDbProviderFactory();
            using (DbConnection conn = dbProduct.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Adding a column that already exists raises an error. The empty catch
                        // turns that into a no-op so later steps still run.
                        string sql = "ALTER TABLE Customer ADD CheckMinusStockWhenPosDayBalance INTEGER;";
                        cmd.CommandText = string.Format(sql, sql);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try//兼容旧版本
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD SPromoBeforeVip INTEGER;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD IsMall INTEGER;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD NotIntegral INTEGER;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD NotSendMobileMsg INTEGER;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
                //增加会员使用组字段
                if (!new GenericBusiness().ExistsField("Customer", "VipUseGroup"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD VipUseGroup VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                #region 增加自定义字段并重建索引
                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // CREATE INDEX without IF NOT EXISTS fails once the index exists. Each
                        // index is therefore built in its own try, and later runs skip it
                        // silently.
                        string sql = "CREATE INDEX ix_customer_mathod ON Customer(Mathod);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_region ON Customer(Region);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_group ON Customer([Group]);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_city ON Customer([City]);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_province ON Customer([Province]);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_country ON Customer([Country]);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_company_id ON Customer([Company_ID]);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_shops_id ON Customer([Shops_ID]);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "CREATE INDEX ix_customer_shutout ON Customer([ShutOut]);";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD BusinessManGroup VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                // _UpdateTimestamp is added only when missing. GetMaxCustomerTimestamp reads this
                // column, and the staging schema in WriteCustomer includes it.
                if (!new GenericBusiness().ExistsField("Customer", "_UpdateTimestamp"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD _UpdateTimestamp REAL;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                if (!new GenericBusiness().ExistsField("Customer", "repoffice_id"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE Customer ADD repoffice_id VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                #endregion
                try
                {
                    // Here the existence check itself is inside the try, so any failure while
                    // adding PropertyLevel is also swallowed.
                    if (!new GenericBusiness().ExistsField("Customer", "PropertyLevel"))
                    {
                        using (DbCommand cmd = conn.CreateCommand())
                        {
                            string sql = "ALTER TABLE Customer ADD PropertyLevel VARCHAR;";
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 获得店铺客户
        /// </summary>
        /// <param name="userNo"></param>
        /// <param name="customer_ID">填客户时仅返回与该客户同店铺的客户</param>
        /// <param name="shop_ID"></param>
        /// <returns></returns>
        public DataSet GetShopCustomer(string userNo, string customer_ID, string shop_ID)
        {
            // The three arguments are trimmed and upper-cased, and each is dereferenced, so null
            // for any of them throws. An empty customer_ID or shop_ID drops that filter from the
            // query.
            userNo = userNo.Trim().ToUpper();
            customer_ID = customer_ID.Trim().ToUpper();
            shop_ID = shop_ID.Trim().ToUpper();

            // Lists active customers (ShutOut NULL or 0) that the user may edit. The user has a
            // right to a customer when a RightCustEdit row holds that customer's ID or the literal
            // '全部', which admits every customer. Returned columns are right-trimmed.
            string sql = string.Format(
                    @"SELECT RTRIM(a.Customer_ID) Customer_ID,RTRIM(a.Abbrev) Abbrev,RTRIM(a.Shops_ID) Shops_ID,RTRIM(a.Mathod) Mathod
                    FROM Customer a
                    WHERE (a.ShutOut IS NULL OR a.ShutOut=0) 
		                AND EXISTS(SELECT 0 FROM RightCustEdit WHERE UPPER(TRIM(UserNo))=? AND (TRIM(Customer_ID)='全部' OR UPPER(TRIM(Customer_ID))=UPPER(TRIM(a.Customer_ID))))
		                {0}
                        {1}
            ", string.IsNullOrEmpty(customer_ID) ? "" : "AND a.Shops_ID=(SELECT Shops_ID FROM Customer WHERE UPPER(TRIM(Customer_ID))=?)",
                      string.IsNullOrEmpty(shop_ID) ? "" : "AND UPPER(TRIM(a.Shops_ID))=?");

            DbProviderFactory dbProduct = Common.NewDbProviderFactory();

            using (DbConnection conn = dbProduct.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Parameters bind to '?' by position, so they are added in the same order as
                    // the clauses appear in the SQL: user, then customer, then shop, each only
                    // when its clause was included.
                    DbParameter cParam = dbProduct.CreateParameter();
                    cParam.Value = userNo;
                    cmd.Parameters.Add(cParam);

                    if (!string.IsNullOrEmpty(customer_ID))
                    {
                        DbParameter cParam2 = dbProduct.CreateParameter();
                        cParam2.Value = customer_ID;
                        cmd.Parameters.Add(cParam2);
                    }

                    if (!string.IsNullOrEmpty(shop_ID))
                    {
                        DbParameter cParam3 = dbProduct.CreateParameter();
                        cParam3.Value = shop_ID;
                        cmd.Parameters.Add(cParam3);
                    }

                    cmd.CommandText = sql;

                    DbDataAdapter sqlda = dbProduct.CreateDataAdapter();
                    sqlda.SelectCommand = cmd;

                    // Returns the DataSet itself rather than a table. The single query fills its
                    // first table.
                    DataSet ds = new DataSet();
                    sqlda.Fill(ds);
                    return ds;
                }
            }
        }
    }
}
