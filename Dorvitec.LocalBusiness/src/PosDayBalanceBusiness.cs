/*
 * Stores and queries per-customer day-balance records in the PosDayBalance table. Each row ties a
 * customer ID to a balance date, a Dealed flag, a reserve amount and a write timestamp. Every
 * method opens its own connection from Common's provider factory and database name, so calls share
 * no state between them. A record is written with Dealed set to 0, marked later by
 * DealPosDayBalance, and read back through IsDealed or the list queries. UpdateTable must have run
 * on a database that lacks Input_Date before any write, because the insert names that column.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 日结日期结构类
    /// </summary>

    public class PosDayBalanceBusiness
    {
        /// <summary>
        /// 获得日结最大日期
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <returns></returns>
        public DateTime GetPosDayBalanceDate(string customer_id)
        {
            // Matches the customer case-insensitively and ignores trailing spaces on the stored
            // side. The write, delete and deal methods instead compare Customer_ID exactly as
            // stored against the trimmed argument.
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbCommand dbCommand = dbConnection.CreateCommand())
                {
                    DbParameter parameter = dbFactory.CreateParameter();
                    // The ? placeholders are unnamed, so each parameter binds by the order it is
                    // added. Here the trimmed, upper-cased ID pairs with
                    // UPPER(RTRIM(Customer_ID)).
                    parameter.Value = customer_id.Trim().ToUpper();
                    dbCommand.Parameters.Add(parameter);

                    dbCommand.CommandText = "SELECT MAX(BalanceDate) FROM [PosDayBalance] WHERE UPPER(RTRIM(Customer_ID))=?";

                    object result = dbCommand.ExecuteScalar();
                    DateTime maxDate = DateTime.MinValue;
                    // MAX yields NULL when the customer has no rows, which returns
                    // DateTime.MinValue. A value that TryParse rejects also leaves maxDate at
                    // DateTime.MinValue, so callers see the same result for both cases.
                    if (result == null || result == DBNull.Value) return maxDate;
                    DateTime.TryParse(result.ToString(), out maxDate);
                    return maxDate;
                }
            }
        }

        /// <summary>
        /// Returns every record for the customer, ordered by BalanceDate. Because the writers store
        /// dates as yyyy-MM-dd text, this text order is also the chronological order.
        /// </summary>
        public DataTable GetPosDayBalanceDateDataTable(string customer_id)
        {
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbCommand dbCommand = dbConnection.CreateCommand())
                {
                    DbParameter parameter = dbFactory.CreateParameter();
                    parameter.Value = customer_id.Trim().ToUpper();
                    dbCommand.Parameters.Add(parameter);

                    dbCommand.CommandText = "SELECT * FROM [PosDayBalance] WHERE UPPER(RTRIM(Customer_ID))=? ORDER BY BalanceDate";

                    DbDataAdapter dataAdapter = dbFactory.CreateDataAdapter();
                    dataAdapter.SelectCommand = dbCommand;
                    DataSet ds = new DataSet();
                    dataAdapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 写入 预备金(水箱金) 日期
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <param name="date">日期</param>
        public void WritePosDayBalanceDate(string customer_id, DateTime date)
        {
            // Same as the three-argument overload, with a reserve of zero.
            WritePosDayBalanceDate(customer_id, date, 0.0M);
        }

        /// <summary>
        /// 写入日期和 预备金(水箱金) 
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <param name="date">日期</param>
        /// <param name="reserveMoney">预备金(水箱金) </param>
        public void WritePosDayBalanceDate(string customer_id, DateTime date, decimal reserveMoney)
        {
            // Replaces any record for the same customer and date. The delete and insert share one
            // transaction, so a second write for a day leaves one row, with Dealed reset to 0 and
            // the new reserve, rather than a duplicate.
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbTransaction trans = dbConnection.BeginTransaction())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        DbParameter parameter = dbFactory.CreateParameter();
                        // Only trimmed, not upper-cased, so the delete matches Customer_ID exactly
                        // as it was stored by this same method.
                        parameter.Value = customer_id.Trim();
                        dbCommand.Parameters.Add(parameter);
                        DbParameter parameter2 = dbFactory.CreateParameter();
                        // The yyyy-MM-dd text is the form the delete, deal and IsDealed lookups
                        // compare against, and any time-of-day part of date is dropped.
                        parameter2.Value = date.ToString("yyyy-MM-dd");
                        dbCommand.Parameters.Add(parameter2);

                        dbCommand.CommandText = "DELETE FROM PosDayBalance WHERE Customer_ID=? AND BalanceDate=?";

                        dbCommand.ExecuteNonQuery();
                    }

                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region INSERT INTO PosDayBalance Parameter
                        // Parameters must follow the order of the four ? placeholders in the
                        // INSERT: customer, date, reserve, write time. Dealed is the literal 0 in
                        // the SQL.
                        DbParameter parameter = dbFactory.CreateParameter();
                        parameter.Value = customer_id.Trim();
                        dbCommand.Parameters.Add(parameter);
                        DbParameter parameter2 = dbFactory.CreateParameter();
                        parameter2.Value = date.ToString("yyyy-MM-dd");
                        dbCommand.Parameters.Add(parameter2);
                        DbParameter parameter3 = dbFactory.CreateParameter();
                        parameter3.Value = reserveMoney;
                        dbCommand.Parameters.Add(parameter3);

                        #region 增加自动写入日结时间
                        DbParameter parameter4 = dbFactory.CreateParameter();
                        // DateTime.Now.ToString() uses the current culture's format, so the layout
                        // of the Input_Date text depends on the machine's settings.
                        parameter4.Value = DateTime.Now.ToString();
                        dbCommand.Parameters.Add(parameter4);
                        #endregion

                        #endregion

                        dbCommand.CommandText = "INSERT INTO PosDayBalance(Customer_ID,BalanceDate,Dealed,ReserveMoney,Input_Date) VALUES(?,?,0,?,?)";
                        dbCommand.ExecuteNonQuery();
                    }
                    // Without this commit, disposing the transaction discards both the delete and
                    // the insert.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 删除日结日期
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <param name="date">日期</param>
        public void DeletePosDayBalanceDate(string customer_id, DateTime date)
        {
            // Removes the record for one customer and date. The stored Customer_ID must equal the
            // trimmed argument exactly, and a missing record simply deletes nothing.
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbTransaction trans = dbConnection.BeginTransaction())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        DbParameter parameter = dbFactory.CreateParameter();
                        parameter.Value = customer_id.Trim();
                        dbCommand.Parameters.Add(parameter);
                        DbParameter parameter2 = dbFactory.CreateParameter();
                        parameter2.Value = date.ToString("yyyy-MM-dd");
                        dbCommand.Parameters.Add(parameter2);

                        dbCommand.CommandText = "DELETE FROM PosDayBalance WHERE Customer_ID=? AND BalanceDate=?";

                        dbCommand.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 处理日结日期
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <param name="date">日期</param>
        public void DealPosDayBalance(string customer_id, DateTime date)
        {
            // Sets Dealed to 1 for the matching customer and date. If no record exists for that
            // day, nothing is updated and no error is raised, so IsDealed keeps returning false.
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbTransaction trans = dbConnection.BeginTransaction())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        DbParameter parameter = dbFactory.CreateParameter();
                        parameter.Value = customer_id.Trim();
                        dbCommand.Parameters.Add(parameter);
                        DbParameter parameter2 = dbFactory.CreateParameter();
                        parameter2.Value = date.ToString("yyyy-MM-dd");
                        dbCommand.Parameters.Add(parameter2);

                        dbCommand.CommandText = "UPDATE [PosDayBalance] SET [Dealed]=1 WHERE Customer_ID=? AND BalanceDate=?";

                        dbCommand.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 判断是否已经处理日结日期
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <param name="date">日期</param>
        public bool IsDealed(string customer_id, DateTime date)
        {
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbCommand dbCommand = dbConnection.CreateCommand())
                {
                    DbParameter parameter = dbFactory.CreateParameter();
                    parameter.Value = customer_id.Trim();
                    dbCommand.Parameters.Add(parameter);
                    DbParameter parameter2 = dbFactory.CreateParameter();
                    parameter2.Value = date.ToString("yyyy-MM-dd");
                    dbCommand.Parameters.Add(parameter2);

                    // Only rows with Dealed exactly 1 are counted. A freshly written record
                    // (Dealed 0) and a missing record both give false.
                    dbCommand.CommandText = "SELECT COUNT(*) FROM [PosDayBalance] WHERE Customer_ID=? AND BalanceDate=? AND Dealed=1";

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
        /// 日结日期
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <param name="dealed">是否已处理</param>
        public DataTable GetPosDayBalanceDateDataTable(string customer_id, bool dealed)
        {
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                using (DbCommand dbCommand = dbConnection.CreateCommand())
                {
                    DbParameter parameter = dbFactory.CreateParameter();
                    parameter.Value = customer_id.Trim().ToUpper();
                    dbCommand.Parameters.Add(parameter);
                    StringBuilder sbCommand = new StringBuilder();
                    sbCommand.AppendLine("SELECT * FROM [PosDayBalance]");
                    sbCommand.AppendLine("WHERE UPPER(RTRIM(Customer_ID))=?");
                    // The unprocessed branch accepts Dealed 0 or NULL, so rows whose Dealed was
                    // never set also count as unprocessed. Unlike the one-argument overload, no
                    // ORDER BY is added, so row order is whatever the database returns.
                    if (dealed)
                    {
                        sbCommand.AppendLine("AND Dealed=1");
                    }
                    else
                    {
                        sbCommand.AppendLine("AND (Dealed IS NULL OR Dealed=0)");
                    }

                    dbCommand.CommandText = sbCommand.ToString();

                    DbDataAdapter dataAdapter = dbFactory.CreateDataAdapter();
                    dataAdapter.SelectCommand = dbCommand;
                    DataSet ds = new DataSet();
                    dataAdapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
        /// <summary>
        /// 更新表结构
        /// </summary>
        public static void UpdateTable()
        {
            // Adds Input_Date as a VARCHAR column only when GenericBusiness.ExistsField returns
            // false for it. The connection is opened before the check but used only for the ALTER.
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using (DbConnection dbConnection = dbFactory.CreateConnection())
            {
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();
                //如果不存在，创建日结写入时间
                if (!new GenericBusiness().ExistsField("PosDayBalance", "Input_Date"))
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        string sql = "ALTER TABLE PosDayBalance ADD Input_Date VARCHAR;";
                        dbCommand.CommandText = sql;
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
