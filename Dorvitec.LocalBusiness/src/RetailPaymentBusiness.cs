/*
 * Keeps a local copy of the retail payment types in the RetailPayment table and answers lookups
 * against it. WriteRetailPayment rebuilds that table from a DataSet in one transaction: it derives
 * a CREATE TABLE statement from the DataTable's columns, loads the rows into a temporary table,
 * then drops and recreates the real table and copies the rows across. GetRetailPaymentList returns
 * payment types, giving unsorted rows a default SortID and narrowing the list by a per-customer
 * option. UpdateTable adds two integer columns to an existing table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    public class RetailPaymentBusiness
    {
        /// <summary>
        /// 将零售付款区分 保存到SQLite数据库里
        /// </summary>
        /// <param name="dsRetailPayment">RetailPayment零售付款区分</param>
        public void WriteRetailPayment(DataSet dsRetailPayment)
        {
            #region 建立新表、填充、复制SQL

            string newTableSql = string.Empty;
            StringBuilder sbTableColumn = new StringBuilder();
            // {0} takes the TEMP keyword and {1} the table-name prefix, so one column list serves
            // both tables. This keeps their column order identical, which the INSERT ... SELECT *
            // copy relies on.
            sbTableColumn.AppendLine("CREATE {0} TABLE '{1}RetailPayment'(");
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            DataTable dt = dsRetailPayment.Tables[0];
            foreach (DataColumn col in dt.Columns)
            {
                string outValue = "VARCHAR";
                // Maps the column's .NET type to a column type. For example, Int32 or Boolean
                // becomes INTEGER, Decimal becomes FLOAT, a byte array becomes Image, and a string
                // or any unlisted type falls back to VARCHAR.
                switch (col.DataType.FullName.ToLower())
                {
                    case "system.int32":
                    case "system.int64":
                    case "system.boolean":
                        outValue = "INTEGER";
                        break;
                    case "system.datetime":
                        outValue = "DATETIME";
                        break;
                    case "system.decimal":
                    case "system.double":
                        outValue = "FLOAT";
                        break;
                    case "system.byte[]":
                        outValue = "Image";
                        break;
                    default:
                        outValue = "VARCHAR";
                        break;
                }
                // Column names go in unescaped and the text is later used as a format string.
                // Names must therefore hold no single quote or brace, since a brace makes the
                // later string.Format throw.
                sbTableColumn.AppendFormat("'{0}' {1},", col.ColumnName, outValue);
            }
            // Drops the comma after the last column, so "'A' VARCHAR,'B' FLOAT," becomes "'A'
            // VARCHAR,'B' FLOAT" before the closing parenthesis.
            sbTableColumn = sbTableColumn.Remove(sbTableColumn.Length - 1, 1);
            sbTableColumn.AppendLine(");");

            newTableSql = sbTableColumn.ToString();
            #endregion

            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();

                using (DbTransaction trans = dbConnection.BeginTransaction())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        // Creates the temporary table ing_RetailPayment, which exists only on this
                        // connection and goes away when the connection is disposed.
                        dbCommand.CommandText = string.Format(newTableSql, "TEMP", "ing_");
                        dbCommand.ExecuteNonQuery();
                        //建立一个DbAdapter
                        DbDataAdapter dataAdapter = dbFactory.CreateDataAdapter();
                        dataAdapter.SelectCommand = dbCommand;
                        //建立命令生成器
                        DbCommandBuilder builder = dbFactory.CreateCommandBuilder();
                        builder.DataAdapter = dataAdapter;

                        sbTableColumn.Length = 0;
                        // Loads the rows of the table named RetailPayment, while the column list
                        // came from Tables[0], so both must have the same columns.
                        Common.UpdateData(dbFactory, dbConnection, "ing_RetailPayment", dsRetailPayment.Tables["RetailPayment"]);

                        sbTableColumn.Length = 0;
                        // Recreating the table discards its old rows and any column not present in
                        // the DataSet, including the ones UpdateTable adds.
                        sbTableColumn.AppendLine("DROP TABLE IF EXISTS [RetailPayment];");
                        sbTableColumn.AppendFormat(newTableSql, "", "");
                        sbTableColumn.AppendLine("");
                        // DROP uses IF EXISTS, so a database with no RetailPayment table yet
                        // still gets the table created and filled.
                        sbTableColumn.AppendLine(string.Format("INSERT INTO [RetailPayment] SELECT * FROM [{0}RetailPayment];", "ing_"));

                        //重建正式表并从临时表复制数据
                        dbCommand.CommandText = sbTableColumn.ToString();
                        dbCommand.ExecuteNonQuery();
                    }

                    // If any step throws before this commit, disposing the transaction rolls the
                    // rebuild back.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 得到本地最大零售付款区分TIMESTAMP 
        /// </summary>
        public long GetMaxRetailPaymentTimestamp()
        {

            return 0;
        }

        public DataTable GetRetailPayment(string paymentID)
        {
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbCommand dbCommand = dbConnection.CreateCommand())
                {
                    DbParameter parameter = dbFactory.CreateParameter();
                    parameter.Value = paymentID.Trim();
                    dbCommand.Parameters.Add(parameter);

                    // The trimmed ID is upper-cased in SQL and compared with the stored PaymentID
                    // after its trailing spaces are removed, so the match ignores case.
                    dbCommand.CommandText = "SELECT * FROM [RetailPayment] WHERE UPPER(RTRIM(paymentID))=UPPER(?)";

                    DbDataAdapter dataAdapter = dbFactory.CreateDataAdapter();
                    dataAdapter.SelectCommand = dbCommand;
                    DataSet ds = new DataSet();
                    dataAdapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
        public DataTable GetRetailPaymentList(string customerID)
        {
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbCommand dbCommand = dbConnection.CreateCommand())
                {
                    // customerID is used only for the option lookup below. This query drops every
                    // row whose PaymentName contains 作废 and applies no ordering.
                    dbCommand.CommandText = "SELECT * FROM [RetailPayment] WHERE PaymentName NOT LIKE '%作废%'";

                    DbDataAdapter dataAdapter = dbFactory.CreateDataAdapter();
                    dataAdapter.SelectCommand = dbCommand;
                    DataSet ds = new DataSet();
                    dataAdapter.Fill(ds);
                    //设置 无排序的 默认为 9999
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        DataRow row = ds.Tables[0].Rows[i];
                        // A SortID that is blank or converts to 0 becomes 9999, so such rows come
                        // after numbered ones when sorted ascending by SortID.
                        if (ds.Tables[0].Columns.Contains("SortID"))
                            if (string.IsNullOrWhiteSpace(row["SortID"].ToString()) || Torvoza.Core.ConvertService.ConvertToInt(row["SortID"]) == 0)
                                row["SortID"] = 9999;
                    }

                    string txt = ChannelOptions.GetCustomerValue(customerID, "Cust_CustomerRetailPayment").Trim();
                    #region 控制付款区分显示按照指定方式进行 零售付款区分过滤
                    // An empty option value skips the filter and returns all rows read above.
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        //对现有的进行分割 ，再删除不符合的条件
                        string[] customerRetailPaymentArry = txt.Split(new string[] { "," }, StringSplitOptions.None);
                        for (int i = 0; i < customerRetailPaymentArry.Length; i++)
                        {
                            customerRetailPaymentArry[i] = customerRetailPaymentArry[i].Trim();
                        }
                        // Runs backwards because removing a row shifts later rows down; a forward
                        // loop would skip the row after each removal.
                        for (int i = ds.Tables[0].Rows.Count - 1; i >= 0; i--)
                        {
                            DataRow dr = ds.Tables[0].Rows[i];
                            string drText = string.Format("{0} - {1}", Torvoza.Core.ConvertService.ConvertToString(dr["PaymentID"]).Trim(), Torvoza.Core.ConvertService.ConvertToString(dr["PaymentName"]).Trim());
                            // Rows whose PaymentID starts with ALIPAY_, in any letter case, are
                            // always kept.
                            if (drText.StartsWith("ALIPAY_", StringComparison.OrdinalIgnoreCase)) continue;
                            //如果是编号分隔符，只返回编号
                            if (!txt.Contains("-")) drText = drText.Split(new char[] { '-' })[0].Trim();
                            // Array.IndexOf compares exactly and case-sensitively, so an option
                            // written as "ID - Name" must match the row letter for letter.
                            int index = Array.IndexOf(customerRetailPaymentArry, drText);
                            if (index == -1)
                            {
                                ds.Tables[0].Rows.Remove(dr);
                            }
                        }
                    }
                    #endregion
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 判断该付款不能进行分单促销付款
        /// </summary>
        /// <param name="paymentID">付款ID</param>
        /// <returns>true不能分单;false可以分单</returns>
        public bool IsNoSPromo(string paymentID)
        {
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbCommand dbCommand = dbConnection.CreateCommand())
                {
                    DbParameter parameter = dbFactory.CreateParameter();
                    parameter.Value = paymentID.Trim().ToUpper();
                    dbCommand.Parameters.Add(parameter);
                    // ExecuteScalar reads NoSPromo from the first matching row. No row, NULL, or a
                    // value that does not parse as an integer gives false, and any value of 1 or
                    // more gives true.
                    dbCommand.CommandText = "SELECT NoSPromo FROM [RetailPayment] WHERE UPPER(RTRIM(PaymentID))=?";

                    int count = 0;
                    object result = dbCommand.ExecuteScalar();
                    if (result != DBNull.Value && result != null)
                    {
                        int.TryParse(result.ToString(), out count);
                    }
                    return count >= 1;
                }
            }
        }

        /// <summary>
        /// 更新表结构
        /// </summary>
        public static void UpdateTable()
        {
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                //如果不存在，创建优惠券标志
                try
                {
                    // Each ALTER has its own try with an empty catch, so a failure such as the
                    // column already existing is ignored and the next ALTER still runs.
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        string sql = "ALTER TABLE RetailPayment ADD IsTokenCoil INTEGER;";
                        dbCommand.CommandText = sql;
                        dbCommand.ExecuteNonQuery();
                    }
                }
                catch
                {
                }
                try
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        string sql = "ALTER TABLE RetailPayment ADD BankCard INTEGER;";
                        dbCommand.CommandText = sql;
                        dbCommand.ExecuteNonQuery();
                    }
                }
                catch
                {
                }
            }
            
        }
    }
}
