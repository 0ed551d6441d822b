/*
 * Replaces the locally stored promotion definitions with the rows carried in a DataSet, all inside
 * one database transaction. WriteSPromoEx first builds a tmp_ copy of every promotion table from
 * the class's table templates, indexes each copy on its key column, and fills the copies from the
 * matching DataTables through Common.UpdateData. It then goes table by table, deleting the live
 * rows whose key appears in the copy and inserting the copy's rows, normalising some text columns
 * on the way. Last, a plugin type found by reflection, if present, receives the same factory,
 * connection, transaction and DataSet before the transaction commits.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.SQLite;
using Dorvitec.LocalBusiness.Utility;
using Torvoza.Common.GenericCommon;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    public partial class SPromoEx
    {
        /// <summary>
        /// Takes a DataSet whose tables are named after the live tables (SPromoEx,
        /// SPromoExCustomer, SPromoExSpType1 and so on) and writes them in three phases that must
        /// stay in this order: create and index the tmp_ tables, load them, then move their rows
        /// into the live tables. Every table used in the loading phase is looked up by name in the
        /// DataSet, so the caller supplies each of them, even when empty.
        /// </summary>
        public static void WriteSPromoEx(DataSet dsSPromoEx)
        {
            // Only the header table is tested. With zero header rows nothing is opened or written,
            // even if child tables hold rows. If the DataSet has no table named SPromoEx, the
            // Tables indexer returns null and this line throws NullReferenceException before any
            // database work.
            if (dsSPromoEx.Tables["SPromoEx"].Rows.Count == 0) return;        
            // The factory is kept for the whole call because Common.UpdateData and the plugin
            // below both receive it alongside the connection.
            DbProviderFactory factory = Common.NewDbProviderFactory();
            // The using block closes the connection on every exit path, normal or exceptional,
            // after the transaction inside it has been disposed.
            using(DbConnection conn = factory.CreateConnection())
            {
                // The connection string is only a Data Source built from Common.DataBaseName, so
                // the database location is the single setting read here; the provider comes from
                // the factory above.
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                // The connection must be open before BeginTransaction can be called on it.
                conn.Open();    
                // The DDL and every delete/insert pair below are bound to this transaction. The
                // live tables change for other connections only at Commit at the end. If any
                // statement or the plugin throws, Commit is skipped and disposing an uncommitted
                // DbTransaction rolls it back, so the live tables keep their previous rows.
                using(DbTransaction tran = conn.BeginTransaction())
                {
                    // One command object is reused for every table and index statement in this
                    // block. Only CommandText changes between runs, and Transaction is set to the
                    // same tran each time.
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Each table template is formatted with the same three arguments: TEMP,
                        // the tmp_ prefix and an empty string. The tables it yields therefore
                        // carry the tmp_ names that the CREATE INDEX statements, the UpdateData
                        // calls and the merge SQL below all use. A template that produced another
                        // name would break all three places.
                        cmd.CommandText = string.Format(SPromoExTable, "TEMP", "tmp_","");
                        // Binding the command to tran keeps the DDL inside the transaction. Some
                        // ADO.NET providers, such as SqlClient, reject a command run on a
                        // connection with a pending transaction when Transaction is left unset.
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // The customer, property, goods condition and goods content copies follow
                        // the header. Their creation order does not matter to later steps, because
                        // each is indexed, loaded and merged by name.
                        cmd.CommandText = string.Format(SPromoExCustomerTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExPropTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExGoodsConditionTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExGoodsContentTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // The year, month, day, week and time tables each get a copy here. In the
                        // merge they are plain column copies with no text normalisation.
                        cmd.CommandText = string.Format(SPromoExYearTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExMonthTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExDayTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExWeekTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExTimeTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // Each SpType table holds one kind of promotion rule. A new type needs a
                        // template call here, an UpdateData line and a merge block below, plus an
                        // index if its copy should have one.
                        cmd.CommandText = string.Format(SPromoExSpType1Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType2Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType3Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType4Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType5Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType6Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType7Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType8Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType9Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType11Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType12Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType13Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType14Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType15Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType16Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType17Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType18Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType19Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType20Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType21Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType22Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType23Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType24Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // SPromoEx24GoodsCondition is created right after SpType24 because its
                        // merge depends on that table. It is keyed by ID, the column the SpType24
                        // copy also carries, rather than by SPromoID.
                        cmd.CommandText = string.Format(SPromoEx24GoodsConditionTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType25Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType26Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExSpType27Table, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // The overlap and VIP copies close the table list; both are merged by
                        // SPromoID like the other child tables.
                        cmd.CommandText = string.Format(SPromoExOverlapTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(SPromoExVipTable, "TEMP", "tmp_", "");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // Indexes are built on the empty copies before they are loaded. Each is on
                        // SPromoID, the column every merge below reads from the copy in its DELETE
                        // ... WHERE SPromoID IN (SELECT SPromoID ...) subquery. The index name is
                        // the copy's name with an IX_ prefix.
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoEx ON {0}SPromoEx(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExCustomer ON {0}SPromoExCustomer(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExProp ON {0}SPromoExProp(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExGoodsCondition ON {0}SPromoExGoodsCondition(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExGoodsContent ON {0}SPromoExGoodsContent(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExYear ON {0}SPromoExYear(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExMonth ON {0}SPromoExMonth(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExDay ON {0}SPromoExDay(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExWeek ON {0}SPromoExWeek(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExTime ON {0}SPromoExTime(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // The SpType indexes follow on the same SPromoID column, in the order the
                        // tables were created.
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType1 ON {0}SPromoExSpType1(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType2 ON {0}SPromoExSpType2(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType3 ON {0}SPromoExSpType3(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType4 ON {0}SPromoExSpType4(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType5 ON {0}SPromoExSpType5(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType6 ON {0}SPromoExSpType6(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType7 ON {0}SPromoExSpType7(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType8 ON {0}SPromoExSpType8(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType9 ON {0}SPromoExSpType9(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType11 ON {0}SPromoExSpType11(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType12 ON {0}SPromoExSpType12(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType13 ON {0}SPromoExSpType13(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType14 ON {0}SPromoExSpType14(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType15 ON {0}SPromoExSpType15(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType16 ON {0}SPromoExSpType16(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType17 ON {0}SPromoExSpType17(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType18 ON {0}SPromoExSpType18(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType19 ON {0}SPromoExSpType19(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType20 ON {0}SPromoExSpType20(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType22 ON {0}SPromoExSpType22(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType23 ON {0}SPromoExSpType23(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType24 ON {0}SPromoExSpType24(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // This copy is indexed on ID instead of SPromoID, matching its merge,
                        // which finds rows by ID through a join with the SpType24 copy.
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoEx24GoodsCondition ON {0}SPromoEx24GoodsCondition(ID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType25 ON {0}SPromoExSpType25(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType26 ON {0}SPromoExSpType26(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExSpType27 ON {0}SPromoExSpType27(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // The overlap and VIP copies get SPromoID indexes like the rest.
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExOverlap ON {0}SPromoExOverlap(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}SPromoExVip ON {0}SPromoExVip(SPromoID ASC)", "tmp_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();

                        // Each DataTable is handed to Common.UpdateData with the factory, the open
                        // connection and the name of the tmp_ table to fill. The DataSet table
                        // name and the target name differ only by the tmp_ prefix. These calls run
                        // after every table and index exists and before any merge reads the
                        // copies.
                        Common.UpdateData(factory, conn, "tmp_SPromoEx", dsSPromoEx.Tables["SPromoEx"]);
                        // Child tables are looked up by exact name. If one is absent from the
                        // DataSet, the Tables indexer yields null and that null is what UpdateData
                        // receives.
                        Common.UpdateData(factory, conn, "tmp_SPromoExCustomer", dsSPromoEx.Tables["SPromoExCustomer"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExProp", dsSPromoEx.Tables["SPromoExProp"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExGoodsCondition", dsSPromoEx.Tables["SPromoExGoodsCondition"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExGoodsContent", dsSPromoEx.Tables["SPromoExGoodsContent"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExYear", dsSPromoEx.Tables["SPromoExYear"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExMonth", dsSPromoEx.Tables["SPromoExMonth"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExDay", dsSPromoEx.Tables["SPromoExDay"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExWeek", dsSPromoEx.Tables["SPromoExWeek"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExTime", dsSPromoEx.Tables["SPromoExTime"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType1", dsSPromoEx.Tables["SPromoExSpType1"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType2", dsSPromoEx.Tables["SPromoExSpType2"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType3", dsSPromoEx.Tables["SPromoExSpType3"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType4", dsSPromoEx.Tables["SPromoExSpType4"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType5", dsSPromoEx.Tables["SPromoExSpType5"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType6", dsSPromoEx.Tables["SPromoExSpType6"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType7", dsSPromoEx.Tables["SPromoExSpType7"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType8", dsSPromoEx.Tables["SPromoExSpType8"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType9", dsSPromoEx.Tables["SPromoExSpType9"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType11", dsSPromoEx.Tables["SPromoExSpType11"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType12", dsSPromoEx.Tables["SPromoExSpType12"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType13", dsSPromoEx.Tables["SPromoExSpType13"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType14", dsSPromoEx.Tables["SPromoExSpType14"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType15", dsSPromoEx.Tables["SPromoExSpType15"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType16", dsSPromoEx.Tables["SPromoExSpType16"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType17", dsSPromoEx.Tables["SPromoExSpType17"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType18", dsSPromoEx.Tables["SPromoExSpType18"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType19", dsSPromoEx.Tables["SPromoExSpType19"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType20", dsSPromoEx.Tables["SPromoExSpType20"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType21", dsSPromoEx.Tables["SPromoExSpType21"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType22", dsSPromoEx.Tables["SPromoExSpType22"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType23", dsSPromoEx.Tables["SPromoExSpType23"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType24", dsSPromoEx.Tables["SPromoExSpType24"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoEx24GoodsCondition", dsSPromoEx.Tables["SPromoEx24GoodsCondition"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType25", dsSPromoEx.Tables["SPromoExSpType25"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType26", dsSPromoEx.Tables["SPromoExSpType26"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExSpType27", dsSPromoEx.Tables["SPromoExSpType27"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExOverlap", dsSPromoEx.Tables["SPromoExOverlap"]);
                        Common.UpdateData(factory, conn, "tmp_SPromoExVip", dsSPromoEx.Tables["SPromoExVip"]);
                    }
                    // updateSql holds each merge batch in turn. It is rebuilt in every block and
                    // only used as that block's CommandText.
                    string updateSql;
                    // From here on, each table gets its own command, which is created, bound to
                    // tran, run once and disposed.
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // The header merge replaces whole promotions. Every live SPromoEx row
                        // whose SPromoID is in the copy is deleted, then every copy row is
                        // inserted with the same 25 columns in the same order. If the live table
                        // holds promotions 5 and 9 and the copy holds 9 and 12, promotion 5 stays,
                        // 9 is replaced by the new row and 12 is added. A new column must be added
                        // to both lists and must exist in the copy.
                        updateSql = string.Format(@"DELETE FROM [SPromoEx] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoEx]);
                            INSERT INTO [SPromoEx] (SPromoID,SPromo_Date,Manual_ID,SPromoTypeID,Description,TakeEffectDate,LapseDate,Operator,
                                Input_Date,ModifyOperator,ModifyDate,Posted,PostedDate,PostUser,Executed,ExecutedDate,Cancel,CancelDate,CancelUser,
                                Remark,ChannelID,BalanceDiscount,UpdateTimestamp,Priority,_UpdateTimestamp) 
                            SELECT SPromoID,SPromo_Date,Manual_ID,SPromoTypeID,Description,TakeEffectDate,LapseDate,Operator,
                                Input_Date,ModifyOperator,ModifyDate,Posted,PostedDate,PostUser,Executed,ExecutedDate,Cancel,CancelDate,CancelUser,
                                Remark,ChannelID,BalanceDiscount,UpdateTimestamp,Priority,_UpdateTimestamp FROM [{0}SPromoEx];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Child merges key on the SPromoID values found in the child copy, not in
                        // the header copy. A promotion sent with a header row but no customer rows
                        // keeps the customer rows it already had. FieldName is stored lower-case
                        // and Value is trimmed on both sides, so 'Brand' with the value ' 03 '
                        // lands as 'brand' and '03'.
                        updateSql = string.Format(@"DELETE FROM [SPromoExCustomer] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExCustomer]);
                            INSERT INTO [SPromoExCustomer] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExCustomer];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Properties are replaced the same way. Name is copied unchanged while
                        // Value is trimmed, so a lookup by Name depends on the exact case the
                        // sender used.
                        updateSql = string.Format(@"DELETE FROM [SPromoExProp] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExProp]);
                            INSERT INTO [SPromoExProp] (SPromoID,Name,Value) 
                            SELECT SPromoID,Name,TRIM(Value) FROM [{0}SPromoExProp];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Goods conditions share the field/value shape of the customer rows and
                        // get the same LOWER and TRIM treatment.
                        updateSql = string.Format(@"DELETE FROM [SPromoExGoodsCondition] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExGoodsCondition]);
                            INSERT INTO [SPromoExGoodsCondition] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExGoodsCondition];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Goods content rows mirror goods conditions: they are replaced per
                        // SPromoID, FieldName is lowered and Value is trimmed.
                        updateSql = string.Format(@"DELETE FROM [SPromoExGoodsContent] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExGoodsContent]);
                            INSERT INTO [SPromoExGoodsContent] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExGoodsContent];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Year is bracketed in both lists, which quotes it as an identifier. The
                        // value is copied as is, and Month, Day and Week below follow the same
                        // pattern.
                        updateSql = string.Format(@"DELETE FROM [SPromoExYear] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExYear]);
                            INSERT INTO [SPromoExYear] (SPromoID,[Year]) 
                            SELECT SPromoID,[Year] FROM [{0}SPromoExYear];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // All month rows for a promotion are swapped at once: three old rows and
                        // one new row for the same SPromoID leave exactly one row.
                        updateSql = string.Format(@"DELETE FROM [SPromoExMonth] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExMonth]);
                            INSERT INTO [SPromoExMonth] (SPromoID,[Month]) 
                            SELECT SPromoID,[Month] FROM [{0}SPromoExMonth];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Day rows are replaced per SPromoID, with values copied untouched.
                        updateSql = string.Format(@"DELETE FROM [SPromoExDay] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExDay]);
                            INSERT INTO [SPromoExDay] (SPromoID,[Day]) 
                            SELECT SPromoID,[Day] FROM [{0}SPromoExDay];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Week rows follow the same delete-then-insert rule, and no range check is
                        // made on the values here.
                        updateSql = string.Format(@"DELETE FROM [SPromoExWeek] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExWeek]);
                            INSERT INTO [SPromoExWeek] (SPromoID,[Week]) 
                            SELECT SPromoID,[Week] FROM [{0}SPromoExWeek];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Each time row carries a StartTime and EndTime pair copied without
                        // conversion, so their format is whatever the copy held after loading.
                        updateSql = string.Format(@"DELETE FROM [SPromoExTime] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExTime]);
                            INSERT INTO [SPromoExTime] (SPromoID,[StartTime],[EndTime]) 
                            SELECT SPromoID,[StartTime],[EndTime] FROM [{0}SPromoExTime];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType1 rows are copied column for column. Numeric fields such as
                        // ConditionQuantity and Surcharge pass through without rounding or checks.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType1] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType1]);
                            INSERT INTO [SPromoExSpType1] (SPromoID,ConditionQuantity,Surcharge,SPromoQuantity) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,SPromoQuantity FROM [{0}SPromoExSpType1];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType2 pairs ConditionQuantity with Discount and, like the other
                        // numeric rule tables, is a straight copy.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType2] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType2]);
                            INSERT INTO [SPromoExSpType2] (SPromoID,ConditionQuantity,Surcharge,Discount) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Discount FROM [{0}SPromoExSpType2];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType3 uses ConditionAmount instead of a quantity condition but keeps
                        // SPromoQuantity; it is a plain copy.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType3] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType3]);
                            INSERT INTO [SPromoExSpType3] (SPromoID,ConditionAmount,Surcharge,SPromoQuantity) 
                            SELECT SPromoID,ConditionAmount,Surcharge,SPromoQuantity FROM [{0}SPromoExSpType3];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType4 uses ConditionAmount and SPromoAmount; its rows are replaced per
                        // SPromoID and copied unchanged.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType4] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType4]);
                            INSERT INTO [SPromoExSpType4] (SPromoID,ConditionAmount,Surcharge,SPromoAmount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,SPromoAmount FROM [{0}SPromoExSpType4];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType5 stores ConditionAmount, Surcharge and Discount, all copied
                        // unchanged.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType5] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType5]);
                            INSERT INTO [SPromoExSpType5] (SPromoID,ConditionAmount,Surcharge,Discount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,Discount FROM [{0}SPromoExSpType5];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType6 has the same column list as SpType4 but is a separate table, so
                        // its rows never replace SpType4 rows.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType6] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType6]);
                            INSERT INTO [SPromoExSpType6] (SPromoID,ConditionAmount,Surcharge,SPromoAmount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,SPromoAmount FROM [{0}SPromoExSpType6];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Goods_No is right-trimmed and then upper-cased, so ' ab12  ' becomes '
                        // AB12': trailing blanks go but a leading blank stays. The other columns,
                        // GroupID included, are copied unchanged.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType7] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType7]);
                            INSERT INTO [SPromoExSpType7] (SPromoID,GroupID,Goods_No,IsDiscount,Discount,UnitPrice) 
                            SELECT SPromoID,GroupID,UPPER(RTRIM(Goods_No)),IsDiscount,Discount,UnitPrice FROM [{0}SPromoExSpType7];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType8 carries a Price column next to the quantity condition, copied
                        // without change.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType8] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType8]);
                            INSERT INTO [SPromoExSpType8] (SPromoID,ConditionQuantity,Surcharge,Price) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Price FROM [{0}SPromoExSpType8];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType9 copies Discount and Amount together with the quantity condition.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType9] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType9]);
                            INSERT INTO [SPromoExSpType9] (SPromoID,ConditionQuantity,Surcharge,Discount,Amount) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Discount,Amount FROM [{0}SPromoExSpType9];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType11 links a promotion to PaymentID values with a Discount.
                        // PaymentID is neither trimmed nor case-folded.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType11] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType11]);
                            INSERT INTO [SPromoExSpType11] (SPromoID,PaymentID,Discount) 
                            SELECT SPromoID,PaymentID,Discount FROM [{0}SPromoExSpType11];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Unlike SpType7, Goods_No and VipGrade are copied here as sent, with no
                        // RTRIM or UPPER.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType12] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType12]);
                            INSERT INTO [SPromoExSpType12] (SPromoID,VipGrade,IntegralAmount,Goods_No,Surcharge) 
                            SELECT SPromoID,VipGrade,IntegralAmount,Goods_No,Surcharge FROM [{0}SPromoExSpType12];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType13 has the same columns as SpType5 and is merged the same way into
                        // its own table.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType13] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType13]);
                            INSERT INTO [SPromoExSpType13] (SPromoID,ConditionAmount,Surcharge,Discount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,Discount FROM [{0}SPromoExSpType13];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Only SPromoID and TokenCoilID are stored. The TokenCoilID rows in the
                        // copy for a promotion replace that promotion's old set as a whole.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType14] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType14]);
                            INSERT INTO [SPromoExSpType14] (SPromoID,TokenCoilID) 
                            SELECT SPromoID,TokenCoilID FROM [{0}SPromoExSpType14];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // VipGrade is trimmed on both ends, so ' A ' becomes 'A'. MinAmount,
                        // MaxAmount, Discount and IntegralAmount are copied unchanged.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType15] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType15]);
                            INSERT INTO [SPromoExSpType15] (SPromoID,VipGrade,MinAmount,MaxAmount,Discount,IntegralAmount) 
                            SELECT SPromoID,TRIM(VipGrade),MinAmount,MaxAmount,Discount,IntegralAmount FROM [{0}SPromoExSpType15];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // VipGrade is trimmed here too, and Multiple is copied as is.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType16] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType16]);
                            INSERT INTO [SPromoExSpType16] (SPromoID,VipGrade,Multiple) 
                            SELECT SPromoID,TRIM(VipGrade),Multiple FROM [{0}SPromoExSpType16];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Eight columns move across and only VipGrade is trimmed. Flag columns
                        // such as IsTakeEffect and IsIntegral keep whatever values were loaded.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType17] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType17]);
                            INSERT INTO [SPromoExSpType17] (SPromoID,ConditionAmount,Surcharge,IsTakeEffect,VipGrade,IsIntegral,EffectState,WhetherTheDiscount) 
                            SELECT SPromoID,ConditionAmount,Surcharge,IsTakeEffect,TRIM(VipGrade),IsIntegral,EffectState,WhetherTheDiscount FROM [{0}SPromoExSpType17];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType18 holds only PaymentID values per promotion, and the whole list
                        // for a promotion is swapped.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType18] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType18]);
                            INSERT INTO [SPromoExSpType18] (SPromoID,PaymentID) 
                            SELECT SPromoID,PaymentID FROM [{0}SPromoExSpType18];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // VipGrade is trimmed. The two limit columns, Discount, DiscountAmount and
                        // Integral are copied as loaded.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType19] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType19]);
                            INSERT INTO [SPromoExSpType19] (SPromoID,VipGrade,DiscountUpLimit,DiscountDownLimit,Discount,DiscountAmount,Integral) 
                            SELECT SPromoID,TRIM(VipGrade),DiscountUpLimit,DiscountDownLimit,Discount,DiscountAmount,Integral FROM [{0}SPromoExSpType19];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // VipGrade is copied here without TRIM, unlike SpType15, 16, 17 and 19, so
                        // surrounding blanks reach the live table.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType20] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType20]);
                            INSERT INTO [SPromoExSpType20] (SPromoID,ConditionQuantity,Surcharge,Discount,VipGrade) 
                            SELECT SPromoID,ConditionQuantity,Surcharge,Discount,VipGrade FROM [{0}SPromoExSpType20];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // All names are bracketed, but the data is a plain copy; VipGrade and
                        // PaymentID are not trimmed.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType21] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType21]);
                            INSERT INTO [SPromoExSpType21] ([SPromoID],[VipGrade],[PaymentID],[BackMoneyScale],[MinMoney],[MaxMoney],[BackMoney]) 
                            SELECT [SPromoID],[VipGrade],[PaymentID],[BackMoneyScale],[MinMoney],[MaxMoney],[BackMoney] FROM [{0}SPromoExSpType21];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType22 pairs ConditionQuantity with SPromoAmount and is copied
                        // unchanged.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType22] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType22]);
                            INSERT INTO [SPromoExSpType22] (SPromoID,ConditionQuantity,SPromoAmount) 
                            SELECT SPromoID,ConditionQuantity,SPromoAmount FROM [{0}SPromoExSpType22];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // VipGrade, IsFirstSale and Integral are copied as loaded.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType23] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType23]);
                            INSERT INTO [SPromoExSpType23] (SPromoID,VipGrade,IsFirstSale,Integral) 
                            SELECT SPromoID,VipGrade,IsFirstSale,Integral FROM [{0}SPromoExSpType23];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType24 rows carry their own ID alongside SPromoID, and the next block
                        // uses that ID to find condition rows.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType24] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType24]);
                            INSERT INTO [SPromoExSpType24] (SPromoID,ID,Package,Amount) 
                            SELECT SPromoID,ID,Package,Amount FROM [{0}SPromoExSpType24];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // This merge is keyed by ID. The DELETE removes only live rows whose ID is
                        // in the condition copy and also in the SpType24 copy, while the INSERT
                        // takes every condition-copy row. With condition-copy IDs 10 and 11 and
                        // SpType24-copy ID 10, live rows for 10 are deleted, live rows for 11
                        // stay, and copy rows for both 10 and 11 are inserted. FieldName and Value
                        // are neither lowered nor trimmed here.
                        updateSql = string.Format(@"DELETE FROM [SPromoEx24GoodsCondition] WHERE ID IN (SELECT a.ID FROM [{0}SPromoEx24GoodsCondition] a INNER JOIN [{0}SPromoExSpType24] b ON a.ID = b.ID);
                            INSERT INTO [SPromoEx24GoodsCondition] (ID,GroupID,FieldName,Value,Quantity) 
                            SELECT ID,GroupID,FieldName,Value,Quantity FROM [{0}SPromoEx24GoodsCondition];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // SpType25 holds ConditionQuantity and ContentQuantity with Surcharge and
                        // Discount, all copied unchanged.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType25] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType25]);
                            INSERT INTO [SPromoExSpType25] (SPromoID,ConditionQuantity,ContentQuantity,Surcharge,Discount) 
                            SELECT SPromoID,ConditionQuantity,ContentQuantity,Surcharge,Discount FROM [{0}SPromoExSpType25];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Goods_No and ColorID are each right-trimmed and upper-cased, as in
                        // SpType7, so 'x9 ' and 'X9' store the same value.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType26] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType26]);
                            INSERT INTO [SPromoExSpType26] (SPromoID,Goods_No,ColorID,IsDiscount,Discount,UnitPrice) 
                            SELECT SPromoID,UPPER(RTRIM(Goods_No)),UPPER(RTRIM(ColorID)),IsDiscount,Discount,UnitPrice FROM [{0}SPromoExSpType26];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Four key columns, Goods_No, Long, ColorID and Size, all get
                        // UPPER(RTRIM()). The discount and price columns are copied as loaded.
                        updateSql = string.Format(@"DELETE FROM [SPromoExSpType27] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExSpType27]);
                            INSERT INTO [SPromoExSpType27] (SPromoID,Goods_No,Long,ColorID,Size,IsDiscount,Discount,UnitPrice) 
                            SELECT SPromoID,UPPER(RTRIM(Goods_No)),UPPER(RTRIM(Long)),UPPER(RTRIM(ColorID)),UPPER(RTRIM(Size)),IsDiscount,Discount,UnitPrice FROM [{0}SPromoExSpType27];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Each overlap row pairs an SPromoID with another promotion ID. The pairs
                        // are replaced for each SPromoID in the copy and copied unchanged.
                        updateSql = string.Format(@"DELETE FROM [SPromoExOverlap] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExOverlap]);
                            INSERT INTO [SPromoExOverlap] (SPromoID,OverlapSPromoID) 
                            SELECT SPromoID,OverlapSPromoID FROM [{0}SPromoExOverlap];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // VIP conditions use the field/value shape: FieldName is lower-cased and
                        // Value is trimmed, as in the customer and goods condition tables.
                        updateSql = string.Format(@"DELETE FROM [SPromoExVip] WHERE SPromoID IN (SELECT SPromoID FROM [{0}SPromoExVip]);
                            INSERT INTO [SPromoExVip] (SPromoID,GroupID,FieldName,Value) 
                            SELECT SPromoID,GroupID,LOWER(FieldName),TRIM(Value) FROM [{0}SPromoExVip];
                            ", "tmp_");
                        cmd.CommandText = updateSql;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                    #region 插入其它插件数据

                    // Type.GetType with an assembly-qualified name returns null when the assembly
                    // or type cannot be found. Without that assembly this step is skipped and the
                    // commit still happens.
                    System.Type type = System.Type.GetType("Dorvitec.LocalBusiness.Plugin.SPromoEx,Dorvitec.LocalBusiness.Plugin");
                    if (type != null)
                    {
                        // Activator.CreateInstance needs a public parameterless constructor. If
                        // construction throws, the exception leaves the method before Commit and
                        // the transaction rolls back.
                        object obj = Activator.CreateInstance(type);
                        if (obj != null)
                        {
                            // GetMethod looks up a public method by name only. If the type has
                            // more than one public overload with this name, it throws
                            // AmbiguousMatchException.
                            System.Reflection.MethodInfo methodInfo = type.GetMethod("WriteSPromoEx");
                            if (methodInfo != null)
                            {
                                // The arguments are passed in this order, so the plugin method
                                // must accept a factory, connection, transaction and DataSet in
                                // that sequence. It works on the same open connection and
                                // transaction, so its writes commit or roll back with the ones
                                // above. Exceptions thrown inside it arrive wrapped in
                                // TargetInvocationException.
                                object[] pars ={factory, conn, tran, dsSPromoEx };
                                methodInfo.Invoke(obj, pars);
                            }
                        }
                    }
                    #endregion
                    // Commit is the single point where the merged rows become durable. Reaching it
                    // means every statement, and the plugin if one was found, completed without
                    // throwing.
                    tran.Commit();
                }
            }
        }
    }
}
