/*
 * Writes one batch of promotion data from a DataSet into the local database inside a single
 * transaction. WriteSPromoEx first runs a SQL template for each staging table. The CREATE INDEX
 * statements that follow expect each of these tables to exist under Common.TablePrefix plus its
 * base name. It then indexes those staging tables and passes each matching DataTable to
 * Common.UpdateData. Next it merges every staging table into its permanent table. For each
 * SPromoID found in staging it deletes the stored rows and inserts the staged ones, normalizing
 * some text columns on the way. Finally it rewrites the customer's row in UpdateTimeList, lets an
 * optional plugin write on the same connection and transaction, and commits.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Data;

namespace Dorvitec.LocalBusiness
{
    public partial class SPromoEx
    {
        /// <summary>
        /// Replaces the stored rows of every promotion present in dsSPromoEx and advances the
        /// update mark for customerID. The DataSet is read by table name: the header table under
        /// SPromoEx.tableName and the child tables under the names used further down. customerID is
        /// used only for the UpdateTimeList row. Any exception propagates to the caller once the
        /// using blocks have disposed the command, the transaction and the connection. Because
        /// Commit is the final step, the transaction is left uncommitted in that case.
        /// </summary>
        public static void WriteSPromoEx(DataSet dsSPromoEx, string customerID)
        {
            
            // An empty header table ends the call before any connection is opened. No staging
            // tables are made, no child rows are written even if child tables hold rows, and
            // UpdateTimeList keeps its old mark. The guard also protects the final-row lookup near
            // the end, which would otherwise index row -1. If the DataSet has no table by this
            // name, the indexer returns null and reading Rows throws.
            if (dsSPromoEx.Tables[SPromoEx.tableName].Rows.Count == 0)
                return;
            // The same factory builds the connection here, is handed to every Common.UpdateData
            // call and to the plugin, and creates the UpdateTimeList parameters, so all of them
            // come from one provider.
            DbProviderFactory factory = Common.NewDbProviderFactory();
            // Disposing the connection at the end of this block closes it on every path, including
            // after an exception in any statement below.
            using (DbConnection DbConn = factory.CreateConnection())
            {
                // The connection string carries only a Data Source pointing at
                // Common.DataBaseName; no other keys are added here.
                DbConn.ConnectionString = "Data Source=" + Common.DataBaseName;
                DbConn.Open();
                // One transaction spans the staging statements, the merges into the permanent
                // tables, the UpdateTimeList rewrite and the plugin call. The delete-then-insert
                // merges depend on this. If an insert fails after its delete has run, the
                // uncommitted transaction is disposed at the end of this block and the delete is
                // rolled back with it. A promotion is therefore not left without its rows.
                using (DbTransaction trans = DbConn.BeginTransaction())
                {
                    // This first command is reused for every staging-table template and every
                    // staging index; each merge further down gets a fresh command of its own.
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Each template is formatted with three arguments:
                        // Common.DataBaseTempTablePrefix as {0}, Common.TablePrefix as {1} and an
                        // empty string as {2}. The CREATE INDEX statements below address the
                        // tables as Common.TablePrefix plus the base name. For example, a prefix
                        // of tmp_ gives tmp_SPromoEx, so these templates must produce tables under
                        // exactly those names.
                        DbCmd.CommandText = string.Format(SPromoExTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        // Every statement on this command runs under trans; the assignments
                        // repeated after each CommandText change set the same object again and
                        // alter nothing.
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        // Staging tables are made in the same order the merges run later. The
                        // header comes first, then the customer, property, goods condition and
                        // goods content tables, all keyed by SPromoID.
                        DbCmd.CommandText = string.Format(SPromoExCustomerTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExPropTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExGoodsConditionTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExGoodsContentTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        // The year, month, day, week and time staging tables hold the schedule
                        // rows that are merged one-to-one into their permanent tables further
                        // down.
                        DbCmd.CommandText = string.Format(SPromoExYearTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExMonthTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExDayTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExWeekTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExTimeTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        // The numbered SpType staging tables follow. Each holds the parameters of
                        // one promotion kind and is merged below with its own column list.
                        DbCmd.CommandText = string.Format(SPromoExSpType1Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType2Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType3Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType4Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType5Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType6Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType7Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType8Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType9Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        // The numbering steps from 9 to 11 here. The index, load and merge steps
                        // use the same sequence, so a new SpType table has to be added to the
                        // templates, the indexes, the loads, the merges and the DataSet alike.
                        DbCmd.CommandText = string.Format(SPromoExSpType11Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType12Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType13Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType14Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType15Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType16Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType17Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType18Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType19Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType20Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType21Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType22Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType23Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType24Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        // SPromoEx24GoodsCondition sits between SpType24 and SpType25 in every
                        // step. Its rows link to SpType24 through ID rather than to a promotion
                        // through SPromoID, which is why its index and its merge work on ID.
                        DbCmd.CommandText = string.Format(SPromoEx24GoodsConditionTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType25Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType26Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExSpType27Table, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();

                        // The overlap and VIP staging tables complete the list and are also
                        // indexed and merged last.
                        DbCmd.CommandText = string.Format(SPromoExOverlapTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format(SPromoExVipTable, Common.DataBaseTempTablePrefix, Common.TablePrefix, string.Empty);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();

                        // Each staging table gets an ascending index on SPromoID, the column every
                        // merge reads through SELECT SPromoID FROM the staging table. The index
                        // names embed the same prefix as the table names, so different prefixes
                        // give different index names.
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoEx ON {0}SPromoEx(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExCustomer ON {0}SPromoExCustomer(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExProp ON {0}SPromoExProp(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExGoodsCondition ON {0}SPromoExGoodsCondition(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExGoodsContent ON {0}SPromoExGoodsContent(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExYear ON {0}SPromoExYear(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExMonth ON {0}SPromoExMonth(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExDay ON {0}SPromoExDay(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExWeek ON {0}SPromoExWeek(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExTime ON {0}SPromoExTime(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType1 ON {0}SPromoExSpType1(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType2 ON {0}SPromoExSpType2(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType3 ON {0}SPromoExSpType3(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType4 ON {0}SPromoExSpType4(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType5 ON {0}SPromoExSpType5(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType6 ON {0}SPromoExSpType6(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType7 ON {0}SPromoExSpType7(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType8 ON {0}SPromoExSpType8(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType9 ON {0}SPromoExSpType9(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType11 ON {0}SPromoExSpType11(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType12 ON {0}SPromoExSpType12(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType13 ON {0}SPromoExSpType13(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType14 ON {0}SPromoExSpType14(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType15 ON {0}SPromoExSpType15(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType16 ON {0}SPromoExSpType16(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType17 ON {0}SPromoExSpType17(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType18 ON {0}SPromoExSpType18(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType19 ON {0}SPromoExSpType19(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType20 ON {0}SPromoExSpType20(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType22 ON {0}SPromoExSpType22(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType23 ON {0}SPromoExSpType23(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType24 ON {0}SPromoExSpType24(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        // This index is on ID because the SPromoEx24GoodsCondition merge selects
                        // and joins on ID, not on SPromoID.
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoEx24GoodsCondition ON {0}SPromoEx24GoodsCondition(ID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType25 ON {0}SPromoExSpType25(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType26 ON {0}SPromoExSpType26(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType27 ON {0}SPromoExSpType27(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();

                        // Indexes for the overlap and VIP staging tables, created just before data
                        // is loaded into any staging table.
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExOverlap ON {0}SPromoExOverlap(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                        DbCmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExVip ON {0}SPromoExVip(SPromoID ASC)", Common.TablePrefix);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();

                        // With tables and indexes in place, each DataTable is passed to
                        // Common.UpdateData together with the factory, the open connection and the
                        // prefixed staging name. The merge blocks read only these staging tables.
                        // A DataTable that is not passed here therefore contributes nothing to the
                        // permanent tables.
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.tableName, dsSPromoEx.Tables[SPromoEx.tableName]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.customerTableName, dsSPromoEx.Tables[SPromoEx.customerTableName]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.propTableName, dsSPromoEx.Tables[SPromoEx.propTableName]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.goodsConditionTableName, dsSPromoEx.Tables[SPromoEx.goodsConditionTableName]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.goodsContentTableName, dsSPromoEx.Tables[SPromoEx.goodsContentTableName]);
                        // From here on, the DataSet lookups use literal table names while the
                        // destinations use the SPromoEx name fields. Renaming a DataTable means
                        // changing the literal; changing a field moves only the staging
                        // destination.
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.yearTableName, dsSPromoEx.Tables["SPromoExYear"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.monthTableName, dsSPromoEx.Tables["SPromoExMonth"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.dayTableName, dsSPromoEx.Tables["SPromoExDay"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.weekTableName, dsSPromoEx.Tables["SPromoExWeek"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.timeTableName, dsSPromoEx.Tables["SPromoExTime"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType1TableName, dsSPromoEx.Tables["SPromoExSpType1"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType2TableName, dsSPromoEx.Tables["SPromoExSpType2"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType3TableName, dsSPromoEx.Tables["SPromoExSpType3"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType4TableName, dsSPromoEx.Tables["SPromoExSpType4"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType5TableName, dsSPromoEx.Tables["SPromoExSpType5"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType6TableName, dsSPromoEx.Tables["SPromoExSpType6"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType7TableName, dsSPromoEx.Tables["SPromoExSpType7"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType8TableName, dsSPromoEx.Tables["SPromoExSpType8"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType9TableName, dsSPromoEx.Tables["SPromoExSpType9"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType11TableName, dsSPromoEx.Tables["SPromoExSpType11"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType12TableName, dsSPromoEx.Tables["SPromoExSpType12"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType13TableName, dsSPromoEx.Tables["SPromoExSpType13"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType14TableName, dsSPromoEx.Tables["SPromoExSpType14"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType15TableName, dsSPromoEx.Tables["SPromoExSpType15"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType16TableName, dsSPromoEx.Tables["SPromoExSpType16"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType17TableName, dsSPromoEx.Tables["SPromoExSpType17"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType18TableName, dsSPromoEx.Tables["SPromoExSpType18"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType19TableName, dsSPromoEx.Tables["SPromoExSpType19"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType20TableName, dsSPromoEx.Tables["SPromoExSpType20"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType21TableName, dsSPromoEx.Tables["SPromoExSpType21"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType22TableName, dsSPromoEx.Tables["SPromoExSpType22"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType23TableName, dsSPromoEx.Tables["SPromoExSpType23"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType24TableName, dsSPromoEx.Tables["SPromoExSpType24"]);
                        // The e24GoodsConditionTableName field supplies the staging name for the
                        // SpType24 goods conditions, which are read from the DataTable named
                        // SPromoEx24GoodsCondition.
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.e24GoodsConditionTableName, dsSPromoEx.Tables["SPromoEx24GoodsCondition"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType25TableName, dsSPromoEx.Tables["SPromoExSpType25"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType26TableName, dsSPromoEx.Tables["SPromoExSpType26"]);                        
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.spType27TableName, dsSPromoEx.Tables["SPromoExSpType27"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.overlapTableName, dsSPromoEx.Tables["SPromoExOverlap"]);
                        Common.UpdateData(factory, DbConn, Common.TablePrefix + SPromoEx.vipTableName, dsSPromoEx.Tables["SPromoExVip"]);
                    }
                    // The merges start only after every staging table is loaded, with one command
                    // per permanent table. Each command text holds two statements: delete the
                    // stored rows of every SPromoID present in the staging table, then insert all
                    // staged rows. A promotion is thus replaced as a whole within each table, and
                    // promotions absent from the batch keep their rows. The check is per table, so
                    // a promotion staged in the header but with no staged customer rows keeps its
                    // old customer rows.
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Header rows are copied under an explicit 25-column list, so the staging
                        // table must provide every listed column under these names; any other
                        // staged column is ignored. For example, staged SPromoIDs 7 and 9 delete
                        // stored headers 7 and 9 and reinsert them from staging, while a stored
                        // header 8 is left alone.
                        string strSQL = string.Format( @"DELETE FROM [SPromoEx] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoEx]);
                            INSERT INTO [SPromoEx] (SPromoID,SPromo_Date,Manual_ID,SPromoTypeID,Description,TakeEffectDate,LapseDate,Operator,
                                Input_Date,ModifyOperator,ModifyDate,Posted,PostedDate,PostUser,Executed,ExecutedDate,Cancel,CancelDate,CancelUser,
                                Remark,ChannelID,BalanceDiscount,UpdateTimestamp,Priority,_UpdateTimestamp) 
                            SELECT SPromoID,SPromo_Date,Manual_ID,SPromoTypeID,Description,TakeEffectDate,LapseDate,Operator,
                                Input_Date,ModifyOperator,ModifyDate,Posted,PostedDate,PostUser,Executed,ExecutedDate,Cancel,CancelDate,CancelUser,
                                Remark,ChannelID,BalanceDiscount,UpdateTimestamp,Priority,_UpdateTimestamp FROM [{0}SPromoEx];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Customer conditions are stored with FieldName lower-cased and Value
                        // trimmed on both sides. For example, FieldName 'VipGrade' with Value '
                        // A1 ' is stored as 'vipgrade' and 'A1'. Readers of this table can
                        // therefore compare lower-case field names and unpadded values.
                        string strSQL = string.Format( @"DELETE FROM [SPromoExCustomer] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExCustomer]);
                            INSERT INTO [SPromoExCustomer] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExCustomer];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Properties keep Name exactly as staged and trim only Value. Unlike the
                        // condition tables, Name is not lower-cased, so lookups by Name depend on
                        // the staged casing.
                        string strSQL = string.Format( @"DELETE FROM [SPromoExProp] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExProp]);
                            INSERT INTO [SPromoExProp] (SPromoID,Name,Value) 
                            SELECT SPromoID,Name,TRIM(Value) FROM [{0}SPromoExProp];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Goods conditions get the same LOWER and TRIM treatment as customer
                        // conditions, grouped per SPromoID and GroupID.
                        string strSQL = string.Format( @"DELETE FROM [SPromoExGoodsCondition] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExGoodsCondition]);
                            INSERT INTO [SPromoExGoodsCondition] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExGoodsCondition];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Goods content rows are normalized exactly like goods conditions:
                        // lower-case FieldName, Value trimmed on both ends.
                        string strSQL = string.Format( @"DELETE FROM [SPromoExGoodsContent] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExGoodsContent]);
                            INSERT INTO [SPromoExGoodsContent] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExGoodsContent];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // The column name is bracketed, which quotes it as an identifier. The
                        // values are copied unchanged, as are those of the month, day and week
                        // merges that follow.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExYear] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExYear]);
                            INSERT INTO [SPromoExYear] (SPromoID,[Year]) 
                            SELECT SPromoID,[Year] FROM [{0}SPromoExYear];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExMonth] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExMonth]);
                            INSERT INTO [SPromoExMonth] (SPromoID,[Month]) 
                            SELECT SPromoID,[Month] FROM [{0}SPromoExMonth];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExDay] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExDay]);
                            INSERT INTO [SPromoExDay] (SPromoID,[Day]) 
                            SELECT SPromoID,[Day] FROM [{0}SPromoExDay];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExWeek] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExWeek]);
                            INSERT INTO [SPromoExWeek] (SPromoID,[Week]) 
                            SELECT SPromoID,[Week] FROM [{0}SPromoExWeek];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Each time row carries a StartTime and EndTime pair copied as staged;
                        // nothing here checks how the two relate.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExTime] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExTime]);
                            INSERT INTO [SPromoExTime] (SPromoID,[StartTime],[EndTime]) 
                            SELECT SPromoID,[StartTime],[EndTime] FROM [{0}SPromoExTime];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType1 to SpType6, SpType8, SpType9, SpType13, SpType22 and SpType25
                        // copy their numeric columns straight through. Only the column lists
                        // differ, and each list must match the staging table's columns by name.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType1] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType1]);
                            INSERT INTO [SPromoExSpType1] (SPromoID,ConditionQuantity,Surcharge,SPromoQuantity) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,SPromoQuantity FROM [{0}SPromoExSpType1];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType2] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType2]);
                            INSERT INTO [SPromoExSpType2] (SPromoID,ConditionQuantity,Surcharge,Discount) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Discount FROM [{0}SPromoExSpType2];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType3] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType3]);
                            INSERT INTO [SPromoExSpType3] (SPromoID,ConditionAmount,Surcharge,SPromoQuantity) 
                            SELECT SPromoID,ConditionAmount,Surcharge,SPromoQuantity FROM [{0}SPromoExSpType3];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType4] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType4]);
                            INSERT INTO [SPromoExSpType4] (SPromoID,ConditionAmount,Surcharge,SPromoAmount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,SPromoAmount FROM [{0}SPromoExSpType4];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType5] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType5]);
                            INSERT INTO [SPromoExSpType5] (SPromoID,ConditionAmount,Surcharge,Discount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,Discount FROM [{0}SPromoExSpType5];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType6] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType6]);
                            INSERT INTO [SPromoExSpType6] (SPromoID,ConditionAmount,Surcharge,SPromoAmount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,SPromoAmount FROM [{0}SPromoExSpType6];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Goods_No is cleaned with RTRIM and then UPPER, so trailing blanks are
                        // dropped and the case is folded while leading blanks remain. For example,
                        // ' ab12  ' becomes ' AB12'. Code matching these rows has to compare
                        // against upper-case article numbers.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType7] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType7]);
                            INSERT INTO [SPromoExSpType7] (SPromoID,GroupID,Goods_No,IsDiscount,Discount,UnitPrice) 
                            SELECT SPromoID,GroupID,UPPER(RTRIM(Goods_No)),IsDiscount,Discount,UnitPrice FROM [{0}SPromoExSpType7];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType8] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType8]);
                            INSERT INTO [SPromoExSpType8] (SPromoID,ConditionQuantity,Surcharge,Price) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Price FROM [{0}SPromoExSpType8];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType9] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType9]);
                            INSERT INTO [SPromoExSpType9] (SPromoID,ConditionQuantity,Surcharge,Discount,Amount) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Discount,Amount FROM [{0}SPromoExSpType9];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType11 and SpType18 are keyed by PaymentID; SpType11 adds a Discount
                        // per payment, while SpType18 stores the payment alone.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType11] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType11]);
                            INSERT INTO [SPromoExSpType11] (SPromoID,PaymentID,Discount) 
                            SELECT SPromoID,PaymentID,Discount FROM [{0}SPromoExSpType11];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // VipGrade and Goods_No are copied untouched here. SpType15, 16, 17 and 19
                        // trim VipGrade, and SpType7, 26 and 27 fold Goods_No to upper case.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType12] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType12]);
                            INSERT INTO [SPromoExSpType12] (SPromoID,VipGrade,IntegralAmount,Goods_No,Surcharge) 
                            SELECT SPromoID,VipGrade,IntegralAmount,Goods_No,Surcharge FROM [{0}SPromoExSpType12];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType13] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType13]);
                            INSERT INTO [SPromoExSpType13] (SPromoID,ConditionAmount,Surcharge,Discount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,Discount FROM [{0}SPromoExSpType13];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Only the TokenCoilID values per promotion are stored for SpType14.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType14] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType14]);
                            INSERT INTO [SPromoExSpType14] (SPromoID,TokenCoilID) 
                            SELECT SPromoID,TokenCoilID FROM [{0}SPromoExSpType14];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // VipGrade is trimmed on both sides before storage. MinAmount and
                        // MaxAmount are stored as given, so the relation between the two is not
                        // adjusted here.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType15] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType15]);
                            INSERT INTO [SPromoExSpType15] (SPromoID,VipGrade,MinAmount,MaxAmount,Discount,IntegralAmount) 
                            SELECT SPromoID,TRIM(VipGrade),MinAmount,MaxAmount,Discount,IntegralAmount FROM [{0}SPromoExSpType15];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType16] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType16]);
                            INSERT INTO [SPromoExSpType16] (SPromoID,VipGrade,Multiple) 
                            SELECT SPromoID,TRIM(VipGrade),Multiple FROM [{0}SPromoExSpType16];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType17 carries IsTakeEffect, IsIntegral, EffectState and
                        // WhetherTheDiscount, which pass through unchanged; only VipGrade is
                        // trimmed.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType17] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType17]);
                            INSERT INTO [SPromoExSpType17] (SPromoID,ConditionAmount,Surcharge,IsTakeEffect,VipGrade,IsIntegral,EffectState,WhetherTheDiscount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,IsTakeEffect,TRIM(VipGrade),IsIntegral,EffectState,WhetherTheDiscount FROM [{0}SPromoExSpType17];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType18] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType18]);
                            INSERT INTO [SPromoExSpType18] (SPromoID,PaymentID) 
                            SELECT SPromoID,PaymentID FROM [{0}SPromoExSpType18];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType19 trims VipGrade and stores DiscountUpLimit and DiscountDownLimit
                        // as staged, next to the discount, amount and integral values.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType19] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType19]);
                            INSERT INTO [SPromoExSpType19] (SPromoID,VipGrade,DiscountUpLimit,DiscountDownLimit,Discount,DiscountAmount,Integral) 
                            SELECT SPromoID,TRIM(VipGrade),DiscountUpLimit,DiscountDownLimit,Discount,DiscountAmount,Integral FROM [{0}SPromoExSpType19];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType20, SpType21 and SpType23 store VipGrade as staged, without
                        // trimming. Their values must already be unpadded to compare equal with
                        // the trimmed grades of other tables.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType20] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType20]);
                            INSERT INTO [SPromoExSpType20] (SPromoID,ConditionQuantity,Surcharge,Discount,VipGrade) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Discount,VipGrade FROM [{0}SPromoExSpType20];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Every identifier in this statement is bracketed; apart from quoting, it
                        // follows the same delete-then-insert pattern as the others.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType21] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType21]);
                            INSERT INTO [SPromoExSpType21] ([SPromoID],[VipGrade],[PaymentID],[BackMoneyScale],[MinMoney],[MaxMoney],[BackMoney]) 
                            SELECT [SPromoID],[VipGrade],[PaymentID],[BackMoneyScale],[MinMoney],[MaxMoney],[BackMoney] FROM [{0}SPromoExSpType21];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType22] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType22]);
                            INSERT INTO [SPromoExSpType22] (SPromoID,ConditionQuantity,SPromoAmount) 
                            SELECT SPromoID,ConditionQuantity,SPromoAmount FROM [{0}SPromoExSpType22];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType23] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType23]);
                            INSERT INTO [SPromoExSpType23] (SPromoID,VipGrade,IsFirstSale,Integral) 
                            SELECT SPromoID,VipGrade,IsFirstSale,Integral FROM [{0}SPromoExSpType23];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType24 rows carry an ID besides SPromoID. The SPromoEx24GoodsCondition
                        // merge that follows joins its staging rows to this staging table on that
                        // ID.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType24] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType24]);
                            INSERT INTO [SPromoExSpType24] (SPromoID,ID,Package,Amount) 
                            SELECT SPromoID,ID,Package,Amount FROM [{0}SPromoExSpType24];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Goods conditions of SpType24 are replaced by ID, but only for IDs found
                        // in both staging tables through the inner join. For example, staged
                        // conditions with IDs 5 and 6 and a staged SpType24 row with ID 5 delete
                        // the stored rows for ID 5 only. Both staged IDs are then inserted, so
                        // stored rows for ID 6 stay next to the new ones. FieldName and Value are
                        // copied without the LOWER and TRIM used by the other condition tables.
                        string strSQL = string.Format(@"DELETE FROM [SPromoEx24GoodsCondition] WHERE ID IN (SELECT a.ID FROM [{0}SPromoEx24GoodsCondition] a INNER JOIN [{0}SPromoExSpType24] b ON a.ID = b.ID);
                            INSERT INTO [SPromoEx24GoodsCondition] (ID,GroupID,FieldName,Value,Quantity) 
                            SELECT ID,GroupID,FieldName,Value,Quantity FROM [{0}SPromoEx24GoodsCondition];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType25 stores ContentQuantity next to ConditionQuantity, with
                        // Surcharge and Discount; all values pass through unchanged.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType25] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType25]);
                            INSERT INTO [SPromoExSpType25] (SPromoID,ConditionQuantity,ContentQuantity,Surcharge,Discount) 
                            SELECT SPromoID,ConditionQuantity,ContentQuantity,Surcharge,Discount FROM [{0}SPromoExSpType25];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Goods_No and ColorID are both right-trimmed and upper-cased. For
                        // example, 'x9 ' and 'red' are stored as 'X9' and 'RED', so matching code
                        // must use upper-case keys.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType26] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType26]);
                            INSERT INTO [SPromoExSpType26] (SPromoID,Goods_No,ColorID,IsDiscount,Discount,UnitPrice) 
                            SELECT SPromoID,UPPER(RTRIM(Goods_No)),UPPER(RTRIM(ColorID)),IsDiscount,Discount,UnitPrice FROM [{0}SPromoExSpType26];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // SpType27 applies the same RTRIM and UPPER to Goods_No, Long, ColorID and
                        // Size, covering four key parts instead of two. IsDiscount, Discount and
                        // UnitPrice are copied as staged.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExSpType27] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType27]);
                            INSERT INTO [SPromoExSpType27] (SPromoID,Goods_No,Long,ColorID,Size,IsDiscount,Discount,UnitPrice) 
                            SELECT SPromoID,UPPER(RTRIM(Goods_No)),UPPER(RTRIM(Long)),UPPER(RTRIM(ColorID)),UPPER(RTRIM(Size)),IsDiscount,Discount,UnitPrice FROM [{0}SPromoExSpType27];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }

                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // Each overlap row pairs a promotion with another promotion id. Only
                        // SPromoID decides which stored rows are replaced, so rows listed under
                        // other promotions that name these ids in OverlapSPromoID are untouched.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExOverlap] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExOverlap]);
                            INSERT INTO [SPromoExOverlap] (SPromoID,OverlapSPromoID) 
                            SELECT SPromoID,OverlapSPromoID FROM [{0}SPromoExOverlap];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        // VIP conditions follow the customer-condition pattern: FieldName is
                        // lower-cased, Value is trimmed, and rows are replaced per SPromoID.
                        string strSQL = string.Format(@"DELETE FROM [SPromoExVip] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExVip]);
                            INSERT INTO [SPromoExVip] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExVip];
                            ", Common.TablePrefix);
                        DbCmd.CommandText = strSQL;
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
                    }
                    // After the merges, the UpdateTimeList row for this module and customer is
                    // rewritten as a delete followed by an insert. Both run on one command inside
                    // the same transaction, so the pair ends this step with the single row
                    // inserted here.
                    using (DbCommand DbCmd = DbConn.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        strSql.Length = 0;
                        strSql.AppendLine("DELETE FROM [UpdateTimeList]");
                        // The placeholders are positional question marks. Values bind in the order
                        // the parameters are added, module name first and customer id second. The
                        // parameters carry no names, so the order of the Add calls matters.
                        strSql.AppendLine(" Where ModuleID = ? And Customer_ID = ?;");
                        DbCmd.CommandText = strSql.ToString();
                        // ModuleID is the header table name from SPromoEx.tableName, so the update
                        // mark is kept per table name and customer rather than per promotion.
                        DbParameter par =factory.CreateParameter();
                        par.Value = SPromoEx.tableName;
                        DbCmd.Parameters.Add(par);
					    DbParameter par1 =factory.CreateParameter();
					    // customerID is bound as the second positional value and is reused
					    // unchanged for the insert below.
					    par1.Value = customerID;
                        DbCmd.Parameters.Add(par1);
                        DbCmd.Transaction = trans;
                        DbCmd.ExecuteNonQuery();
					
					    // The builder is emptied and the same command is reused for the insert, so
					    // it still carries trans from the delete.
					    strSql.Length = 0;
					    // Key is always written as an empty string literal; UpdateTimeStamp takes
					    // the third positional value.
					    strSql.AppendLine("INSERT INTO [UpdateTimeList] (ModuleID, Customer_ID, Key, UpdateTimeStamp) Values (?, ?, '', ?)");

					    DbCmd.CommandText = strSql.ToString();
					    // Clearing and re-adding par and par1 rebuilds the positional list before
					    // the third value is appended. The two parameter objects are reused with
					    // their values unchanged.
					    DbCmd.Parameters.Clear();
					    DbCmd.Parameters.Add(par);
					    DbCmd.Parameters.Add(par1);
                        DbParameter par3 =factory.CreateParameter();
						// The stored mark is the _UpdateTimeStamp of the header table's final row,
						// converted to a 64-bit integer. The code takes the last row, not the
						// largest value, so the mark is the newest only when rows arrive in
						// ascending order of that column. For example, rows holding 100, 250 and
						// 180 store 180. A DBNull in that cell makes Convert.ToInt64 throw, and
						// the transaction stays uncommitted.
						par3.Value = Convert.ToInt64(dsSPromoEx.Tables[SPromoEx.tableName].Rows[dsSPromoEx.Tables[SPromoEx.tableName].Rows.Count - 1]["_UpdateTimeStamp"]);
						
					    DbCmd.Parameters.Add(par3);
					    DbCmd.ExecuteNonQuery();
								
                    }
                    // An optional extension is looked up by its assembly-qualified name.
                    // Type.GetType returns null when the type or its assembly cannot be found; the
                    // plugin step is then skipped and the batch still commits.
                    Type t = Type.GetType("Dorvitec.LocalBusiness.Plugin.SPromoEx,Dorvitec.LocalBusiness.Plugin");
                    if (t != null)
                    {
                        // Activator.CreateInstance needs a public parameterless constructor on
                        // that type; any exception it throws propagates and the commit below is
                        // not reached.
                        object o = Activator.CreateInstance(t);
                        if (o != null)
                        {
                            // The method is found by name alone among public members. If the type
                            // declares more than one public WriteSPromoEx overload, GetMethod
                            // throws an ambiguity exception.
                            System.Reflection.MethodInfo method = t.GetMethod("WriteSPromoEx");
                            if (method != null)
                            {
                                // The plugin receives the factory, the open connection, the live
                                // transaction and the whole DataSet, in that order, so its writes
                                // on trans commit or roll back with the batch. An exception inside
                                // it reaches the caller wrapped by reflection, and the commit is
                                // skipped.
                                object[] parameters = { factory, DbConn, trans, dsSPromoEx };
                                method.Invoke(o, parameters);
                            }
                        }

                    }
                    // Commit is the final statement. Everything above, including any plugin writes
                    // made on trans, becomes durable only after every earlier step has finished
                    // without an exception.
                    trans.Commit();
                }
            }
        }
    }
}
