/*
 * Replaces the local DictWeather table from a supplied DataSet and reads it back, either as a
 * DataTable or as an array of strings. WriteDictWeather stages the rows in a temporary table
 * through Common.UpdateData, then swaps them into DictWeather within one transaction.
 * GetDictWeather builds its array from the table returned by GetDictWeatherDataTable, and each
 * call opens its own connection.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    public class DictWeatherBusiness
    {

        /// <summary>
        /// dsWeather is expected to contain a table named "DictWeather". Its rows become the whole
        /// new content of DictWeather.
        /// </summary>
        public void WriteDictWeather(DataSet dsWeather)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();
                using (DbTransaction trans = cn.BeginTransaction())
                {
                    using (DbCommand cmd = cn.CreateCommand())
                    {
                        // The copy below uses SELECT *, so this staging table needs DictWeather's
                        // columns in the same order. Being TEMP, it is dropped with the connection
                        // and needs no cleanup.
                        cmd.CommandText = string.Format(
                            @"CREATE {0} TABLE '{1}DictWeather' ('Weather' VARCHAR COLLATE NOCASE NOT NULL, 'UpdateTimeStamp' BINARY(8));",
                            "TEMP", "tmp_");
                        cmd.ExecuteNonQuery();

                        //Create DbDataAdapter and CommandBuilder for temporary table
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;

                        StringBuilder sbSql = new StringBuilder();

                        //Update DictWeather to Temporary table
                        Common.UpdateData(factory, cn, "tmp_DictWeather", dsWeather.Tables["DictWeather"]);

                        //Batch Excute using Sql syntax
                        sbSql.Length = 0;
                        // Deleting first makes this a full replacement. Weathers missing from the
                        // DataSet are removed once the transaction commits.
                        sbSql.AppendLine("DELETE FROM [DictWeather];");

                        sbSql.AppendLine(string.Format("INSERT INTO  [DictWeather] SELECT * FROM [{0}DictWeather];",
                            "tmp_"));

                        cmd.CommandText = sbSql.ToString();
                        cmd.ExecuteNonQuery();
                    } // using
                    trans.Commit();
                } // using
            } // using
        }

        public long GetMaxDictWeatherTimestamp()
        {
            return 0;
        }

        /// <summary>
        /// 获得Weathers表
        /// </summary>
        /// <returns></returns>
        public DataTable GetDictWeatherDataTable()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();

            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cn.Open();

                using (DbCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM [DictWeather]";

                    DbDataAdapter adapter = factory.CreateDataAdapter();

                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();

                    adapter.Fill(ds);

                    // The table is filled before the connection is disposed, so the caller can
                    // keep using it afterwards. An empty DictWeather yields a table with no rows.
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 从本地数据库中获得天气状况
        /// </summary>
        /// <returns></returns>
        public string[] GetDictWeather()
        {
            DataTable dt = GetDictWeatherDataTable();

            string[] weathers = new string[dt.Rows.Count];

            // Only the first column of each row is read, and a NULL becomes an empty string. For
            // example, three rows give a three-element array in the order the query returned them.
            for (int i = 0; i < dt.Rows.Count; i++) {
                object obj = dt.Rows[i][0];
                if (obj == DBNull.Value) obj = "";
                weathers[i] = obj.ToString();
            }

            return weathers;
        }
    }
}
