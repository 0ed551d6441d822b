/*
 * Replaces the whole BarcodeSetting table with the first table of a DataSet and reads it back,
 * either all rows or only those for one barcode length. The write stages the rows in a temporary
 * work table on its own connection. It then deletes every existing row and inserts the staged ones
 * inside one transaction. Each method first calls Common.CreateTable for BarcodeSetting before
 * touching it.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    public class BarcodeSettingBusiness
    {
        /// <summary>
        /// Returns only on a null DataSet. An empty first table still runs the delete, which clears
        /// BarcodeSetting. A DataSet with no tables throws at Tables[0].
        /// </summary>
        public void WriteBarcodeSetting(DataSet ds)
        {
            if (ds == null)
            {
                return;
            }
            Common.CreateTable("BarcodeSetting");
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string strTempTableName = "TEMP";

                        // The TEMP table is visible only on this connection, which is why conn is
                        // passed to Common.UpdateData below.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}BarcodeSetting' (
        [AutoID] INT NULL ,
        [BarcodeMode] VARCHAR(50) NULL ,
        [Length] INT NULL ,
        [StartBit] INT NULL ,
        [EndBit] INT NULL 
        )", strTempTableName, "work_");
                        cmd.ExecuteNonQuery();
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;
                        StringBuilder sb = new StringBuilder();
                        Common.UpdateData(factory, conn, "work_BarcodeSetting", ds.Tables[0]);
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [BarcodeSetting];");
                        // SELECT * copies by position, so the work table's column order (AutoID,
                        // BarcodeMode, Length, StartBit, EndBit) must match BarcodeSetting's.
                        sb.AppendLine(string.Format("INSERT INTO  [BarcodeSetting] SELECT * FROM [{0}BarcodeSetting];", "work_"));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    // An exception before this line leaves the transaction uncommitted, and
                    // disposing it rolls it back, so the old settings stay.
                    tran.Commit();
                }
            }
        }

        public DataTable GetBarcodeSettingData()
        {
            Common.CreateTable("BarcodeSetting");
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM [BarcodeSetting]";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// len is an int, so formatting it into the SQL yields a plain number. For example, 13
        /// gives "WHERE Length=13" and returns the settings for 13-character barcodes.
        /// </summary>
        public DataTable GetBarcodeSettingData(int len)
        {
            Common.CreateTable("BarcodeSetting");
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT * FROM [BarcodeSetting] WHERE Length={0}", len);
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
