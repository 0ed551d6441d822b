/*
 * Maintains and queries a local SQLite database. UpdateDatabase brings the schema up to date in a
 * fixed order: it calls each module's table routines, creates dictionary and payment tables,
 * removes duplicate timestamp keys, adds missing columns, runs a plugin hook, then runs the
 * initdata.xml reset and an optional semicolon-separated SQL file. Every method opens its own
 * connection from Common.NewDbProviderFactory and Common.DataBaseName, except the WriteTableToDB
 * overload that works on a caller's connection and transaction. A Generic table is a key/value
 * store through WriteGeneric, GetValue and DeleteGeneric, and ExecInitData uses it to remember
 * which initdata.xml it last ran. Per-customer tables named P, S and MD plus the customer code
 * hold prices, stock and discounts; the stock queries pivot S columns into rows inside
 * connection-scoped temp tables, subtract that day's local sales and attach prices.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Torvoza.Common;
using Torvoza.Core;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvitec.LocalBusiness
{

    /// <summary>
    /// Holds no instance state: each call opens and disposes its own connection, so instances can
    /// be created freely, as ExecInitData does with a fresh one.
    /// </summary>
    public class GenericBusiness
    {
        /// <summary>
        /// 更新本地数据库的时候，可以将升级数据库的sql语句用分号分开放入这里，可以用来为11版本的数据库增加自定义字段
        /// </summary>
        private const string UpdateDatabaseFile = @"\updatedb.sql";

        /// <summary>
        /// 更新本地数据库结构
        /// </summary>
        public void UpdateDatabase()
        {
            // Runs ahead of every module step. An exception from this call, or from any step
            // before the final try block, propagates to the caller and skips all later steps,
            // including the plugin and the SQL file.
            Common.CreateBaseTables();

            //新增销售票价签管理表
            CheckBusiness.CreateGoodsLabelBillTable();

            //新增降价积分比例表
            SPromoEx.CreateSPromoExTable();

            CustomerBusiness.UpdateData();

            // 会员管理操作
            CustomerVip.UpdateTable();
            VipGrade.UpdateTable();
            VIPGradeDiscountBase.UpdateTable();
            VIPGradeIntegralBase.UpdateTable();
            Supply.CreateSupplyTable();

            CheckBusiness.CreateCheckTable();
            CheckBusiness.UpdateTable();
            RetailPaymentBusiness.UpdateTable();
            InnerShopDiscount.UpdateData();
            PdStockBusiness.UpdateTable();
            ChannelOptions.UpdateData();

            //数据库增加供应商编码
            GoodsBusiness.UpdateTable();

            BarcodeBusiness.UpdateTable();

            BuisnessManBusiness.UpdateTable();
            //生产订单表增加商品的供应商编码字段
            Orders.UpdateTable();

            //POS日结表增加是否自动补账字段
            PosDayBalanceBusiness.UpdateTable();

            //创建新的数据字典表
            {
                // Each schema step below opens a fresh connection to the same database file; the
                // connection string is just the file name after "Data Source=". CREATE TABLE IF
                // NOT EXISTS makes these steps do nothing once the table is there, so
                // UpdateDatabase can run repeatedly without failing on them.
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // Both dictionary tables hold a single text column with NOCASE collation,
                        // so equality and sorting on it ignore ASCII letter case, for example
                        // 'Abc' equals 'ABC'.
                        cmd.CommandText = string.Format(@"CREATE TABLE IF NOT EXISTS 'DictBrand' (Brand VARCHAR COLLATE NOCASE)");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = string.Format(@"CREATE TABLE IF NOT EXISTS 'DictMode' (Mode VARCHAR COLLATE NOCASE)");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            //创建本地更新时间记录表
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // The composite primary key over NOCASE columns rejects a second row whose
                        // ModuleID, Customer_ID and Key differ only in ASCII letter case. Values
                        // that differ by surrounding spaces still count as distinct keys, and the
                        // cleanup step below deals with those.
                        cmd.CommandText = string.Format(@"CREATE TABLE IF NOT EXISTS 'UpdateTimeList' (ModuleID VARCHAR COLLATE NOCASE, Customer_ID VARCHAR COLLATE NOCASE, Key VARCHAR COLLATE NOCASE, UpdateTimestamp INTEGER,PRIMARY KEY (ModuleID,Customer_ID,Key))");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            //创建扫码付款数据表
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // The quoted names are ordinary column names, because SQLite accepts
                        // single-quoted identifiers in a column definition. Type words such as
                        // Numeric, Varchar and Datetime only set column affinity in SQLite; they
                        // do not limit what can be stored.
                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS 'CheckAppPay' (CheckID Varchar, erp_secure_key VARCHAR, payment_sn Varchar
                        , order_amount NUMERIC, payment_amount Numeric, coupon_money Numeric
                        , integral_money Numeric, random_money Numeric, payment_mode Varchar, integral Numeric, payment_status Varchar
                        , payment_time Datetime, card_no Varchar, mobile_no Varchar
                        , 'prepaid_value' Numeric, 'prepaid_attachedvalue' Numeric, 'is_market' INTEGER, 'presale_order_no' Varchar, 'pending_amount' Numeric
                        ,'rank_code' Varchar)";

                        cmd.ExecuteNonQuery();
                    }
                }
            }

            //清理主键重复的数据
            StringBuilder strSql = new StringBuilder();
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // The builder is cleared before each use because it is shared between the
                        // duplicate query and every DELETE built in the loop below.
                        strSql.Clear();
                        // Groups keys after trimming and upper-casing, so any group with more than
                        // one row is one logical key stored more than once. Example: rows with Key
                        // 'abc' and 'ABC ' for the same ModuleID and Customer_ID both map to 'ABC'
                        // and form one group with COUNT 2.
                        strSql.AppendLine("SELECT ModuleID,Customer_ID,UPPER(TRIM(KEY)) AS Key");
                        strSql.AppendLine("FROM UpdateTimeList ");
                        strSql.AppendLine("GROUP BY ModuleID,Customer_ID,UPPER(TRIM(KEY))");
                        strSql.AppendLine("HAVING COUNT(1)>1");
                        cmd.CommandText = strSql.ToString();
                        DbDataAdapter adp = fact.CreateDataAdapter();
                        adp.SelectCommand = cmd;
                        DataSet ds = new DataSet();
                        // The adapter fills a disconnected DataSet, so the loop can reuse the same
                        // command object for its DELETEs without disturbing the rows it iterates
                        // over.
                        adp.Fill(ds);

                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                // Each duplicate group is written to the text log with its
                                // ModuleID, Customer_ID and normalised Key before its rows are
                                // deleted.
                                GenericCommon.WriteTextLog(string.Format("KEY重复(ModuleID:{0},Customer_ID:{1},Key:{2})"
                                    , dr["ModuleID"].ToString()
                                    , dr["Customer_ID"].ToString()
                                    , dr["Key"].ToString()));

                                // The DELETE removes every row of the group rather than all but
                                // one, so no timestamp is left for that key afterwards. With the
                                // 'abc' and 'ABC ' example, both rows go.
                                strSql.Clear();
                                strSql.AppendLine("DELETE FROM UpdateTimeList ");
                                strSql.AppendLine("WHERE ModuleID = ?");
                                strSql.AppendLine("AND Customer_ID = ?");
                                strSql.AppendLine("AND UPPER(TRIM(Key)) = ?");

                                cmd.CommandText = strSql.ToString();
                                // Parameters are positional '?' markers, so they must be added in
                                // the order ModuleID, Customer_ID, Key. Clearing first drops the
                                // three values left from the previous iteration.
                                cmd.Parameters.Clear();
                                DbParameter parModule = fact.CreateParameter();
                                parModule.Value = dr["ModuleID"].ToString();
                                cmd.Parameters.Add(parModule);
                                DbParameter parCustomer = fact.CreateParameter();
                                parCustomer.Value = dr["Customer_ID"].ToString();
                                cmd.Parameters.Add(parCustomer);
                                DbParameter parKey = fact.CreateParameter();
                                parKey.Value = dr["Key"].ToString();
                                cmd.Parameters.Add(parKey);
                                cmd.ExecuteNonQuery();
                            }
                        }

                    }
                }
            }

            //设置代码的执行进度 2.0.0.8 开始的指令
            if (!ExistsField("CheckSPromoEx", "ReturnMoney"))
            {
                // SQLite has no ADD COLUMN IF NOT EXISTS, so each column addition is guarded by
                // ExistsField and is skipped on later runs once the column is present. ExistsField
                // compares names case-sensitively, so the name passed must match the table's
                // spelling exactly.
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = string.Format(@"ALTER TABLE CheckSPromoEx ADD ReturnMoney REAL");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            if (!ExistsField("CheckVipAmount", "PayAmount"))
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = string.Format(@"ALTER TABLE CheckVipAmount ADD PayAmount REAL");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // LocalCheckDetail gets its two columns in separate guarded steps, so one can already
            // exist without the other and each is checked and added on its own.
            if (!ExistsField("LocalCheckDetail", "OriginalCheckGoodsID"))
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = string.Format(@"ALTER TABLE LocalCheckDetail ADD OriginalCheckGoodsID VARCHAR");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            if (!ExistsField("LocalCheckDetail", "GoodsSortID"))
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = string.Format(@"ALTER TABLE LocalCheckDetail ADD GoodsSortID INTEGER");
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            //注意：这个方法要尽量靠后，以确保基本的更新都已经完成
            object objPluginFunction = new PluginManager.PluginManager().GetPluginFunction(typeof(IUpdateDB).Name);
            // The plugin is looked up by the interface's simple type name, IUpdateDB. It runs
            // after every built-in schema step above; when no plugin is found the step is skipped.
            if (objPluginFunction != null)
            {
                IUpdateDB plugin = (IUpdateDB)objPluginFunction;
                plugin.UpdateDB();
            }

            // Everything from here on is best effort: any exception from ExecInitData or from
            // reading the SQL file is swallowed. An ExecInitData failure also skips the SQL file
            // entirely.
            try
            {
                //处理初始化数据
                ExecInitData();

                //处理更新数据库的文件
                string sqlFile = Path.GetDirectoryName(Application.ExecutablePath) + UpdateDatabaseFile;
                // A missing file, or one with no text, ends UpdateDatabase at this point; this
                // works here because the file is the last step.
                if (!File.Exists(sqlFile)) return;
                string commands = File.ReadAllText(sqlFile, Encoding.UTF8);
                if (commands.Length == 0) return;
                // Statements are split on every semicolon with no regard to quotes, so a semicolon
                // inside a string literal or trigger body cuts that statement into pieces. The
                // text after a final semicolon, often only whitespace, is also sent as a command
                // of its own.
                string[] cmdlst = commands.Split(';');

                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();

                    // One shared connection runs each piece in turn. A failing piece is ignored
                    // and the rest still run, so on a re-run statements that already took effect,
                    // such as adding an existing column, fail quietly without stopping the others.
                    foreach (string cmdtxt in cmdlst)
                    {
                        try
                        {
                            using (DbCommand cmd = cnn.CreateCommand())
                            {
                                cmd.CommandText = cmdtxt;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch
                        {
                        }
                    }

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 记录键值对
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void WriteGeneric(string key, string value)
        {
            // Deletes any earlier entry for the key and inserts the new one inside one
            // transaction, so both steps are committed together. Key and value are trimmed, and a
            // null key or value throws on Trim. Example: WriteGeneric(" Foo ", "x") stores Foo; a
            // later WriteGeneric("FOO", "y") matches it through UPPER(RTRIM(Key)) and replaces it.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbTransaction tran = cnn.BeginTransaction())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        DbParameter parKey = fact.CreateParameter();
                        DbParameter parValue = fact.CreateParameter();
                        parKey.Value = key.Trim();
                        parValue.Value = value.Trim();
                        cmd.Parameters.Add(parKey);

                        // This DELETE does not look at Key2, so every row with this key is removed
                        // whatever its Key2, including rows written by the three-argument
                        // overload.
                        cmd.CommandText = "DELETE FROM [Generic] WHERE UPPER(RTRIM([Key]))=UPPER(?)";
                        cmd.ExecuteNonQuery();
                        // The value parameter is added only after the DELETE has run, because that
                        // statement has a single marker while the INSERT needs key then value.
                        cmd.Parameters.Add(parValue);
                        cmd.CommandText = "INSERT INTO [Generic] (key,value) VALUES(?,?)";
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 记录键值对
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void WriteGeneric(string key, string key2, string value)
        {
            // Same replace-within-a-transaction as the two-argument form, but the match is on the
            // pair Key and Key2, so entries under the same Key with another Key2 survive.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbTransaction tran = cnn.BeginTransaction())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        DbParameter parKey = fact.CreateParameter();
                        DbParameter parValue = fact.CreateParameter();
                        parKey.Value = key.Trim();
                        parValue.Value = value.Trim();
                        cmd.Parameters.Add(parKey);

                        DbParameter parKey2 = fact.CreateParameter();
                        parKey2.Value = key2.Trim();
                        cmd.Parameters.Add(parKey2);

                        cmd.CommandText = "DELETE FROM [Generic] WHERE UPPER(RTRIM([Key]))=UPPER(?) AND UPPER(RTRIM([Key2]))=UPPER(?)";
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Add(parValue);
                        // With no column list the INSERT fills the table's columns in declared
                        // order, so the Generic table's Key, Key2 and Value columns must come in
                        // that order to line up with the parameters added as key, key2, value.
                        cmd.CommandText = "INSERT INTO [Generic] VALUES(?,?,?)";
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 删除键值对
        /// </summary>
        /// <param name="key"></param>
        /// <param name="key2"></param>
        public void DeleteGeneric(string key, string key2)
        {
            // Removes only the row matching both keys after trimming and upper-casing; a pair that
            // is absent deletes nothing and raises no error.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbTransaction tran = cnn.BeginTransaction())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        DbParameter parKey = fact.CreateParameter();
                        parKey.Value = key.Trim();
                        cmd.Parameters.Add(parKey);

                        DbParameter parKey2 = fact.CreateParameter();
                        parKey2.Value = key2.Trim();
                        cmd.Parameters.Add(parKey2);

                        cmd.CommandText = "DELETE FROM [Generic] WHERE UPPER(RTRIM([Key]))=UPPER(?) AND UPPER(RTRIM([Key2]))=UPPER(?)";
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 读取键值对，返回Value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value2">无此记录时，返回的数据</param>
        /// <returns></returns>
        public object GetValue(string key, object value2)
        {
            // Returns value2 when no row matches or the stored Value is NULL; otherwise it returns
            // the raw object from the provider, and callers convert it themselves, as ExecInitData
            // does with ConvertService.ConvertToString. When several rows share the Key with
            // different Key2 values, ExecuteScalar yields the first row SQLite returns.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter parKey = fact.CreateParameter();
                    parKey.Value = key.Trim();
                    cmd.Parameters.Add(parKey);
                    cmd.CommandText = "SELECT [Value] FROM [Generic] WHERE UPPER(RTRIM([Key]))=UPPER(?)";
                    object obj = cmd.ExecuteScalar();
                    if (obj == DBNull.Value || obj == null) return value2;
                    return obj;
                }
            }
        }

        /// <summary>
        /// 读取键值对，返回Value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="key2"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public object GetValue(string key, string key2, object value2)
        {
            // Looks up one Key and Key2 pair with the same trimming and case rules as
            // WriteGeneric; value2 is returned for a missing row or a NULL Value.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter parKey = fact.CreateParameter();
                    parKey.Value = key.Trim();
                    cmd.Parameters.Add(parKey);
                    DbParameter parKey2 = fact.CreateParameter();
                    parKey2.Value = key2.Trim();
                    cmd.Parameters.Add(parKey2);

                    cmd.CommandText = "SELECT [Value] FROM [Generic] WHERE UPPER(RTRIM([Key]))=UPPER(?) AND UPPER(RTRIM([Key2]))=UPPER(?)";
                    object obj = cmd.ExecuteScalar();
                    if (obj == DBNull.Value || obj == null) return value2;
                    return obj;
                }
            }
        }

        /// <summary>
        /// 获取最长(仅对varchar类型有效)
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static int GetMaxColumnLength(string tableName, string columnName)
        {
            // The table and column names go into brackets as given, so they must be plain
            // identifiers. MAX over an empty table gives NULL, which returns 0; otherwise SQLite's
            // length counts characters, so a column holding 'ab' and 'abcde' returns 5.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT MAX(Length([{0}])) FROM [{1}]", columnName, tableName);
                    object obj = cmd.ExecuteScalar();
                    int len = 0;
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out len);
                    }
                    return len;
                }
            }
        }

        /// <summary>
        /// 商品编码标准化
        /// </summary>
        /// <param name="goods"></param>
        /// <returns></returns>
        public static string GetGoods(string goods)
        {
            // Example: " ab12 " becomes "AB12". ToUpper follows the current culture, and a null
            // argument throws.
            return goods.Trim().ToUpper();
        }

        /// <summary>
        /// Wraps a name as a double-quoted SQL identifier and doubles any embedded double quote, so
        /// P0"1 becomes "P0""1". It is used for the per-customer P, S and MD table names built from
        /// customer codes.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Prepares a value for a quoted literal in a DataTable.Select or RowFilter expression by
        /// doubling single quotes, so O'Neil becomes O''Neil. Convert.ToString turns null and
        /// DBNull into an empty string, which then matches only empty values.
        /// </summary>
        private static string EscapeFilterValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// 将C#的类型转换为Sql的类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string ConvertToSqlType(Type type)
        {
            // Maps by the type's full name in lower case: Int32 and Int64 both become INT, Decimal
            // and Double become FLOAT, and every other type, String, Single and Byte included,
            // falls through to VARCHAR. A null type throws on FullName.
            switch (type.FullName.ToLower())
            {
                case "system.int32":
                case "system.int64":
                    return "INT";
                case "system.boolean":
                    return "BIT";
                case "system.datetime":
                    return "DATETIME";
                case "system.decimal":
                case "system.double":
                    return "FLOAT";
                default:
                    return "VARCHAR";
            }

        }

        /// <summary>
        /// Write a table into database
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="dbTableName"></param>
        public void WriteTableToDB(DataTable dt, string dbTableName, bool overwrite, bool tempTable)
        {
            // The existence check runs on its own connection before this method opens its
            // transaction. A DROP happens only when overwrite is set and the table exists, and any
            // failure of that DROP is ignored.
            bool exists = ExistsTable(dbTableName);
            //开始存储
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbTransaction tran = cnn.BeginTransaction())
                {
                    // With overwrite false an existing table is kept, the CREATE IF NOT EXISTS
                    // below does nothing and the rows are appended. dt's columns must then match
                    // the existing table's count and order, because the INSERT has no column list.
                    if (overwrite & exists)
                    {
                        //如果要覆盖源表的，如果原来有，则把原来的删除
                        try
                        {
                            using (DbCommand cmdda = cnn.CreateCommand())
                            {
                                cmdda.CommandText = "DROP TABLE [" + dbTableName + "]";
                                cmdda.ExecuteNonQuery();
                            }
                        }
                        catch
                        {
                        }
                    }

                    // 生成创建语句
                    StringBuilder sbcreate, sbinsert;
                    sbcreate = new StringBuilder();
                    sbinsert = new StringBuilder();

                    // Builds both lists in one pass over the columns. Example: columns Id (Int32)
                    // and Name (String) give "[Id] INT,[Name] VARCHAR" and "?,?" once the leading
                    // commas are removed.
                    foreach (DataColumn dc in dt.Columns)
                    {
                        sbcreate.AppendFormat(",[{0}] {1}", dc.ColumnName, ConvertToSqlType(dc.DataType));
                        sbinsert.Append(",?");
                    }
                    // dt must have at least one column: with none the builders are empty and
                    // Remove(0, 1) throws.
                    sbcreate.Remove(0, 1);
                    sbinsert.Remove(0, 1);

                    // 新建
                    DbCommand cmd = cnn.CreateCommand();
                    cmd.CommandText = string.Format("CREATE {0} TABLE IF NOT EXISTS [{1}] ({2})", tempTable ? "TEMP" : "", dbTableName, sbcreate);
                    cmd.ExecuteNonQuery();

                    // 开始保存数据
                    DbCommand cmdins = cnn.CreateCommand();
                    cmdins.CommandText = string.Format("INSERT INTO [{0}] VALUES({1})", dbTableName, sbinsert);

                    // Each row gets one parameter per column in column order, and DBNull values go
                    // to the database as NULL. Parameters are cleared per row because the same
                    // command is reused for every row.
                    foreach (DataRow dr in dt.Rows)
                    {
                        cmdins.Parameters.Clear();
                        foreach (DataColumn dc in dt.Columns)
                        {
                            DbParameter par = fact.CreateParameter();
                            par.Value = dr[dc];
                            cmdins.Parameters.Add(par);
                        }
                        cmdins.ExecuteNonQuery();
                    }

                    //提交事务
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 事物处理版
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="tran"></param>
        /// <param name="dbTableName"></param>
        /// <param name="overwrite"></param>
        /// <param name="tempTable"></param>
        public void WriteTableToDB(DbProviderFactory fact, DbConnection cnn, DbTransaction tran, DataTable dt, string dbTableName, bool overwrite, bool tempTable)
        {
            // Works entirely on the caller's connection and transaction and never commits;
            // committing or rolling back is up to the caller. With overwrite the DROP is tried
            // without checking for the table, and a failure such as a missing table is ignored.
            if (overwrite)
            {
                //如果要覆盖源表的，如果原来有，则把原来的删除
                try
                {
                    using (DbCommand cmdda = cnn.CreateCommand())
                    {
                        cmdda.CommandText = "DROP TABLE [" + dbTableName + "]";
                        cmdda.Transaction = tran;
                        cmdda.ExecuteNonQuery();
                    }
                }
                catch
                {
                }
            }

            // 生成创建语句
            StringBuilder sbcreate, sbinsert;
            sbcreate = new StringBuilder();
            sbinsert = new StringBuilder();

            foreach (DataColumn dc in dt.Columns)
            {
                sbcreate.AppendFormat(",[{0}] {1}", dc.ColumnName, ConvertToSqlType(dc.DataType));
                sbinsert.Append(",?");
            }
            sbcreate.Remove(0, 1);
            sbinsert.Remove(0, 1);

            // 新建
            DbCommand cmd = cnn.CreateCommand();
            // Unlike the standalone overload, CREATE has no IF NOT EXISTS, so with overwrite false
            // and an existing table this statement throws. With tempTable true the table is a
            // SQLite TEMP table, visible only on the caller's connection and gone when it closes.
            cmd.CommandText = string.Format("CREATE {0} TABLE [{1}] ({2})", tempTable ? "TEMP" : "", dbTableName, sbcreate);
            cmd.Transaction = tran;
            cmd.ExecuteNonQuery();

            // 开始保存数据
            DbCommand cmdins = cnn.CreateCommand();
            cmdins.CommandText = string.Format("INSERT INTO [{0}] VALUES({1})", dbTableName, sbinsert);

            foreach (DataRow dr in dt.Rows)
            {
                cmdins.Parameters.Clear();
                foreach (DataColumn dc in dt.Columns)
                {
                    DbParameter par = fact.CreateParameter();
                    par.Value = dr[dc];
                    cmdins.Parameters.Add(par);
                }
                // Every command here is bound to tran explicitly, which keeps the inserts inside
                // the caller's transaction.
                cmdins.Transaction = tran;
                cmdins.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 表转换到数据库，如果表名存在，则覆盖
        /// </summary>
        /// <param name="dt">表</param>
        /// <param name="dbTableName">数据库表名，如果已经存在，则删除旧的表，再生成新的</param>
        public void WriteTableToDB(DataTable dt, string dbTableName, bool overwrite)
        {
            // Convenience overload that always writes a permanent table.
            this.WriteTableToDB(dt, dbTableName, overwrite, false);
        }

        /// <summary>
        /// 表转换到数据库，如果表名存在，则覆盖
        /// </summary>
        /// <param name="dt">表</param>
        /// <param name="dbTableName">数据库表名，如果已经存在，则删除旧的表，再生成新的</param>
        public void WriteTableToDB(DataTable dt, string dbTableName)
        {
            // Convenience overload that always drops and recreates the table, discarding its old
            // rows and columns.
            this.WriteTableToDB(dt, dbTableName, true);
        }
 
        /// <summary>
        /// 是否已存在表名
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool ExistsTable(string tableName)
        {
            // Both sides are upper-cased, so 'goods' finds a table named Goods, and surrounding
            // spaces in the argument are trimmed. Only entries of type 'table' in sqlite_master
            // count, so views and TEMP tables, which SQLite lists in sqlite_temp_master, are not
            // found.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter parTableName = fact.CreateParameter();
                    parTableName.Value = tableName.Trim().ToUpper();
                    cmd.Parameters.Add(parTableName);
                    cmd.CommandText = "SELECT COUNT(0) FROM [sqlite_master] WHERE type='table' AND UPPER(name)=?";
                    object res = cmd.ExecuteScalar();
                    int count = 0;
                    int.TryParse(res.ToString(), out count);
                    return count >= 1;
                }
            }
        }

        /// <summary>
        /// 验证表内是否存在相应字段
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="fieldName">字段名</param>
        /// <returns></returns>
        public bool ExistsField(string tableName, string fieldName)
        {
            StringBuilder strSql = new StringBuilder();
            // A missing table returns false before any query is made. Otherwise LIMIT 0 returns no
            // rows but still gives the adapter the full column list, which is scanned with an
            // ordinal, case-sensitive Equals, so 'payamount' does not match 'PayAmount'.
            if (!ExistsTable(tableName))
            {
                return false;
            }
            else
            {
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = string.Format(@"select * from [{0}] limit 0", tableName);

                        cmd.CommandText = sql;
                        DbDataAdapter adp = fact.CreateDataAdapter();
                        adp.SelectCommand = cmd;
                        DataTable dt = new DataTable();
                        adp.Fill(dt);

                        foreach (DataColumn column in dt.Columns)
                        {
                            if (column.ColumnName.Equals(fieldName))
                            {
                                return true;
                            }
                        }
                    };
                    return false;
                }
            }
        }

        /// <summary>
        /// 获取某个商品在客户端的价格
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="goods"></param>
        /// <returns></returns>
        public DataTable GetGoodsPriceByCustomer(string customer, string goods)
        {
            // Prices live in a per-customer table named P plus the trimmed customer code. Null is
            // returned when that table does not exist, and an empty table when the goods has no
            // row in it.
            customer = customer.Trim();
            if (!ExistsTable("P" + customer)) return null;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter par = fact.CreateParameter();
                    par.Value = goods.Trim().ToUpper();
                    cmd.Parameters.Add(par);
                    //查询的时候允许查询编码前有空格的
                    par = fact.CreateParameter();
                    // The second parameter pads the code with spaces to 15 characters so rows
                    // stored in a fixed-width field also match: 'AB12' is tried as 'AB12' and as
                    // 'AB12' followed by 11 spaces. Codes of 15 characters or more give the same
                    // value twice. Goods_No is compared without UPPER here, so stored codes must
                    // be upper case to match.
                    par.Value = goods.Trim().ToUpper().PadRight(15, ' ');
                    cmd.Parameters.Add(par);

                    cmd.CommandText = "SELECT * FROM " + QuoteIdentifier("P" + customer) + " WHERE (Goods_No=? Or Goods_No=?)";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取某个商品在客户端的价格(查询不到某个对应的码返回0)
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="goods"></param>
        /// <param name="colorId"></param>
        /// <param name="goodsLong"></param>
        /// <param name="goodsSize"></param>
        /// <returns></returns>
        public DataTable GetGoodsPriceByCustomer(string customer, string goods, string colorId, string goodsLong, string goodsSize)
        {
            // Narrows the customer's price rows to a single row, trying broader matches step by
            // step and keeping the first row of the first step that finds any.
            DataTable data = GetGoodsPriceByCustomer(customer, goods);
            if (data == null) return null;

            DataRow[] drs;

            // Example with colorId '01', goodsLong 'A' and goodsSize 'M': first ColorID='01' AND
            // Long='A' AND Size='M'; if nothing matches, a row for colour 01 with an empty Size
            // and any Long; if still nothing, a row with empty ColorID and Size, one not tied to
            // colour or size.
            drs = data.Select(string.Format("ColorID='{0}' AND Long='{1}' AND Size='{2}'", EscapeFilterValue(colorId), EscapeFilterValue(goodsLong), EscapeFilterValue(goodsSize)));
            if (drs.Length == 0)
            {
                drs = data.Select(string.Format("ColorID='{0}' AND Size=''", EscapeFilterValue(colorId)));
                if (drs.Length == 0)
                {
                    drs = data.Select("ColorID='' AND Size=''");
                    // No step matched, so an empty table with the same columns is returned rather
                    // than null; callers can tell a missing P table (null) from a missing price
                    // (no rows).
                    if (drs.Length == 0) return data.Clone();
                }
            }
            // Clone copies only the schema; the chosen row's values are added as a new row, so the
            // result holds a copy and not the queried row itself.
            DataTable dt = data.Clone();
            dt.Rows.Add(drs[0].ItemArray);

            return dt;

        }

        /// <summary>
        /// 获取商品的库存(条码相同)
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="goods"></param>
        /// <returns></returns>
        public DataTable GetGoodsStockByCustomer(string customer, string goods)
        {
            // The stock table is S plus the customer code exactly as given, with no trimming here,
            // though ExistsTable trims for its own check. Goods_No is right-trimmed and
            // upper-cased on the table side, so a stored 'ab12  ' matches a request for ' AB12'.
            if (!ExistsTable("S" + customer)) return null;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter par = fact.CreateParameter();
                    par.Value = goods.Trim().ToUpper();
                    cmd.Parameters.Add(par);

                    cmd.CommandText = "SELECT * FROM " + QuoteIdentifier("S" + customer) + " WHERE UPPER(RTRIM(Goods_No))=?";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取客户端商品库存(库存，价格，型号等一次性返回)
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="goodsNo"></param>
        /// <returns></returns>
        public DataTable GetCustomerStockByGoods(string user, string customerId, string goodsNo, DateTime date)
        {
            // Builds one row per colour, length and size of a single goods for a customer:
            // quantity from the S table minus that day's local sales, plus the goods name,
            // customer abbreviation and two prices. Returns null when the S table is missing or
            // the goods fails IsExistGoods.
            if (!ExistsTable("S" + customerId)) return null;
            customerId = customerId.Trim().ToUpper();
            goodsNo = goodsNo.Trim().ToUpper();

            GoodsBusiness goodsb = new GoodsBusiness();
            // tbGoods.Rows[0] is read below without a row-count check, so it depends on
            // IsExistGoods having found the goods first.
            if (!goodsb.IsExistGoods(user, goodsNo)) return null;
            DataTable tbGoods = goodsb.GetGoods(goodsNo);
            CustomerBusiness custb = new CustomerBusiness();
            DataTable tbCustomer = custb.GetCustomer(customerId);

            //注意，如果是null时，对应的地区编码也保留为NULL
            string customerAbbrev = string.Empty;
            // An empty customer table or a DBNull Abbrev both leave the abbreviation as an empty
            // string.
            if (tbCustomer.Rows.Count >= 1)
            {
                object custAbbrev = tbCustomer.Rows[0]["Abbrev"];
                if (custAbbrev != DBNull.Value && custAbbrev != null) customerAbbrev = custAbbrev.ToString().Trim();
            }
            // The customer's record decides which Goods column holds its DpPrice; a value there
            // that cannot be parsed leaves DpPrice at 0.
            string dpPricefield = custb.GetDpPriceFieldNameByCustomerTable(tbCustomer);
            decimal dpPrice = 0.0M;
            object obj1 = tbGoods.Rows[0][dpPricefield];
            if (obj1 != DBNull.Value && obj1 != null)
            {
                decimal.TryParse(obj1.ToString(), out dpPrice);
            }
            // RetailPrice starts as DpPrice and is then replaced: by the P table's UnitPrice when
            // that table exists, otherwise by SPromoEx7's retail price for the date. A P table
            // without a row for the goods keeps DpPrice, while a UnitPrice that cannot be parsed
            // gives 0, because TryParse zeroes its out argument.
            decimal retailPrice = dpPrice;
            //生成型号SIZE列表
            DictSizeBusiness dictsize = new DictSizeBusiness();
            // The largest number of size slots as reported by DictSizeBusiness; it is capped
            // further down by the S table's actual number of size columns.
            int maxSizeCount = dictsize.GetMaxSizeCount();

            //型号定义
            DataTable tbGoodsSize = new GoodsBusiness().GetGoodsSize(goodsNo);

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                if (ExistsTable("P" + customerId))
                {
                    using (DbCommand cmda = cnn.CreateCommand())
                    {
                        cmda.CommandText = "SELECT UnitPrice FROM " + QuoteIdentifier("P" + customerId) + " WHERE UPPER(RTRIM(Goods_No))=?";
                        DbParameter pa = fact.CreateParameter();
                        pa.Value = goodsNo;
                        cmda.Parameters.Add(pa);
                        object o2 = cmda.ExecuteScalar();
                        if (o2 != DBNull.Value && o2 != null)
                        {
                            decimal.TryParse(o2.ToString(), out retailPrice);
                        }
                    }
                }
                else
                {
                    //没有客户定制价格时取零售价
                    DataTable dtt = SPromoEx7.GetGoodsRetailPrice(date.Date, customerId, goodsNo, string.Empty);
                    // A null result or an empty table leaves RetailPrice at DpPrice.
                    if (dtt != null)
                    {
                        if (dtt.Rows.Count > 0)
                        {
                            retailPrice = ConvertService.ConvertToDecimal(dtt.Rows[0]["RetailPrice"]);
                        }
                    }
                }

                DataTable tbSize = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    //获取S表的最大长度
                    cmd.CommandText = "SELECT * FROM " + QuoteIdentifier("S" + customerId) + " WHERE 1=2";
                    // The query has WHERE 1=2, so it returns no rows but the S table's schema,
                    // which is used only to count its columns.
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    tbSize = ds.Tables[0];
                    if (tbSize == null) return null;
                    // Four columns are fixed (Goods_No, ColorID, Long, Total) and the rest are S1,
                    // S2 and so on. Example: 14 columns leave 10 size slots; if the dictionary
                    // reports 12, the loop still stops at S10 and never names a column that is not
                    // there.
                    if (tbSize.Columns.Count - 4 < maxSizeCount) maxSizeCount = tbSize.Columns.Count - 4;       //4表示系统字段 Goods_No,ColorId,Long,Total

                    // The TEMP tables belong to this freshly opened connection, so they cannot
                    // exist yet and are dropped when the connection is disposed; that is why
                    // CREATE needs no IF NOT EXISTS and nothing drops them. SizeIndex is never
                    // filled and stays NULL.
                    cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}Stock' (
        [Goods_No] VARCHAR(50) NULL 
        ,[ColorID] VARCHAR(50) NULL
        ,[Long] VARCHAR(50) NULL 
        ,[Size] VARCHAR(50) NULL 
        ,[Quantity] INT NULL 
        ,[SizeIndex] INT NULL 
        )", "TEMP", "tmp_");
                    cmd.ExecuteNonQuery();

                    //按行转换成列
                    int i = 1;
                    DataRow[] drSizes;
                    string sizeValue;

                    // Each pass turns one size column into rows. The goods' size definition gives
                    // the label for slot S{i}, and a slot without a definition is skipped.
                    // Example: S2 labelled 'M' and an S-table row (AB12, 01, '', S2=5) produce the
                    // temp row (AB12, 01, '', M, 5).
                    while (i <= maxSizeCount)
                    {
                        drSizes = tbGoodsSize.Select(string.Format("FieldName='S{0}'", i));
                        if (drSizes.Length == 0)
                        {
                            i++;
                            continue;
                        }
                        sizeValue = drSizes[0]["Size"].ToString();
                        // The size label and goods code go in as parameters, while the column name
                        // S{i} is formatted into the text, since a column name cannot be a
                        // parameter.
                        cmd.CommandText = string.Format(@"INSERT INTO [{0}Stock](Goods_No,ColorID,[Long],[Size],Quantity)
                                SELECT UPPER(RTRIM(Goods_No)),UPPER(RTRIM(ColorID)),UPPER(RTRIM([Long])),?,[S{1}] FROM {2} WHERE UPPER(RTRIM(Goods_No))=?", "tmp_"
                            , i, QuoteIdentifier("S" + customerId));
                        cmd.Parameters.Clear();
                        DbParameter parSize = fact.CreateParameter();
                        parSize.Value = sizeValue.Trim();
                        cmd.Parameters.Add(parSize);
                        DbParameter par = fact.CreateParameter();
                        par.Value = goodsNo;
                        cmd.Parameters.Add(par);
                        cmd.ExecuteNonQuery();
                        i++;
                    }

                    //加入临时销售的商品
                    cmd.CommandText = string.Format(@"INSERT INTO [{0}Stock](Goods_No,ColorID,[Long],[Size],Quantity)
                                SELECT UPPER(RTRIM(b.GoodsId)),UPPER(RTRIM(b.ColorID)),UPPER(RTRIM(b.[GoodsLong])),UPPER(RTRIM(b.[GoodsSize])),(-1)*Quantity FROM LocalCheck a
                                INNER JOIN LocalCheckDetail b ON a.CheckID=b.CheckID
                                WHERE UPPER(RTRIM(a.Customer_ID))=? AND strftime('%Y-%m-%d',a.CheckDate)=? AND UPPER(RTRIM(GoodsId))=?", "tmp_");
                    // Local sales of the goods for this customer on the given calendar day are
                    // inserted with negated quantities, so the final SUM nets them off the stock:
                    // stock 5 and a sale of 2 in size M give 3. CheckDate is reduced to YYYY-MM-DD
                    // by strftime and compared with the date formatted the same way.
                    cmd.Parameters.Clear();
                    DbParameter par2 = fact.CreateParameter();
                    par2.Value = customerId;
                    cmd.Parameters.Add(par2);
                    DbParameter par3 = fact.CreateParameter();
                    par3.Value = date.ToString("yyyy-MM-dd");
                    cmd.Parameters.Add(par3);
                    DbParameter par4 = fact.CreateParameter();
                    par4.Value = goodsNo;
                    cmd.Parameters.Add(par4);
                    cmd.ExecuteNonQuery();

                    // Colour names for this goods: a goods-specific name from DictGoodsColor wins,
                    // otherwise the general DictColor name, and a colour with neither gets NULL.
                    cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}DictGoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL , 'Color' VARCHAR COLLATE NOCASE );", "TEMP", "tmp_");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = string.Format(@"INSERT INTO [{0}DictGoodsColor](Goods_No,ColorID,Color)
                                SELECT ?,UPPER(RTRIM(gc.ColorID)),UPPER(RTRIM(CASE WHEN b.Color IS NULL THEN clr.Color ELSE b.Color END)) 
                                FROM GoodsColor gc
                                LEFT JOIN DictGoodsColor b ON rtrim(gc.ColorID)=rtrim(b.ColorID) 
                                        AND rtrim(gc.Goods_No)= rtrim(b.Goods_No)
                                LEFT JOIN DictColor clr ON rtrim(gc.ColorID)=rtrim(clr.ColorID)
                                WHERE UPPER(RTRIM(gc.Goods_No))=?", "tmp_");
                    cmd.Parameters.Clear();
                    DbParameter parGoodsNo = fact.CreateParameter();
                    parGoodsNo.Value = goodsNo;
                    cmd.Parameters.Add(parGoodsNo);
                    // The same goods code fills both the inserted Goods_No and the WHERE filter,
                    // hence two parameters with one value.
                    DbParameter par5 = fact.CreateParameter();
                    par5.Value = goodsNo;
                    cmd.Parameters.Add(par5);
                    cmd.ExecuteNonQuery();

                    // Groups the temp rows so stock and negated sales for one colour, length and
                    // size add up into one Quantity. Customer id, abbreviation and goods name come
                    // in as parameters; both prices are written into the SQL text with the
                    // invariant culture, so 12.5 always appears as 12.5 and never with a comma.
                    // The temp table prefix is the {5} argument.
                    cmd.CommandText = string.Format(@"SELECT ? CustomerId,? CustomerAbbrev,a.Goods_No GoodsId
                            ,? GoodsName,a.ColorID,gc.Color ColorName,a.[Long] GoodsLong,a.[Size] GoodsSize,a.[SizeIndex],SUM(a.Quantity) Quantity
                            ,{3} DpPrice,{4} RetailPrice
                            FROM [{5}Stock] a
                            LEFT JOIN Customer ct ON ct.Customer_ID='{4}'
                            LEFT JOIN [{5}DictGoodsColor] gc ON gc.ColorID=a.ColorID 
                            GROUP BY ct.Customer_ID,ct.Abbrev,a.Goods_No,a.ColorID,a.[Long],a.[Size],a.[SizeIndex],gc.Color", customerId, customerAbbrev, tbGoods.Rows[0]["Goods_Name"]
                        , dpPrice.ToString(CultureInfo.InvariantCulture), retailPrice.ToString(CultureInfo.InvariantCulture), "tmp_", customerId);
                    cmd.Parameters.Clear();
                    DbParameter parCustomer = fact.CreateParameter();
                    parCustomer.Value = customerId;
                    cmd.Parameters.Add(parCustomer);
                    DbParameter parAbbrev = fact.CreateParameter();
                    parAbbrev.Value = customerAbbrev;
                    cmd.Parameters.Add(parAbbrev);
                    DbParameter parGoodsName = fact.CreateParameter();
                    parGoodsName.Value = tbGoods.Rows[0]["Goods_Name"].ToString();
                    cmd.Parameters.Add(parGoodsName);
                    DbDataAdapter adp2 = fact.CreateDataAdapter();
                    adp2.SelectCommand = cmd;
                    DataSet ds2 = new DataSet();
                    adp2.Fill(ds2);

                    return ds2.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取客户端商品库存(库存，价格，型号等一次性返回)
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="goodsNo"></param>
        /// <returns></returns>
        public DataTable GetCustomerStockByBarcode(string user, string customerId, string barcode, DateTime date)
        {
            // Resolves the barcode to a goods, builds that goods' full stock, then deletes every
            // row that differs in goods, colour, length or size, leaving only the barcode's
            // combination, or no rows when that combination has no stock row.
            DataTable tbBarcode = new BarcodeBusiness().GetBarcode(barcode);
            if (tbBarcode == null || tbBarcode.Rows.Count <= 0) return null;
            // Goods_No from the barcode row is passed on untrimmed; GetCustomerStockByGoods trims
            // and upper-cases it itself.
            string goodsNo = tbBarcode.Rows[0]["Goods_No"].ToString();

            DataTable tbStock = GetCustomerStockByGoods(user, customerId, goodsNo, date);
            if (tbStock == null) return null;

            //仅保留条码商品的颜色SIZE及组号
            DataRow[] drs = tbStock.Select(string.Format("GoodsId<>'{0}' OR ColorID<>'{1}' OR GoodsLong<>'{2}' OR GoodsSize<>'{3}'"
                , EscapeFilterValue(goodsNo), EscapeFilterValue(tbBarcode.Rows[0]["ColorId"]), EscapeFilterValue(tbBarcode.Rows[0]["Long"]), EscapeFilterValue(tbBarcode.Rows[0]["Size"])));

            // Filled rows are Unchanged, so Delete only marks them Deleted and AcceptChanges then
            // removes them. Select returned a separate array, so deleting rows does not disturb
            // the loop.
            int len = drs.Length;
            for (int i = len - 1; i >= 0; i--)
            {
                drs[i].Delete();
            }
            tbStock.AcceptChanges();

            return tbStock;
        }

        /// <summary>
        /// 获取客户端商品库存(库存，价格，型号等一次性返回)
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="goodsNo"></param>
        /// <returns></returns>
        public DataTable GetCustomerStockByBarcode(string user, string customerId, string barcode, DateTime date, bool QueryGoodsStockByBarcode)
        {
            // Same lookup as the overload above, but with QueryGoodsStockByBarcode true the whole
            // goods' stock is returned and the barcode only serves to find the goods code.
            DataTable tbBarcode = new BarcodeBusiness().GetBarcode(barcode);
            if (tbBarcode == null || tbBarcode.Rows.Count <= 0) return null;
            string goodsNo = tbBarcode.Rows[0]["Goods_No"].ToString();

            DataTable tbStock = GetCustomerStockByGoods(user, customerId, goodsNo, date);
            if (tbStock == null) return null;

            //仅保留条码商品的颜色SIZE及组号
            if (!QueryGoodsStockByBarcode)
            {
                // Keeps a row only when goods, colour, length and size all equal the barcode's
                // values. A DBNull barcode field becomes an empty string through
                // EscapeFilterValue, so it matches only rows holding an empty value.
                DataRow[] drs = tbStock.Select(string.Format("GoodsId<>'{0}' OR ColorID<>'{1}' OR GoodsLong<>'{2}' OR GoodsSize<>'{3}'"
                    , EscapeFilterValue(goodsNo), EscapeFilterValue(tbBarcode.Rows[0]["ColorId"]), EscapeFilterValue(tbBarcode.Rows[0]["Long"]), EscapeFilterValue(tbBarcode.Rows[0]["Size"])));

                int len = drs.Length;
                for (int i = len - 1; i >= 0; i--)
                {
                    drs[i].Delete();
                }
                tbStock.AcceptChanges();
            }

            return tbStock;
        }

        /// <summary>
        /// 获取客户端商品库存，按照全码模糊匹配获取(暂时停用)
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="goodsNo"></param>
        /// <returns></returns>
        public DataTable GetCustomerStock(string user, string customerId, string goodsNo, string colorID, string glong, string gsize, DateTime date)
        {
            // Filters the fuzzy result in memory. The leading 1=1 lets each optional clause start
            // with AND, and an empty or null argument drops its clause. Example: colorID '01',
            // glong '' and gsize 'M' give 1=1 AND ColorID='01' AND GoodsSize='M'.
            DataTable temp = GetCustomerStockByFuzzyGoods(user, customerId, goodsNo, date);
            if (temp == null) return null;

            DataView dv = new DataView(temp);
            StringBuilder sb = new StringBuilder();
            sb.Append("1=1");
            if (!string.IsNullOrEmpty(colorID)) sb.AppendFormat(" AND ColorID='{0}'", EscapeFilterValue(colorID));
            if (!string.IsNullOrEmpty(glong)) sb.AppendFormat(" AND GoodsLong='{0}'", EscapeFilterValue(glong));
            if (!string.IsNullOrEmpty(gsize)) sb.AppendFormat(" AND GoodsSize='{0}'", EscapeFilterValue(gsize));

            dv.RowFilter = sb.ToString();
            // ToTable copies the visible rows into a new table and leaves temp unchanged.
            return dv.ToTable();
        }

        /// <summary>
        /// 获取客户端商品库存(库存，价格，型号等一次性返回)，按照全码模糊匹配获取(暂时停用)
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="goodsNo"></param>
        /// <returns></returns>
        public DataTable GetCustomerStockByFuzzyGoods(string user, string customerId, string goodsNo, DateTime date)
        {
            // Works like GetCustomerStockByGoods but for every goods whose code contains goodsNo
            // as a substring, each with its own name, size labels and prices taken from joins.
            // SQLite's LIKE ignores ASCII case by default, so 'ab1' matches 'AB12' and 'XAB1', and
            // a '%' or '_' inside goodsNo acts as a wildcard.
            if (!ExistsTable("S" + customerId)) return null;

            CustomerBusiness custb = new CustomerBusiness();
            DataTable tbCustomer = custb.GetCustomer(customerId);

            //注意，如果是null时，对应的地区编码也保留为NULL
            string customerAbbrev = string.Empty;
            if (tbCustomer.Rows.Count >= 1)
            {
                object custAbbrev = tbCustomer.Rows[0]["Abbrev"];
                if (custAbbrev != DBNull.Value && custAbbrev != null) customerAbbrev = custAbbrev.ToString().Trim();
            }
            string dpPricefield = custb.GetDpPriceFieldNameByCustomerTable(tbCustomer);

            // Checked once up front; it chooses between the two final queries and decides whether
            // retail prices are looked up row by row afterwards.
            bool ExistRetailPriceTable = ExistsTable("P" + customerId);

            //生成型号SIZE列表
            DictSizeBusiness dictsize = new DictSizeBusiness();
            int maxSizeCount = dictsize.GetMaxSizeCount();

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                DataTable tbSize = null;
                DataTable tbPriceOfCustomer = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    //获取S表的最大长度
                    cmd.CommandText = "SELECT * FROM " + QuoteIdentifier("S" + customerId) + " WHERE 1=2";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    tbSize = ds.Tables[0];
                    if (tbSize == null) return null;
                    // Same cap as in GetCustomerStockByGoods: the four fixed columns are
                    // subtracted so the loop never goes past the last S column.
                    if (tbSize.Columns.Count - 4 < maxSizeCount) maxSizeCount = tbSize.Columns.Count - 4;       //4表示系统字段 Goods_No,ColorId,Long,Total

                    cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}Stock' (
        [Goods_No] VARCHAR(50) NULL 
        ,[ColorID] VARCHAR(50) NULL
        ,[Long] VARCHAR(50) NULL 
        ,[Size] VARCHAR(50) NULL 
        ,[Quantity] INT NULL 
        ,[SizeIndex] INT NULL 
        )", "TEMP", "tmp_");
                    cmd.ExecuteNonQuery();

                    // Here the day's sales go in before the stock rows; the order does not matter,
                    // because the final query sums both.
                    cmd.CommandText = string.Format(@"INSERT INTO [{0}Stock](Goods_No,ColorID,[Long],[Size],Quantity)
                                SELECT UPPER(RTRIM(b.GoodsId)),UPPER(RTRIM(b.ColorID)),UPPER(RTRIM(b.[GoodsLong])),UPPER(RTRIM(b.[GoodsSize])),(-1)*Quantity FROM LocalCheck a
                                INNER JOIN LocalCheckDetail b ON a.CheckID=b.CheckID
                                WHERE UPPER(RTRIM(a.Customer_ID))=? AND strftime('%Y-%m-%d',a.CheckDate)=? AND b.GoodsId LIKE '%'||?||'%'", "tmp_");
                    DbParameter par2 = fact.CreateParameter();
                    par2.Value = customerId;
                    cmd.Parameters.Add(par2);
                    DbParameter par3 = fact.CreateParameter();
                    par3.Value = date.ToString("yyyy-MM-dd");
                    cmd.Parameters.Add(par3);
                    DbParameter par4 = fact.CreateParameter();
                    par4.Value = goodsNo;
                    cmd.Parameters.Add(par4);
                    cmd.ExecuteNonQuery();

                    //按行转换成列
                    int i = 1;
                    while (i <= maxSizeCount)
                    {
                        // Size labels are resolved per goods: the S row's goods is joined to Goods
                        // for its Size_Class and then to the DictSize entry whose FieldName is
                        // S{i}, so a goods whose class has no S{i} entry adds no rows for that
                        // slot. Each pass uses a fresh builder for that slot's INSERT.
                        StringBuilder sbStringBuilder = new StringBuilder();
                        sbStringBuilder.AppendFormat(@"INSERT INTO [{0}Stock](Goods_No,ColorID,[Long],[Size],Quantity)", "tmp_");
                        sbStringBuilder.AppendLine();
                        sbStringBuilder.AppendFormat(@"SELECT UPPER(RTRIM(a.Goods_No)),UPPER(RTRIM(a.ColorID)),UPPER(RTRIM(a.[Long])),UPPER(RTRIM(s.[Size])),[S{0}] FROM {1} a", i, QuoteIdentifier("S" + customerId));
                        sbStringBuilder.AppendLine();
                        sbStringBuilder.AppendLine("INNER JOIN Goods g ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(g.Goods_No))");
                        sbStringBuilder.AppendLine("INNER JOIN DictSize s ON UPPER(RTRIM(g.Size_Class))=UPPER(RTRIM(s.Size_Class))");
                        sbStringBuilder.AppendFormat("AND UPPER(RTRIM(s.FieldName))='S{0}'", i);
                        sbStringBuilder.AppendLine();
                        sbStringBuilder.Append("WHERE a.Goods_No LIKE '%'||?||'%'");
                        cmd.CommandText = sbStringBuilder.ToString();
                        cmd.Parameters.Clear();
                        DbParameter parLike = fact.CreateParameter();
                        parLike.Value = goodsNo;
                        cmd.Parameters.Add(parLike);
                        cmd.ExecuteNonQuery();
                        i++;
                    }

                    // This colour table keeps each row's own Goods_No, since several goods can
                    // match the substring; the final join therefore matches on both goods and
                    // colour.
                    cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}DictGoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL , 'Color' VARCHAR COLLATE NOCASE );", "TEMP", "tmp_");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = string.Format(@"INSERT INTO [{0}DictGoodsColor](Goods_No,ColorID,Color)
                                SELECT UPPER(RTRIM(gc.Goods_No)),UPPER(RTRIM(gc.ColorID)),UPPER(RTRIM(CASE WHEN b.Color IS NULL THEN clr.Color ELSE b.Color END)) 
                                FROM GoodsColor gc
                                LEFT JOIN DictGoodsColor b ON rtrim(gc.ColorID)=rtrim(b.ColorID) 
                                        AND rtrim(gc.Goods_No)= rtrim(b.Goods_No)
                                LEFT JOIN DictColor clr ON rtrim(gc.ColorID)=rtrim(clr.ColorID)
                                WHERE gc.Goods_No LIKE '%'||?||'%'", "tmp_");
                    cmd.Parameters.Clear();
                    DbParameter parColorLike = fact.CreateParameter();
                    parColorLike.Value = goodsNo;
                    cmd.Parameters.Add(parColorLike);
                    cmd.ExecuteNonQuery();

                    // With a P table, RetailPrice is the joined UnitPrice and is NULL for goods
                    // missing from it. Without one, DpPrice is repeated as RetailPrice and
                    // replaced after the query. The DpPrice column name is formatted into the SQL
                    // from the customer's configuration.
                    if (ExistRetailPriceTable)
                    {
                        cmd.CommandText = string.Format(@"SELECT ? CustomerId,? CustomerAbbrev,a.Goods_No GoodsId
                            ,g.Goods_Name GoodsName,a.ColorID,gc.Color ColorName,a.[Long] GoodsLong,a.[Size] GoodsSize,a.[SizeIndex],SUM(a.Quantity) Quantity
                            ,g.{2} DpPrice,p.UnitPrice RetailPrice
                            FROM [{3}Stock] a
                            LEFT JOIN Goods g ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(g.Goods_No))
                            LEFT JOIN Customer ct ON ct.Customer_ID=?
                            LEFT JOIN [{3}DictGoodsColor] gc ON gc.ColorID=a.ColorID AND a.Goods_No=gc.Goods_No   
                            LEFT JOIN {4} p ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(p.Goods_No))
                            GROUP BY ct.Customer_ID,ct.Abbrev,a.Goods_No,a.ColorID,a.[Long],a.[Size],a.[SizeIndex],gc.Color", customerId, customerAbbrev, dpPricefield, "tmp_", QuoteIdentifier("P" + customerId));
                    }
                    else
                    {
                        cmd.CommandText = string.Format(@"SELECT ? CustomerId,? CustomerAbbrev,a.Goods_No GoodsId
                            ,g.Goods_Name GoodsName,a.ColorID,gc.Color ColorName,a.[Long] GoodsLong,a.[Size] GoodsSize,a.[SizeIndex],SUM(a.Quantity) Quantity
                            ,g.{2} DpPrice,g.{2} RetailPrice
                            FROM [{3}Stock] a
                            LEFT JOIN Goods g ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(g.Goods_No))
                            LEFT JOIN Customer ct ON ct.Customer_ID=?
                            LEFT JOIN [{3}DictGoodsColor] gc ON gc.ColorID=a.ColorID AND a.Goods_No=gc.Goods_No
                            GROUP BY ct.Customer_ID,ct.Abbrev,a.Goods_No,a.ColorID,a.[Long],a.[Size],a.[SizeIndex],gc.Color", customerId, customerAbbrev, dpPricefield, "tmp_", customerId);
                    }

                    // Three parameters in marker order: the selected CustomerId, the
                    // CustomerAbbrev and the customer code for the Customer join.
                    cmd.Parameters.Clear();
                    DbParameter parCustomer = fact.CreateParameter();
                    parCustomer.Value = customerId;
                    cmd.Parameters.Add(parCustomer);
                    DbParameter parAbbrev = fact.CreateParameter();
                    parAbbrev.Value = customerAbbrev;
                    cmd.Parameters.Add(parAbbrev);
                    DbParameter parCustomerJoin = fact.CreateParameter();
                    parCustomerJoin.Value = customerId;
                    cmd.Parameters.Add(parCustomerJoin);

                    DbDataAdapter adp2 = fact.CreateDataAdapter();
                    adp2.SelectCommand = cmd;
                    DataSet ds2 = new DataSet();
                    adp2.Fill(ds2);

                    //没有客户定制价格时取每行商品的零售价
                    if (!ExistRetailPriceTable)
                    {
                        // Without a P table, each row's RetailPrice is looked up for the date by
                        // its own goods code; when no price is found the row keeps DpPrice.
                        if (ds2.Tables.Count > 0)
                        {
                            foreach (DataRow dr3 in ds2.Tables[0].Rows)
                            {
                                tbPriceOfCustomer = SPromoEx7.GetGoodsRetailPrice(date.Date, customerId, dr3["GoodsId"].ToString(), string.Empty);
                                if (tbPriceOfCustomer.Rows.Count > 0) dr3["RetailPrice"] = ConvertService.ConvertToDecimal(tbPriceOfCustomer.Rows[0]["RetailPrice"]);
                            }
                        }
                    }

                    return ds2.Tables[0];
                }
            }
        }

        /// <summary>
        /// 删除某个表
        /// </summary>
        /// <param name="dbTableName"></param>
        public void DropTable(string dbTableName)
        {
            // A table that does not exist makes this a no-op. The existence check ignores case and
            // surrounding spaces, but the DROP uses the name exactly as given inside brackets.
            bool exists = ExistsTable(dbTableName);
            if (!exists) return;

            //开始存储
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = "DROP TABLE [" + dbTableName + "]";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 获取某个商品市场提成价格
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="goods"></param>
        /// <returns></returns>
        public DataTable GetGoodsMarketPlaceDiscountByCustomer(string customer, string goods)
        {
            // Same lookup shape as the stock query, but against the customer's MD table: null when
            // that table is missing, an empty table when the goods has no row.
            customer = customer.Trim();
            if (!ExistsTable("MD" + customer)) return null;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter par = fact.CreateParameter();
                    par.Value = goods.Trim().ToUpper();
                    cmd.Parameters.Add(par);

                    cmd.CommandText = "SELECT * FROM " + QuoteIdentifier("MD" + customer) + " WHERE UPPER(RTRIM(Goods_No))=?";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 返回指定品牌/品类/客户的市场提成
        /// </summary>
        /// <param name="customer">客户编码</param>
        /// <param name="brand">品牌</param>
        /// <param name="category">品类</param>
        /// <returns></returns>
        public decimal GetMarketPlaceDiscount(string customer, string brand, string category)
        {
            // Resolution order: a discount for this exact customer, brand and category; otherwise
            // the customer's own MarketPlaceDiscount; otherwise 0. All keys are trimmed and
            // upper-cased against right-trimmed, upper-cased columns. Example: with no
            // CustomerBrandMarketPlaceDiscount row and Customer.MarketPlaceDiscount 0.05, the
            // result is 0.05.
            customer = customer.Trim();
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter par = fact.CreateParameter();
                    par.Value = customer.Trim().ToUpper();
                    cmd.Parameters.Add(par);
                    DbParameter par1 = fact.CreateParameter();
                    par1.Value = brand.Trim().ToUpper();
                    cmd.Parameters.Add(par1);
                    DbParameter par2 = fact.CreateParameter();
                    par2.Value = category.Trim().ToUpper();
                    cmd.Parameters.Add(par2);

                    cmd.CommandText = @"SELECT Discount FROM CustomerBrandMarketPlaceDiscount 
                        WHERE  UPPER(RTRIM(Customer_ID))=? AND UPPER(RTRIM(Brand))=? AND UPPER(RTRIM(Category))=?";
                    object o = cmd.ExecuteScalar();
                    if (o != DBNull.Value && o != null) return decimal.Parse(o.ToString());

                    cmd.CommandText = @"SELECT MarketPlaceDiscount FROM Customer WHERE UPPER(RTRIM(Customer_ID))=?";
                    object o1 = cmd.ExecuteScalar();
                    if (o1 != DBNull.Value && o1 != null) return decimal.Parse(o1.ToString());

                    return 0.0M;
                }
            }

        }

        /// <summary>
        /// 给数据库中的指定表改名
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="newTableName"></param>
        public void RenameTableName(string tableName, string newTableName)
        {
            // Both names go inside brackets as given; SQLite's RENAME fails when newTableName is
            // already taken.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = string.Format("ALTER TABLE [{0}] RENAME TO [{1}]", tableName, newTableName);
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
        }

        /// <summary>
        /// 获取指定表的数据
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnNames"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public static DataTable GetTableData(string tableName, string columnNames, string where)
        {
            // Assembles SELECT columnNames FROM [tableName] WHERE 1=1 followed by where, so where
            // must be empty or start with a connector. Example: columnNames '*' and where ' AND
            // Qty>0' give SELECT * FROM [t] WHERE 1=1 AND Qty>0.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM [{1}] WHERE 1=1 {2}", columnNames, tableName, where);
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 执行 initdata.xml文件的配置
        /// </summary>
        public static void ExecInitData()
        {
            // Empties chosen groups of tables as listed in initdata.xml next to the executable;
            // without that file nothing happens.
            string filepath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "initdata.xml");
            if (!File.Exists(filepath)) return;

            //检查是否执行过
            GenericBusiness bll = new GenericBusiness();
            Dorvitec.LocalBusiness.GenericBusiness.InitData data = new Dorvitec.LocalBusiness.GenericBusiness.InitData();
            
            Stream stream = new FileStream(filepath, FileMode.Open);
            XmlSerializer serializer = new XmlSerializer(typeof(Dorvitec.LocalBusiness.GenericBusiness.InitData));
            XmlReaderSettings settings = new XmlReaderSettings();
            // The file is deserialized into InitData with DTD processing ignored and no resolver,
            // so entity declarations and external references in the file are not followed.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            data = serializer.Deserialize(XmlReader.Create(stream, settings)) as Dorvitec.LocalBusiness.GenericBusiness.InitData;
            stream.Dispose();

            //如果 EveryTimeExec 为 true 则不管有没有执行过都执行
            bool isExec = data.EveryTimeExec;
            // Unless EveryTimeExec is set, the file runs only when its CreateTime text differs
            // from the one stored under initdata_lasttime. With nothing stored, GetValue returns
            // '123456', which no DateTime text equals, so a first run always executes. Both sides
            // come from DateTime.ToString in the current culture, so a culture change also makes
            // them differ.
            if (!isExec) //如果没有标记为每次都执行，则检查是否已经执行过xml文档中的指令
            {
                isExec = ConvertService.ConvertToString(bll.GetValue("initdata_lasttime", "123456"))
                    != data.CreateTime.ToString();
            }

            //如果需要执行指令
            if (isExec)
            {
                //执行指令
                DbProviderFactory fact = Common.NewDbProviderFactory();
                using (DbConnection cnn = fact.CreateConnection())
                {
                    cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                    cnn.Open();
                    // Items run in file order on one connection. Each Id picks a fixed group of
                    // tables, matched case-sensitively, and unknown Ids are ignored. The stamp is
                    // written only after every item has run, so an exception part-way leaves the
                    // old stamp and the next run tries again.
                    foreach (Dorvitec.LocalBusiness.GenericBusiness.Item item in data.Items)
                    {
                        switch (item.Id)
                        {
                            case "Goods":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    // Deletes rows but keeps the tables, so the schema and any
                                    // columns added by UpdateDatabase remain.
                                    cmd.CommandText = @"delete from Goods;
                                                             delete from GoodsColor;
                                                             delete from GoodsLabelBill;
                                                             delete from GoodsLong;
                                                            ";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "Barcode":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandText = @"delete from Barcode";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "BuisnessMan":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandText = @"delete from BuisnessMan";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "Supply":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandText = @"delete from Supply";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "Right":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandText = @"delete from [Right];
                                                             delete from RightAdd;
                                                             delete from RightBrand;
                                                             delete from RightCust;
                                                             delete from RightCustEdit;
                                                             delete from RightWare;
                                                            ";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "PdStock":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandText = @"delete from [PdStock];
                                                             delete from PdStockGoods;
                                                             delete from PdStockDetail;
                                                            ";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "Orders":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandText = @"delete from [Orders];
                                                             delete from OrderGoods;
                                                             delete from OrderDetail;
                                                            ";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "Check":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    // Empties the local sales tables, their detail and payment
                                    // tables, and the check-side promotion and VIP amount tables
                                    // in one command holding several statements.
                                    cmd.CommandText = @"delete from [LocalCheck];
                                                             delete from LocalCheckDetail;
                                                             delete from LocalCheckID;
                                                             delete from LocalPayment;
                                                             delete from CheckBankCardTran;
                                                             delete from CheckScale;
                                                             delete from CheckSPromoEx;
                                                             delete from CheckTokenCoil;
                                                             delete from CheckVipAmount;
                                                            ";
                                    cmd.ExecuteNonQuery();
                                }
                                break;
                            case "SPromoEx":
                                using (DbCommand cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandText = @"delete from [SPromoEx];
                                                             delete from SPromoExCustomer;
                                                             delete from SPromoExDay;
                                                             delete from SPromoExGoodsCondition;
                                                             delete from SPromoExGoodsContent;
                                                             delete from SPromoExMonth;
                                                             delete from SPromoExOverlap;
                                                             delete from SPromoExProp;
                                                             delete from SPromoExTime;
                                                             delete from SPromoExVip;
                                                             delete from SPromoExWeek;
                                                             delete from SPromoExWhere;
                                                             delete from SPromoExYear;
                                                             delete from SPromoExSpType1;
                                                             delete from SPromoExSpType2;
                                                             delete from SPromoExSpType3;
                                                             delete from SPromoExSpType4;
                                                             delete from SPromoExSpType5;
                                                             delete from SPromoExSpType6;
                                                             delete from SPromoExSpType7;
                                                             delete from SPromoExSpType8;
                                                             delete from SPromoExSpType9;
                                                             delete from SPromoExSpType11;
                                                             delete from SPromoExSpType12;
                                                             delete from SPromoExSpType13;
                                                             delete from SPromoExSpType14;
                                                             delete from SPromoExSpType15;
                                                             delete from SPromoExSpType16;
                                                             delete from SPromoExSpType17;
                                                             delete from SPromoExSpType18;
                                                             delete from SPromoExSpType19;
                                                             delete from SPromoExSpType20;
                                                             delete from SPromoExSpType21;
                                                             delete from SPromoExSpType22;
                                                             delete from SPromoExSpType23;
                                                             delete from SPromoExSpType24;
                                                             delete from SPromoExSpType25;
                                                             delete from SPromoExSpType26;
                                                            ";
                                    cmd.ExecuteNonQuery();
                                }
                                break;

                        }
                    }
                }
                //最后更新当前生成时间
                bll.WriteGeneric("initdata_lasttime", data.CreateTime.ToString());
            }
        }

        /// <summary>
        /// One Item element of initdata.xml, with Id and Name as attributes; Id selects the table
        /// group that ExecInitData empties.
        /// </summary>
        public class Item
        {
            [XmlAttribute]
            public string Id;
            [XmlAttribute]
            public string Name;

            /// <summary>
            /// XmlSerializer needs this public parameterless constructor to create items while
            /// reading the file.
            /// </summary>
            public Item() { }
            public Item(string id, string name)
            {
                this.Id = id;
                this.Name = name;
            }
            /// <summary>
            /// Conversion to text gives the Name, not the Id.
            /// </summary>
            public override string ToString()
            {
                return this.Name;
            }
            /// <summary>
            /// Equality goes by Id alone, so two items with the same Id and different Names are
            /// equal, and anything that is not an Item is unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                Item itm = obj as Item;
                if (itm == null) return false;
                return this.Id == itm.Id;
            }
        }

        /// <summary>
        /// Root of initdata.xml. EveryTimeExec and CreateTime are attributes on the root element,
        /// and each Item child element is collected into Items in document order. XmlSerializer
        /// names the root after the type, InitData.
        /// </summary>
        public class InitData
        {
            [XmlElement("Item")]
            public List<Item> Items;
            [XmlAttribute()]
            public bool EveryTimeExec;
            [XmlAttribute]
            public DateTime CreateTime;

            public InitData() { }
        }
    }
}
