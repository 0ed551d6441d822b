/*
 * Stores and reads the display rules for table columns, such as caption, width, visibility and
 * display order. WriteColumnRules replaces all rules at once by loading the "ColumnRules" DataSet
 * table into a TEMP staging table. It then swaps the contents in one transaction. GetColumnRules
 * returns the rules for one table, sorted by DisplayIndex.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 列格式规则业务逻辑
    /// </summary>
    public class ColumnRulesBusiness
    {
        private const string TempTablePrefix = "tmp_";

        public void WriteColumnRules(DataSet dsColumnRules)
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
                        // The staging columns must be in the same order as [ColumnRules], because
                        // the copy below uses SELECT * and matches columns by position.
                        cmd.CommandText = string.Format("CREATE {0} TABLE '{1}ColumnRules' ('TableName' VARCHAR , 'ColumnName' VARCHAR , 'Caption' VARCHAR , 'Width' INTEGER, 'Visible' INTEGER, 'Locked' INTEGER, 'DataType' VARCHAR, 'Length' INTEGER, 'FindList' INTEGER, 'DisplayIndex' INTEGER);", "TEMP", TempTablePrefix);
                        cmd.ExecuteNonQuery();

                        Common.UpdateData(factory, conn, TempTablePrefix + "ColumnRules", dsColumnRules.Tables["ColumnRules"]);

                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // The delete and insert run inside the transaction, so the rules are
                        // replaced as a whole, not merged.
                        sb.AppendLine("DELETE FROM [ColumnRules];");
                        sb.AppendLine(string.Format("INSERT INTO [ColumnRules] SELECT * FROM [{0}ColumnRules];", TempTablePrefix));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// tableName must not be null. It is trimmed and uppercased, but the stored TableName is
        /// only uppercased, so a stored name with surrounding spaces does not match.
        /// </summary>
        public DataTable GetColumnRules(string tableName)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = tableName.Trim().ToUpper();
                    cmd.Parameters.Add(p1);
                    // Rows come back sorted by DisplayIndex.
                    cmd.CommandText = "SELECT * FROM [ColumnRules] WHERE UPPER(TableName)=? ORDER BY DisplayIndex";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
    }
}
