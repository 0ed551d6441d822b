/*
 * Keeps a local check log, recording a class letter per customer and date, and answers questions
 * about it. WriteCheckLog adds incoming rows to the CheckLog table by loading them into a TEMP
 * staging table and copying them over in one statement inside a transaction.
 * GetMaxCheckLogTimestamp, GetClass and GetClassList are read-only. Each method opens its own
 * connection to Common.DataBaseName, so no state is shared between calls.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections;

namespace Dorvitec.LocalBusiness
{
    public class CheckLogBusiness
    {
        private const string TempTablePrefix = "tmp_";

        /// <summary>
        /// Appends the rows of the DataSet table named "CheckLog" to [CheckLog]. Existing rows are
        /// never deleted, so sending the same rows twice stores them twice.
        /// </summary>
        public void WriteCheckLog(DataSet dsCheckLog)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();

            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // The TEMP table lives only on this connection. Its column order must
                        // match [CheckLog], because the later INSERT copies with SELECT * and so
                        // maps columns by position, not by name.
                        cmd.CommandText = string.Format("CREATE {0} TABLE '{1}CheckLog' ('ID' INTEGER,'PosDate' DATETIME,'Customer_ID' VARCHAR COLLATE NOCASE,'ClassName' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8));", "TEMP", TempTablePrefix);
                        cmd.ExecuteNonQuery();

                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;

                        System.Text.StringBuilder sb = new System.Text.StringBuilder();

                        // Rows reach the staging table only through Common.UpdateData. The copy
                        // below moves whatever that call leaves in the staging table.
                        Common.UpdateData(factory, conn, TempTablePrefix + "CheckLog", dsCheckLog.Tables["CheckLog"]);

                        sb.Length = 0;
                        sb.AppendLine(string.Format("INSERT INTO  [CheckLog] SELECT * FROM [{0}CheckLog];", TempTablePrefix));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    // Only this commit makes the insert permanent. If an exception is thrown
                    // before it, the transaction is disposed without being committed.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the largest UpdateTimestamp in CheckLog as a number. Returns 0 when the table is
        /// empty, because MAX then yields NULL.
        /// </summary>
        public long GetMaxCheckLogTimestamp()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            object maxTimeStamp;
            long result = 0;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT MAX(UpdateTimestamp) FROM CheckLog";
                    maxTimeStamp = cmd.ExecuteScalar();
                    if (maxTimeStamp != null && maxTimeStamp != DBNull.Value)
                    {
                        // Example: the bytes 00 00 00 00 00 00 01 02 shift in to give (1 << 8) | 2
                        // = 258.
                        byte[] tsByte = (byte[])maxTimeStamp;
                        // The 8 bytes are one big-endian 64-bit number.
                        for (int i = 0; i < 8; i++) result = (result << 8) | tsByte[i];
                    }
                }
            }
            return result;
        }

        /// <returns>A,B,C,D 尚未开始</returns>
        public string GetClass(string customer, DateTime date)
        {
            // Returns the highest ClassName logged for the customer at exactly this PosDate, or
            // "A" when nothing is logged. The date is compared as a full value, unlike
            // GetClassList, which compares only the day.
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = customer;
                    DbParameter p2 = factory.CreateParameter();
                    p2.Value = date;
                    cmd.Parameters.Add(p1);
                    cmd.Parameters.Add(p2);
                    // The parameters are positional and bind in the order they were added:
                    // customer first, then date. The stored Customer_ID is right-trimmed and both
                    // sides are uppercased, so a stored "abc  " matches "ABC".
                    cmd.CommandText = "SELECT MAX([ClassName]) FROM [CheckLog] WHERE UPPER(RTRIM(Customer_ID))=UPPER(?) AND PosDate=?";
                    object obj = cmd.ExecuteScalar();
                    if (obj != null && obj != DBNull.Value)
                    {
                        return obj.ToString();
                    }
                    else
                    {
                        return "A";
                    }
                }
            }
        }

        /// <summary>
        /// Returns the class letters from A to D that have not yet been logged for the customer on
        /// the given day.
        /// </summary>
        public string[] GetClassList(string customer, DateTime date)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();

            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = customer;
                    DbParameter p2 = factory.CreateParameter();
                    // The date is sent as "yyyy-MM-dd" text so that it equals strftime('%Y-%m-%d',
                    // posDate). Any time of day in PosDate is therefore ignored.
                    p2.Value = date.ToString("yyyy-MM-dd");
                    cmd.Parameters.Add(p1);
                    cmd.Parameters.Add(p2);

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendLine("SELECT className FROM (SELECT 'A' className UNION ALL SELECT 'B' className");
                    sb.AppendLine("UNION ALL SELECT 'C' className UNION ALL SELECT 'D' className) Z");
                    // Stored class names are uppercased before the NOT IN test. Example: if "a"
                    // and "C" are logged that day, only B and D are returned.
                    sb.AppendLine("WHERE className NOT IN (SELECT DISTINCT UPPER(className) FROM checkLog");
                    sb.AppendLine("WHERE UPPER(RTRIM(customer_id)) =UPPER(?) AND strftime('%Y-%m-%d',posDate) = ?);");
                    ArrayList arr = new System.Collections.ArrayList();

                    cmd.CommandText = sb.ToString();
                    DbDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        arr.Add(reader[0].ToString());
                    }
                    reader.Close();

                    // If all four letters are used, the result is an empty array, not null.
                    string[] result = new string[arr.Count];
                    for (int i = 0; i < result.Length; i++)
                        result[i] = (string)arr[i];
                    return result;
                }
            }
        }
    }
}
