/*
 * Maintains the local DictSize table, which ties each size of a size class to a display index and
 * a field name, and answers queries on it. WriteDictSize replaces the whole table in one
 * transaction, first staging the rows in a temporary table filled by Common.UpdateData.
 * GetSizeFieldName joins DictSize to Goods to find the field for one size of one goods item.
 * GetDictSize returns every row of a size class, and GetMaxSizeCount reads the largest
 * DisplayIndex. Each method opens and closes its own connection, so no call depends on another.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    public class DictSizeBusiness
    {

        /// <summary>
        /// dsDictSize is expected to contain a table named "DictSize". Its rows fully replace the
        /// current DictSize content.
        /// </summary>
        public void WriteDictSize(DataSet dsDictSize) {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection cn = factory.CreateConnection()) {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbTransaction trans = cn.BeginTransaction()) {
                    using (DbCommand cmd = cn.CreateCommand()) {
                        // The staging table must line up with DictSize in column count and order,
                        // because the copy below uses SELECT *. As a TEMP table, it is private to
                        // this connection and disappears when the connection closes.
                        cmd.CommandText = string.Format(
                            "CREATE {0} TABLE '{1}DictSize' ('Size' VARCHAR COLLATE NOCASE NOT NULL,'Size_Class' VARCHAR COLLATE NOCASE NOT NULL,'DisplayIndex' INTEGER,'FieldName' VARCHAR COLLATE NOCASE,'Posted' INTEGER, 'UpdateTimeStamp' BINARY(8));\r\n",
                            "TEMP", "tmp_");
                        cmd.ExecuteNonQuery();

                        //Create DbDataAdapter and CommandBuilder for temporary table
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;

                        StringBuilder sbSql = new StringBuilder();

                        //Update DictSize to Temporary table
                        Common.UpdateData (factory, cn, "tmp_DictSize", dsDictSize.Tables["DictSize"]);

                        //Batch Excute using Sql syntax
                        sbSql.Length = 0;
                        // Deleting everything first makes the write a full replacement. Sizes
                        // absent from the DataSet are gone once the transaction commits.
                        sbSql.AppendLine("DELETE FROM [DictSize];");

                        sbSql.AppendLine(string.Format("INSERT INTO  [DictSize] SELECT * FROM [{0}DictSize];",
                            "tmp_"));

                        cmd.CommandText = sbSql.ToString();
                        cmd.ExecuteNonQuery();
                    } // using
                    trans.Commit();
                } // using
            } // using
        }

        public long GetMaxDictSizeTimestamp () {
            return 0;
        }

        /// <summary>
        /// 获得尺码对应字段名称
        /// </summary>
        /// <returns></returns>
        public string GetSizeFieldName(string goods, string size)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbCommand cmd = cn.CreateCommand())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.AppendLine("SELECT s.FieldName FROM DictSize s");
                    sql.AppendLine("INNER JOIN Goods g ON s.Size_Class=g.Size_Class");
                    // The size is compared after RTRIM and without regard to case. Goods_No must
                    // equal the value from GenericBusiness.GetGoods. The parameters are
                    // positional, so the two Add calls must stay in the same order as the ? marks.
                    sql.AppendLine(string.Format("WHERE RTRIM(s.Size) COLLATE NOCASE=? AND g.Goods_No=?"));
                    cmd.CommandText = sql.ToString();

                    //Padding parameters
                    DbParameter parameter = factory.CreateParameter();
                    // Size is trimmed and upper-cased. The comparison is NOCASE, so the case change
                    // does not alter which row matches.
                    parameter.Value = size.Trim().ToUpper();
                    cmd.Parameters.Add(parameter);

                    DbParameter parameter2 = factory.CreateParameter();
                    parameter2.Value = GenericBusiness.GetGoods(goods);
                    cmd.Parameters.Add(parameter2);

                    // Only the first matching row's FieldName is used, with surrounding blanks
                    // removed. No match or a NULL FieldName returns an empty string.
                    object obDesc = cmd.ExecuteScalar();
                    if (obDesc!=DBNull.Value && obDesc != null) {
                        return obDesc.ToString().Trim();
                    }
                    else return "";
                } // using
            } // using
        }

        /// <summary>
        /// Get DictSize DataTable by size class.
        /// </summary>
        /// <param name="size_class"></param>
        /// <returns></returns>
        public DataTable GetDictSize(string size_class)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();

            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();

                using (DbCommand cmd = cn.CreateCommand())
                {
                    DbParameter parameter = factory.CreateParameter();
                    // For example, " ab " becomes "AB" and matches rows whose Size_Class is "ab
                    // ", because RTRIM and NOCASE ignore trailing blanks and case. A null
                    // size_class throws.
                    parameter.Value = size_class.Trim().ToUpper();
                    cmd.Parameters.Add(parameter);

                    cmd.CommandText = "SELECT * FROM [DictSize] WHERE (RTRIM(size_class) COLLATE NOCASE)=?";

                    DbDataAdapter adapter = factory.CreateDataAdapter();

                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();

                    adapter.Fill(ds);

                    // Fill places the result in the DataSet's first table. When no rows match, the
                    // caller gets a table with no rows.
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获得最多的尺码数量
        /// </summary>
        /// <returns></returns>
        public int GetMaxSizeCount()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();

            int maxSizeCount = 0;

            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbCommand cmd = cn.CreateCommand())
                {
                    // MAX yields NULL when DictSize is empty, and the check below turns that into
                    // 0. For example, DisplayIndex values 1 through 12 give 12.
                    cmd.CommandText = "SELECT MAX(DisplayIndex) FROM DictSize";
                    object obDesc = cmd.ExecuteScalar();
                    if (obDesc != null && obDesc != DBNull.Value)
                    {
                        // If the value does not parse as an Int32, TryParse sets maxSizeCount to
                        // 0.
                        Int32.TryParse(obDesc.ToString(), out maxSizeCount);
                    }
                } // using
            }// using
            return maxSizeCount;
        }
    }
}
