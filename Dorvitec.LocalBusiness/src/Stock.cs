/*
 * Keeps a local CustomerStock table of per-customer stock by goods, color and length, with one
 * integer column s1..sN per size, where N comes from DictSizeBusiness.GetMaxSizeCount.
 * CreateStockTable makes the table if it is missing and adds any size columns it lacks. WriteStock
 * calls it first, then replaces one customer's rows inside a transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Text;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness  
{
    public class Stock
    {
        /// <summary>
        /// Placeholders: {0} a keyword such as TEMP, {1} a table-name prefix, {2} an existence
        /// clause, {3} extra column definitions, each starting with a comma.
        /// </summary>
        public const string StockTable = @"CREATE {0} TABLE {2} [{1}CustomerStock] (
            [Customer_ID] VARCHAR(50) NOT NULL,
            [Goods_No] VARCHAR(50) NOT NULL,
            [ColorID] VARCHAR(50) NOT NULL,
            [Long] VARCHAR(50) NOT NULL
            {3}
            )";

        public static void CreateStockTable()
        { 
			string sql =string.Empty;
 			System.Text.StringBuilder sbSql =new System.Text.StringBuilder();
			int iCount = new DictSizeBusiness().GetMaxSizeCount();
            DbProviderFactory fact = Common.NewDbProviderFactory();

            sbSql.Length = 0;
            // For N = 2 this yields ",[s1] INTEGER" and ",[s2] INTEGER" lines, which land after
            // the Long column.
            for (int i = 1; i <= iCount; i++)
            {
                sbSql.AppendLine(string.Format(",[s{0}] INTEGER ", i));
            }


            using (DbConnection cnn = fact.CreateConnection())
            {

                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cmd = cnn.CreateCommand())
                {
					sql = string.Format(StockTable, "", "", "IF NOT EXISTS", sbSql.ToString());
                    // IF NOT EXISTS leaves an existing table with its old size columns, so the
                    // sizes added since are added as columns.
                    cmd.CommandText = string.Format(StockTable, "", "", "IF NOT EXISTS", sbSql.ToString());
                    cmd.ExecuteNonQuery();
                    for (int i = 1; i <= iCount; i++)
                    {
                        if (new GenericBusiness().ExistsField("CustomerStock", "s" + i)) continue;
                        cmd.CommandText = string.Format("ALTER TABLE [CustomerStock] ADD [s{0}] INTEGER;", i);
                        cmd.ExecuteNonQuery();
                    }
                }
            }         
        } 

        public static void WriteStock(DataSet dsStock)
        {
            // An empty CustomerStock table returns before anything is created or deleted.
            if (dsStock.Tables["CustomerStock"].Rows.Count == 0)
                return;
            CreateStockTable();

            // Every row is written under the first row's Customer_ID, and only that customer's old
            // rows are deleted, so the set should hold one customer.
            string custId = dsStock.Tables["CustomerStock"].Rows[0]["Customer_ID"].ToString();

            DbProviderFactory fact = Common.NewDbProviderFactory();
            int iSize = new DictSizeBusiness().GetMaxSizeCount();

            StringBuilder sbTempSql = new StringBuilder();
            StringBuilder sbSql = new StringBuilder();

            sbTempSql.Length = 0;
            for (int i = 1; i <= iSize; i++)
            {
                sbTempSql.Append(string.Format(",[s{0}] ", i));
            }   

            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // The delete and all inserts share one transaction; if any statement throws, the
                // transaction is disposed uncommitted and the old rows remain.
                using (DbTransaction tran = cnn.BeginTransaction())
                {

                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        sbSql.Clear();
                        sbSql.Append("DELETE FROM [CustomerStock] WHERE Customer_ID = ?");
                        AddParameter(fact, cmd, custId.Trim());

                        cmd.CommandText = sbSql.ToString();
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        foreach (DataRow dr in dsStock.Tables[0].Rows)
                        {
                            // Parameters are positional, so they are cleared for each row and
                            // added in the same order as the column list.
                            cmd.Parameters.Clear();
                            sbSql.Clear();
                            sbSql.AppendFormat("INSERT INTO [CustomerStock] (Customer_ID,Goods_No,ColorID,Long {0})", sbTempSql);
                            sbSql.AppendLine("  VALUES(?,?,?,?");
                            AddParameter(fact, cmd, custId.Trim());
                            AddParameter(fact, cmd, dr["Goods_No"].ToString().Trim());
                            AddParameter(fact, cmd, dr["ColorID"].ToString().Trim());
                            AddParameter(fact, cmd, dr["Long"].ToString().Trim());

                            // Example with N = 3: the column list ends with [s1],[s2],[s3], there
                            // are seven '?' markers, and the row must have columns S1 to S3.
                            for (int i = 1; i <= iSize; i++)
                            {
                                sbSql.Append(",?");
                                AddParameter(fact, cmd, dr["S" + i.ToString()]);
                            }
                            sbSql.Append(")");
                            cmd.CommandText = sbSql.ToString();
                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Appends an unnamed parameter; its position in the collection is what binds it to the
        /// matching '?' in the command text.
        /// </summary>
        private static void AddParameter(DbProviderFactory fact, DbCommand cmd, object value)
        {
            DbParameter par = fact.CreateParameter();
            par.Value = value;
            cmd.Parameters.Add(par);
        }

    }
}
