/*
 * Replaces the local DictColor table with the rows of a supplied DataSet, and looks up a color
 * name by its ID. The write stages the incoming rows in a temporary table through
 * Common.UpdateData, then empties DictColor and copies the staged rows in, all within one
 * transaction. Each method opens its own connection from Common.NewDbProviderFactory and
 * Common.DataBaseName, so calls share no state and need no order.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    public class DictColorBusiness
    {

        /// <summary>
        /// dsDictColor is expected to contain a table named "DictColor". Its rows become the
        /// complete new content of DictColor.
        /// </summary>
        public void WriteDictColor (DataSet dsDictColor) {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection cn = factory.CreateConnection()) {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbTransaction trans = cn.BeginTransaction()) {
                    using (DbCommand cmd = cn.CreateCommand()) {
                        // The copy below uses SELECT *, so this staging table's columns must match
                        // DictColor in number and order. Because it is a TEMP table, it belongs to
                        // this connection alone and is dropped when cn closes.
                        cmd.CommandText = string.Format(
                            @"CREATE {0} TABLE '{1}DictColor' ('ColorID' VARCHAR COLLATE NOCASE NOT NULL ,'Color' VARCHAR COLLATE NOCASE,'ColorGroup'VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8));",
                            "TEMP", "tmp_");
                        cmd.ExecuteNonQuery();

                        //Create DbDataAdapter and CommandBuilder for temporary table
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;

                        StringBuilder sbSql = new StringBuilder();

                        //Update DictColor to Temporary table
                        Common.UpdateData (factory, cn, "tmp_DictColor", dsDictColor.Tables["DictColor"]);

                        //Batch Excute using Sql syntax
                        sbSql.Length = 0;
                        // The delete and the copy go in one command text and run before Commit. If
                        // either throws, Commit is never reached.
                        sbSql.AppendLine("DELETE FROM [DictColor];");

                        sbSql.AppendLine(string.Format("INSERT INTO  [DictColor] SELECT * FROM [{0}DictColor];",
                            "tmp_"));

                        cmd.CommandText = sbSql.ToString();
                        cmd.ExecuteNonQuery();
                    } // using
                    trans.Commit();
                } // using
            } // using
        }

        public long GetMaxDictColorTimestamp () {
            return 0;
        }

        public string GetColor(string colorId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbCommand cmd = cn.CreateCommand())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.AppendLine("SELECT Color FROM DictColor");
                    sql.AppendLine(string.Format("WHERE RTRIM(ColorID)=?"));
                    cmd.CommandText = sql.ToString();

                    //Padding parameters
                    DbParameter parameter = factory.CreateParameter();
                    // Both sides are trimmed. RTRIM drops trailing blanks stored in ColorID, and
                    // Trim strips the argument, so " 01 " matches a stored "01  ". A null colorId
                    // throws here.
                    parameter.Value = colorId.Trim();
                    cmd.Parameters.Add(parameter);

                    object obColor = cmd.ExecuteScalar();
                    // ExecuteScalar yields the first column of the first row. A missing row (null)
                    // or a NULL Color gives an empty string, never null.
                    if (obColor!=DBNull.Value && obColor != null) {
                        return obColor.ToString();
                    }
                    else return "";
                } // using
            } // using
        }
    }
}
