/*
 * Stores and reads a lookup table that gives a length for each table-and-column pair.
 * WriteColumnLength creates the permanent ColumnLength table when it does not exist yet. It then
 * replaces the table's whole contents from a DataSet through a TEMP staging table inside a
 * transaction. GetColumnLengthData returns the whole table, and GetColumnLength looks up a single
 * entry.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 表格列长度
    /// </summary>
    public class ColumnLengthBusiness
    {
        private const string TempTablePrefix = "tmp_";

        /// <summary>
        /// Replaces every row of [ColumnLength] with the rows of the DataSet's first table. A null
        /// DataSet returns without doing anything.
        /// </summary>
        public void WriteColumnLength(DataSet ds)
        {
            if (ds == null)
                return;
            DbProviderFactory factory = Common.NewDbProviderFactory();

            GenericBusiness gBus = new GenericBusiness();
            // The existence check runs through GenericBusiness before this method's own connection
            // is opened.
            bool isTableExist = gBus.ExistsTable("ColumnLength");

            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                if (!isTableExist)
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Both format arguments are empty, so this creates the permanent,
                        // non-temporary table named ColumnLength. It uses the same columns as the
                        // staging table below.
                        cmd.CommandText = string.Format("CREATE {0} TABLE '{1}ColumnLength' ('TableName' VARCHAR COLLATE NOCASE NOT NULL,'ColumnName' VARCHAR COLLATE NOCASE NOT NULL,'Length' INTEGER);", "", "");

                        cmd.ExecuteNonQuery();
                    }
                }

                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // The staging table's column order must match [ColumnLength], because the
                        // INSERT uses SELECT * and maps columns by position.
                        cmd.CommandText = string.Format("CREATE {0} TABLE '{1}ColumnLength' ('TableName' VARCHAR COLLATE NOCASE NOT NULL,'ColumnName' VARCHAR COLLATE NOCASE NOT NULL,'Length' INTEGER);", "TEMP", TempTablePrefix);
                        cmd.ExecuteNonQuery();

                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;

                        StringBuilder sb = new System.Text.StringBuilder();

                        // Takes Tables[0] by index, whatever that table is named.
                        Common.UpdateData(factory, conn, TempTablePrefix + "ColumnLength", ds.Tables[0]);

                        sb.Length = 0;
                        // DELETE and INSERT run in the same transaction. If the copy fails before
                        // the commit, the old rows are not replaced.
                        sb.AppendLine("DELETE FROM [ColumnLength];");
                        sb.AppendLine(string.Format("INSERT INTO  [ColumnLength] SELECT * FROM [{0}ColumnLength];", TempTablePrefix));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns every row of [ColumnLength] as the first table of a new DataSet.
        /// </summary>
        public DataTable GetColumnLengthData()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM [ColumnLength]";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取指定表/列的长度
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="columnName">列名</param>
        /// <returns></returns>
        public int GetColumnLength(string tableName, string columnName)
        {
            // tableName and columnName must not be null, since both are trimmed. Both sides of the
            // comparison are trimmed and uppercased, so " orders " and "Name" match a stored
            // "Orders" and "NAME ".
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

                    DbParameter p2 = factory.CreateParameter();
                    p2.Value = columnName.Trim().ToUpper();
                    cmd.Parameters.Add(p2);
                    cmd.CommandText = "SELECT Length FROM [ColumnLength] WHERE UPPER(TRIM(TableName))=? AND UPPER(TRIM(ColumnName))=? ";
                    object obj = cmd.ExecuteScalar();
                    // Returns 0 when no row matches, when Length is NULL, or when the value does
                    // not parse as an integer. If several rows match, the first one returned is
                    // used.
                    if (obj == DBNull.Value || obj == null)
                        return 0;
                    int result = 0;
                    Int32.TryParse(obj.ToString(), out result);
                    return result;
                }
            }
        }
    }
}
