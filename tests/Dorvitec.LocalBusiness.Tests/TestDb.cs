/*
 * Base for the local library tests. Each instance points the library's static database name at a
 * new temp file and deletes that file on dispose. Helpers build DataTables from compact column
 * specs and run raw SQL against the current file. Test parallelization is off because the database
 * name is process-wide static state.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvitec.LocalBusiness.Tests
{
    /// <summary>
    /// Each test class instance (one per test) points the library at a fresh database file.
    /// </summary>
    public abstract class TestDb : IDisposable
    {
        protected readonly string DbFile;

        protected TestDb()
        {
            // The GUID in the file name keeps each test's file apart from the others.
            DbFile = Path.Combine(Path.GetTempPath(), "lb_" + Guid.NewGuid().ToString("N") + ".rg");
            Common.DataBaseName = DbFile;
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still locked is left behind without failing
            // the test.
            try { File.Delete(DbFile); } catch (IOException) { }
        }

        /// <summary>A table with the given columns ("Name" or "Name:Type") and rows.</summary>
        protected static DataTable Table(string name, string columns, params object[][] rows)
        {
            DataTable dt = new DataTable(name);
            foreach (string col in columns.Split(','))
            {
                string[] parts = col.Split(':');
                // A bare name gives a string column; "PosDate:DateTime" gives System.DateTime, and
                // "Byte[]" gives a byte-array column.
                Type type = parts.Length == 1 ? typeof(string) : Type.GetType("System." + parts[1]);
                dt.Columns.Add(parts[0].Trim(), type);
            }
            foreach (object[] row in rows) dt.Rows.Add(row);
            return dt;
        }

        protected static DataSet Ds(params DataTable[] tables)
        {
            var ds = new DataSet();
            foreach (DataTable t in tables) ds.Tables.Add(t);
            return ds;
        }

        /// <summary>Loads goods rows as the server sends them, with no colours or lengths.</summary>
        protected static void LoadGoods(DataTable goods)
        {
            // The colour, dictionary colour and length tables each carry only a Goods_No column
            // and no rows.
            new GoodsBusiness().WriteGoods(Ds(goods, Table("GoodsColor", "Goods_No"), Table("DictGoodsColor", "Goods_No"), Table("GoodsLong", "Goods_No")));
        }

        protected static object Scalar(string sql)
        {
            var fact = Common.NewDbProviderFactory();
            using (var cnn = fact.CreateConnection())
            {
                // Opens its own connection to whatever file the library points at now.
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
