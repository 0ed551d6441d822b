/*
 * Removes lapsed and canceled promotions from the local database, and reports which of a given set
 * of promotion IDs still exist. DeleteLoseData builds a per-connection temporary list of IDs in
 * three steps: it adds promotions that lapsed before the given day, drops those flagged with
 * SpDateType 2, then adds canceled ones. It then deletes those IDs from SPromoEx and its related
 * tables inside one transaction. The list is built outside the transaction and must be complete
 * before the first delete, because every delete reads from it. CheckSpromoExExist copies a
 * caller's table of IDs into a uniquely named table and joins it with SPromoEx to return the IDs
 * found.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using Torvoza.Core;
using Torvoza.Common.GenericCommon;

namespace Dorvitec.LocalBusiness
{
    public partial class SPromoEx
    {
        /// <summary>
        /// Takes a cutoff day and removes expired and canceled promotions. The set of IDs is fixed
        /// first in a temporary table, and then every delete filters on that table, so removing the
        /// SPromoEx rows early does not hide the related rows still to be deleted. A failure during
        /// the deletes rolls all of them back and rethrows. A failure while the list is being built
        /// throws before any promotion data is removed.
        /// </summary>
        public static void DeleteLoseData(DateTime dtCheckDate)
        {
            // One builder is reused for every statement; each step calls Clear before appending,
            // so no earlier SQL is carried into the next command.
            StringBuilder sbSQL = new StringBuilder();
            DbProviderFactory fact = Common.NewDbProviderFactory();

            // The using block closes the connection at its end, which also ends the life of the
            // temporary ID list created on it.
            using (DbConnection cnn = fact.CreateConnection())
            {
                // The connection string holds only the data source taken from Common.DataBaseName;
                // the provider comes from the shared factory above.
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // A fixed name is enough here because the table is temporary and lives only on the
                // connection this method opens for itself.
                string tbSPromoID = "tempSpromo";
                sbSQL.Clear();
                // The list has one VARCHAR column and no key, so the same ID may appear more than
                // once; the IN filters below treat duplicates as a single match.
                sbSQL.AppendLine("CREATE TEMPORARY TABLE " + tbSPromoID + "('SpromoID' VARCHAR)");
                // The list-building commands have no transaction attached because they run before
                // BeginTransaction; their effects stay even if the deletes later roll back.
                DbCommand cmd = cnn.CreateCommand();
                cmd.CommandText = sbSQL.ToString();
                cmd.ExecuteNonQuery();

                //获取需要删除的Spromo
                sbSQL.Clear();
                sbSQL.AppendLine("INSERT INTO " + tbSPromoID + "(SpromoID)");
                sbSQL.AppendLine("SELECT SpromoID  ");
                sbSQL.AppendLine("FROM SpromoEx A ");
                // The cutoff is written as a quoted day string, so the time part of dtCheckDate
                // plays no role. A promotion whose LapseDate falls before that day is listed; one
                // lapsing on the cutoff day itself is not.
                sbSQL.AppendLine("WHERE LapseDate < '" + dtCheckDate.ToString("yyyy-MM-dd") + "'");
                cmd = cnn.CreateCommand();
                cmd.CommandText = sbSQL.ToString();
                cmd.ExecuteNonQuery();
                //删除循环性单据
                sbSQL.Clear();
                // This runs before the canceled rows are added, so the SpDateType exclusion spares
                // only lapsed promotions. A canceled promotion with SpDateType 2 is still added by
                // the next step and purged.
                sbSQL.AppendLine("DELETE FROM " + tbSPromoID);
                sbSQL.AppendLine(string.Format("WHERE SpromoID IN (SELECT SpromoID FROM SpromoExProp WHERE " +
                    " SpromoExProp.Name = 'SpDateType' AND SpromoExProp.Value = '2')", tbSPromoID));
                cmd = cnn.CreateCommand();
                cmd.CommandText = sbSQL.ToString();
                cmd.ExecuteNonQuery();

                //取作废单据
                sbSQL.Clear();
                // Canceled promotions are listed whatever their LapseDate. One that is both lapsed
                // and canceled is inserted twice, which changes nothing for the IN filters.
                sbSQL.AppendLine("INSERT INTO " + tbSPromoID + "(SpromoID)");
                sbSQL.AppendLine("SELECT SpromoID  ");
                sbSQL.AppendLine("FROM SpromoEx A ");
                sbSQL.AppendLine("WHERE Cancel = 1 ");
                cmd = cnn.CreateCommand();
                cmd.CommandText = sbSQL.ToString();
                cmd.ExecuteNonQuery();

                // All deletes below share this transaction, so either every listed promotion is
                // removed from all of these tables or none of them is.
                DbTransaction trans = cnn.BeginTransaction();
                try
                {
                    // The parent table goes first. This order works because each delete filters on
                    // the temporary list, not on SPromoEx, so the related rows are still found
                    // after their parent is gone.
                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoEx ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    // Every command below repeats this assignment; a command from CreateCommand
                    // starts with no transaction set and must be given trans before it runs.
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    // The related tables follow, each matched by SPromoID against the same list.
                    // Their relative order has no effect because no later statement reads any of
                    // them.
                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExTime ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    // An ID with no rows in a given table simply deletes nothing there, so
                    // promotions of any type can pass through the whole sequence of tables.
                    sbSQL.AppendLine("DELETE FROM SPromoExVip ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExWeek ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExYear ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SpromoExCustomer ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExDay ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExGoodsCondition ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExGoodsContent ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExMonth ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExOverlap ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    // The property rows used earlier to exclude SpDateType 2 promotions are
                    // removed here too. The list was already fixed, so this does not change which
                    // IDs are purged.
                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExProp ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    // The numbered SpType tables are cleared with the same statement shape, and
                    // only the table name changes between blocks. Adding a table means copying a
                    // block, including its Transaction assignment.
                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType1 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType2 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType3 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType4 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType5 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType6 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType7 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType8 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType9 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType11 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType12 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType13 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType14 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType15 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType16 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType17 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType18 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType19 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType20 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType21 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType22 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType24 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType25 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType26 ");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    sbSQL.Clear();
                    // No trailing space follows this table name, but AppendLine adds a line break,
                    // which keeps the name apart from the WHERE clause.
                    sbSQL.AppendLine("DELETE FROM SPromoExSpType27");
                    sbSQL.AppendLine("WHERE SPromoID IN (SELECT SPromoID FROM " + tbSPromoID + ")");
                    cmd = cnn.CreateCommand();
                    cmd.CommandText = sbSQL.ToString();
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                    // Commit runs only after every delete has succeeded. The temporary list is not
                    // part of what is committed and is discarded with the connection.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback undoes the deletes already run in this transaction; the exception
                    // is then passed on to the caller.
                    if (trans != null) trans.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Returns the subset of the given IDs that have an SPromoEx row. dtSPromoID must contain a
        /// SPromoID column, since the join reads B.SPromoID. An ID listed twice in the input comes
        /// back once per matching input row, and with no input rows the join finds nothing.
        /// </summary>
        public static DataTable CheckSpromoExExist(DataTable dtSPromoID)
        {
            DbProviderFactory fact = Common.NewDbProviderFactory();

            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // A GUID in N format gives 32 hex digits, so each call writes to a table name that
                // no other call uses.
                string strTempBillExportTable = "##" + Guid.NewGuid().ToString("N");
                GenericBusiness bty = new GenericBusiness();
                // The input rows are copied into that table so the database can join against them
                // in one query.
                bty.WriteTableToDB(fact, cnn, null, dtSPromoID, strTempBillExportTable, true, true);
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = string.Format(@"SELECT A.SPromoID FROM SPromoEx A
                                         INNER JOIN [{0}] B ON A.SPromoID = B.SPromoID", strTempBillExportTable);
                    // A new adapter fills a fresh DataSet. The single SELECT produces Tables[0],
                    // which is returned as a disconnected table after the connection closes.
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }
    }
}
