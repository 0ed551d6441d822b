/*
 * Stores and reads name/value options in the local database's Options table, opening a fresh
 * connection for each call from the shared provider factory and database name. The DataSet writer
 * stages rows in a temporary table, then replaces the whole Options table in one transaction. The
 * single-key writer deletes any matching entry and inserts the new pair. The reader looks a key up
 * ignoring case and trailing spaces.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using Dorvitec.Core;

namespace Dorvitec.LocalBusiness
{
    public class OptionsBusiness
    {
        /// <summary>
        /// Replaces every row of Options with the rows of dsOptions.Tables["Options"]. Grouping by
        /// Name leaves one row per name and keeps the largest Data value.
        /// </summary>
        public void WriteOptions(DataSet dsOptions)
        {
            DbProviderFactory dbpf = Common.NewDbProviderFactory();
            using (DbConnection cn = dbpf.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbTransaction tr = cn.BeginTransaction())
                {
                    using (DbCommand cmd = cn.CreateCommand())
                    {
                        // A TEMP table exists only on this connection, so it disappears when the
                        // connection closes at the end of the call.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}Options' ('NAME' VARCHAR COLLATE NOCASE PRIMARY KEY NOT NULL , 'Data' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8));", "TEMP", "tmpopt_");
                        cmd.ExecuteNonQuery();
                        DbDataAdapter da = dbpf.CreateDataAdapter();
                        da.SelectCommand = cmd;
                        DbCommandBuilder cb = dbpf.CreateCommandBuilder();
                        cb.DataAdapter = da;
                        StringBuilder strSQL = new StringBuilder();
                        Common.UpdateData(dbpf, cn, "tmpopt_Options", dsOptions.Tables["Options"]);
                        strSQL.Length = 0;
                        // The delete and insert run as one batch in the transaction, so a failure
                        // before Commit leaves the old options in place.
                        strSQL.AppendLine("DELETE FROM [Options];");
                        strSQL.AppendLine(string.Format("INSERT INTO [Options]([Name],[Data]) SELECT [Name],MAX([Data]) [Data] FROM [{0}Options] GROUP BY [Name];", "tmpopt_"));
                        cmd.CommandText = strSQL.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    tr.Commit();
                }
            }
        }
        /// <summary>
        /// Returns an empty string when no row matches or Data is NULL. For example, the key "
        /// Theme " matches a stored name "theme  " because both sides are trimmed and uppercased.
        /// </summary>
        public string GetValue(string key)
        {
            DbProviderFactory dbpf = Common.NewDbProviderFactory();
            using (DbConnection cn = dbpf.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbCommand cmd = cn.CreateCommand())
                {
                    DbParameter prms_KEY = dbpf.CreateParameter();
                    prms_KEY.Value = key.Trim();
                    cmd.Parameters.Add(prms_KEY);
                    cmd.CommandText = "SELECT [Data] FROM [Options] WHERE UPPER(RTRIM([NAME]))=UPPER(?)";
                    object sc = cmd.ExecuteScalar();
                    if (sc == null || sc == DBNull.Value) return "";
                    return sc.ToString();
                }
            }
        }
        /// <summary>
        /// Both arguments are trimmed before use. Deleting first removes an existing entry that
        /// differs only in case or trailing spaces, so the insert cannot collide on NAME.
        /// </summary>
        public void WriteOptions(string key, string value)
        {
            DbProviderFactory dbpf = Common.NewDbProviderFactory();
            using (DbConnection cn = dbpf.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbTransaction tr = cn.BeginTransaction())
                {
                    using (DbCommand cmd = cn.CreateCommand())
                    {
                        DbParameter prms_KEY = dbpf.CreateParameter();
                        DbParameter prms_Value = dbpf.CreateParameter();

                        prms_KEY.Value = key.Trim();
                        prms_Value.Value = value.Trim();

                        cmd.Parameters.Add(prms_KEY);
                        cmd.CommandText = "DELETE FROM [Options] WHERE UPPER(RTRIM([NAME]))=UPPER(?)";
                        cmd.ExecuteNonQuery();

                        // The parameters are bound by position: the key, added first, fills the
                        // first ?, and the value fills the second.
                        cmd.Parameters.Add(prms_Value);
                        cmd.CommandText = "INSERT INTO [Options] (NAME,Data) VALUES(?,?)";
                        cmd.ExecuteNonQuery();
                    }
                    tr.Commit();
                }
            }
        }
    }
}
