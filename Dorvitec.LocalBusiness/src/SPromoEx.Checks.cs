/*
 * Decides whether a promotion scheme applies to a customer, a VIP card or a set of goods, and
 * purges cancelled schemes with their rule rows. Each check first counts the scheme's rows in its
 * rule table; when there are none, the scheme is unrestricted and the check returns true.
 * Otherwise the rules are read group by group and field by field. Within a group, each field's
 * values become an IN test and the fields are joined with AND. Groups are joined with OR for
 * customers and VIP cards; for goods, the scheme's group-type property picks OR or AND. The
 * combined text is run as a COUNT against Customer, CustomerVip or Goods joined to a detail table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    ///     SPromoEx
    /// </summary>
    public partial class SPromoEx
    {
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubling each single quote lets the value sit inside a '...' literal in the
            // concatenated SQL, e.g. O'Neil becomes O''Neil. A null input returns null, which
            // string.Format then renders as an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 删除作废数据
        /// </summary>
        public static void DeleteFlagData()
        {
            // Builds its own connection from Common's factory and database name, so this purge
            // needs no caller state and can run alone.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbTransaction tran = cnn.BeginTransaction())
                {
                    using (DbCommand cm = cnn.CreateCommand())
                    {
                        // The count probe lets the method return before the large delete batch
                        // runs when no scheme row has Cancel=1; this probe is not enlisted in the
                        // transaction.
                        cm.CommandText = "SELECT Count(SPromoID) FROM [SPromoEx] a WHERE a.Cancel=1";
                        object o = cm.ExecuteScalar();
                        if (ConvertService.ConvertToInt(o) == 0)
                            return;
                    }

                    using (DbCommand cm = cnn.CreateCommand())
                    {
                        // Child tables are emptied before SPromoEx because every subquery finds
                        // the cancelled IDs through SPromoEx rows; deleting the parent first would
                        // leave those subqueries empty and the child rows in place.
                        // SPromoEx24GoodsCondition is keyed by the ID column of SPromoExSpType24,
                        // so it is deleted before SPromoExSpType24, whose rows supply those IDs.
                        string cmdText = string.Format(@"
                            DELETE FROM [SPromoExCustomer] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExProp] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExGoodsCondition] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExGoodsContent] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            
                            DELETE FROM [SPromoExYear] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExMonth] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExDay] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExWeek] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExTime] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);

                            DELETE FROM [SPromoExSpType1] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType2] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType3] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType4] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType5] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType6] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType7] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType8] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType9] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType11] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType12] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType13] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType14] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType15] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType16] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType17] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType18] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType19] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType22] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType23] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoEx24GoodsCondition] WHERE ID IN (SELECT b.ID FROM [SPromoEx] a 
                                                                                      INNER JOIN SPromoExSpType24 b ON a.SpromoID = b.SpromoID
                                                                                      --INNER JOIN SPromoEx24GoodsCondition c ON b.ID = c.ID 
                                                                                      WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType24] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType25] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);

                            DELETE FROM [SPromoExOverlap] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExVip] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);
                            DELETE FROM [SPromoExSpType20] WHERE SPromoID IN (SELECT SPromoID FROM [SPromoEx] a WHERE a.Cancel=1);

                            DELETE FROM [SPromoEx] WHERE Cancel=1;
                            ", "jordan_");
                        cm.CommandText = cmdText;

                        // Enlisting the batch in the transaction makes all the deletes commit
                        // together at Commit; if any statement throws, Commit is skipped, and
                        // disposing the uncommitted transaction rolls the batch back.
                        cm.Transaction = tran;
                        cm.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// 检查会员
        /// </summary>
        /// <param name="spromoID">方案单号</param>
        /// <param name="customer_ID">会员ID</param>
        public static bool CheckCustomer(string spromoID, string customer_ID)
        {
            // Returns true when the scheme has no customer rules. Otherwise a customer passes
            // when, for at least one GroupID, every field listed in that group matches one of that
            // field's values; the whole test is one COUNT over Customer.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();


                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format("SELECT COUNT(0) FROM SPromoExCustomer WHERE SPromoID='{0}'", EscapeSql(spromoID));
                    cm.CommandText = strSql;

                    // No rule rows means no customer restriction, so any customer_ID, even one
                    // absent from Customer, is accepted.
                    if (Convert.ToInt32(cm.ExecuteScalar()) == 0)
                        return true;
                }

                // ret stays false unless the final query finds a row, so a scheme whose rules
                // yield no condition rejects every customer.
                bool ret = false;
                DataTable dtGroup = new DataTable();
                dtGroup.Columns.Add("GroupID", typeof(int));
                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format(@"SELECT DISTINCT GroupID FROM [SPromoExCustomer] WHERE SPromoID='{0}'"
                        , EscapeSql(spromoID));
                    cm.CommandText = strSql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    // The table from Fill replaces the one built above, and later code reads the
                    // group value by position rather than by column name.
                    dtGroup = ds.Tables[0];
                }

                StringBuilder sbOrCustomerCondition = new StringBuilder();

                foreach (DataRow rowGroup in dtGroup.Rows)
                {
                    StringBuilder sbCustomerCondition = new StringBuilder();

                    // The group ID is an int and is formatted unquoted into the per-group queries
                    // below.
                    int groupID = ConvertService.ConvertToInt(rowGroup[0]);

                    DataTable dtField = new DataTable();
                    dtField.Columns.Add("FieldName");

                    using (DbCommand cm = cnn.CreateCommand())
                    {
                        string strSql = string.Format(@"SELECT DISTINCT FieldName FROM [SPromoExCustomer] WHERE SPromoID='{0}' AND GroupID={1}"
                            , EscapeSql(spromoID), groupID);
                        cm.CommandText = strSql;
                        DbDataAdapter da = fact.CreateDataAdapter();
                        da.SelectCommand = cm;
                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        dtField = ds.Tables[0];
                    }

                    foreach (DataRow rowField in dtField.Rows)
                    {
                        // The stored field name is used directly as a bracketed Customer column
                        // name in the condition, so it must match a real column.
                        string fileName = rowField[0].ToString();

                        StringBuilder sbValue = new StringBuilder();
                        bool blEmpty = false;
                        using (DbCommand cm = cnn.CreateCommand())
                        {
                            string strSql = string.Format(@"SELECT Value FROM [SPromoExCustomer] 
                                    WHERE SPromoID='{0}' AND GroupID={1} AND FieldName='{2}'
                                "
                                , EscapeSql(spromoID), groupID, EscapeSql(fileName));

                            cm.CommandText = strSql;
                            DbDataReader dr = cm.ExecuteReader();
                            string value = "";
                            while (dr.Read())
                            {
                                value = dr[0].ToString();
                                // A "[空]" value means an empty column should also match. For
                                // Level, the list entry becomes "-1" and the empty test compares
                                // with 0; for every other field, the marker itself stays in the IN
                                // list.
                                if (value.Trim() == "[空]")
                                {
                                    blEmpty = true;
                                    if (fileName.Equals("Level", StringComparison.CurrentCultureIgnoreCase))
                                        value = "-1";
                                }

                                // Every value is single-quoted with its inner quotes doubled and
                                // prefixed by a comma; the first comma is stripped when the list
                                // is inserted below.
                                sbValue.AppendFormat(",'{0}'", value.Replace("'", "''"));
                            }
                            dr.Close();
                        }

                        // Example: field Level with values 2 and [空] yields AND (CT.[Level]
                        // IN('2','-1') OR IFNULL(CT.[Level] , 0) = 0  ), so Level 2, -1, 0 or NULL
                        // all match.
                        sbCustomerCondition.AppendFormat("AND (CT.[{0}] IN({1}) "
                            , fileName, sbValue.Remove(0, 1));
                        if (blEmpty)
                        {
                            // Level is numeric, so NULL is folded to 0 and tested against 0; other
                            // fields fold NULL to '' and test against the empty string.
                            if (fileName.Equals("Level", StringComparison.CurrentCultureIgnoreCase))
                                sbCustomerCondition.AppendFormat("OR IFNULL(CT.[{0}] , 0) = 0 ", fileName);
                            else
                                sbCustomerCondition.AppendFormat("OR IFNULL(CT.[{0}] , '') = '' ", fileName);
                        }
                        sbCustomerCondition.Append(" )");
                    }

                    // A group that produced no field clauses adds nothing to the OR chain.
                    if (sbCustomerCondition.Length < 1)
                        continue;

                    // Remove(0, 3) drops the first "AND", so a group reads (CT.[a] ...) AND
                    // (CT.[b] ...) and is wrapped as OR (...).
                    sbOrCustomerCondition.AppendFormat("OR ({0})", sbCustomerCondition.Remove(0, 3));
                }

                // Returns false when the rules exist but no group produced a condition.
                if (sbOrCustomerCondition.Length < 1)
                    return ret;

                using (DbCommand cm = cnn.CreateCommand())
                {
                    // Remove(0, 2) drops the first "OR". The customer ID is bound to the
                    // positional ? and compared with the trimmed stored Customer_ID, so stored
                    // padding does not block a match, while padding on the argument does.
                    string strSql = string.Format("SELECT COUNT(0) FROM Customer ct WHERE TRIM(Customer_ID)=? AND ({0})"
                        , sbOrCustomerCondition.Remove(0, 2));

                    cm.CommandText = strSql;
                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = customer_ID;
                    cm.Parameters.Add(p1);
                    // One matching customer row is enough for the scheme to apply.
                    ret = Convert.ToInt32(cm.ExecuteScalar()) >= 1;
                }

                return ret;
            }
        }

        /// <summary>
        /// 检查会员卡
        /// </summary>
        /// <param name="spromoID">方案单号</param>
        /// <param name="vip">会员卡号</param>
        public static bool CheckVip(string spromoID, string vip)
        {
            // Follows the same group-and-field scheme as CheckCustomer, but reads SPromoExVip and
            // tests CustomerVip rows by exact card number. There is no Level special case: "[空]"
            // stays in the IN list, and empty columns are tested against ''.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format("SELECT COUNT(0) FROM SPromoExVip WHERE SPromoID='{0}'", EscapeSql(spromoID));
                    cm.CommandText = strSql;

                    // No VIP rules for the scheme means any card passes.
                    if (Convert.ToInt32(cm.ExecuteScalar()) == 0)
                        return true;
                }

                // False is returned when rules exist but produce no condition or no card row
                // matches.
                bool ret = false;
                DataTable dtGroup = new DataTable();
                dtGroup.Columns.Add("GroupID", typeof(int));
                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format(@"SELECT DISTINCT GroupID FROM [SPromoExVip] WHERE SPromoID='{0}'"
                        , EscapeSql(spromoID));
                    cm.CommandText = strSql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dtGroup = ds.Tables[0];
                }

                StringBuilder sbOrCustomerCondition = new StringBuilder();

                foreach (DataRow rowGroup in dtGroup.Rows)
                {
                    StringBuilder sbCustomerCondition = new StringBuilder();

                    // The group ID is formatted unquoted into the field and value queries, so it
                    // must stay an int.
                    int groupID = ConvertService.ConvertToInt(rowGroup[0]);

                    DataTable dtField = new DataTable();
                    dtField.Columns.Add("FieldName");

                    using (DbCommand cm = cnn.CreateCommand())
                    {
                        string strSql = string.Format(@"SELECT DISTINCT FieldName FROM [SPromoExVip] WHERE SPromoID='{0}' AND GroupID={1}"
                            , EscapeSql(spromoID), groupID);
                        cm.CommandText = strSql;
                        DbDataAdapter da = fact.CreateDataAdapter();
                        da.SelectCommand = cm;
                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        dtField = ds.Tables[0];
                    }

                    foreach (DataRow rowField in dtField.Rows)
                    {
                        // The field name becomes a bracketed CustomerVip column under the alias v.
                        string fileName = rowField[0].ToString();

                        StringBuilder sbValue = new StringBuilder();

                        using (DbCommand cm = cnn.CreateCommand())
                        {
                            string strSql = string.Format(@"SELECT Value FROM [SPromoExVip] 
                                    WHERE SPromoID='{0}' AND GroupID={1} AND FieldName='{2}'
                                "
                                , EscapeSql(spromoID), groupID, EscapeSql(fileName));

                            cm.CommandText = strSql;
                            DbDataReader dr = cm.ExecuteReader();
                            bool blEmpty = false;
                            string value = "";
                            while (dr.Read())
                            {
                                value = dr[0].ToString();
                                // The marker only sets blEmpty; the literal "[空]" is still added
                                // to the value list.
                                if (value.Trim() == "[空]")
                                {
                                    blEmpty = true;
                                }

                                sbValue.AppendFormat(",'{0}'", value.Replace("'", "''"));
                            }
                            dr.Close();

                            // Example: field Grade with values G and [空] yields AND (v.[Grade]
                            // IN('G','[空]') OR IFNULL(v.[Grade] , '') = ''  ), which matches G, an
                            // empty string or NULL.
                            sbCustomerCondition.AppendFormat("AND (v.[{0}] IN({1}) "
                                , fileName, sbValue.Remove(0, 1));
                            if (blEmpty)
                            {
                                sbCustomerCondition.AppendFormat("OR IFNULL(v.[{0}] , '') = '' ", fileName);
                            }
                            sbCustomerCondition.Append(" )");
                        }
                    }

                    if (sbCustomerCondition.Length < 1)
                        continue;

                    // Stripping the first "AND" leaves the field clauses of one group joined by
                    // AND inside OR (...).
                    sbOrCustomerCondition.AppendFormat("OR ({0})", sbCustomerCondition.Remove(0, 3));
                }

                if (sbOrCustomerCondition.Length < 1)
                    return ret;

                using (DbCommand cm = cnn.CreateCommand())
                {
                    // The OR chain, stripped of its first "OR", is grouped in parentheses so it
                    // combines with the card filter as Vip=? AND (group1 OR group2).
                    string strSql = string.Format("SELECT COUNT(0) FROM CustomerVip v WHERE Vip=? AND ({0})"
                        , sbOrCustomerCondition.Remove(0, 2));

                    cm.CommandText = strSql;
                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = vip;
                    cm.Parameters.Add(p1);
                    // A single matching card row makes the scheme apply.
                    ret = Convert.ToInt32(cm.ExecuteScalar()) >= 1;
                }

                return ret;
            }
        }

        /// <summary>
        /// 获取最大方案时间戳
        /// </summary>
        /// <param name="customer_ID">会员ID</param>
        /// <returns>最大方案时间戳</returns>
        public static long GetMaxSPromoExTimestamp(string customer_ID)
        {
            // The result is the UpdateTimestamp of the first UpdateTimeList row that
            // GenericBusiness.GetTableData returns for ModuleID SPromoEx and this customer,
            // converted to long, or 0 when there is no such row.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                DataTable data = new DataTable();
                data.Columns.Add("SPromoID");
                data.Columns.Add("UpdateTimestamp", typeof(int));

                using (DbCommand cm = cnn.CreateCommand())
                {
                    const string moduleID = "SPromoEx";
                    // COLLATE NOCASE makes both the module and customer comparisons
                    // case-insensitive; only the customer ID comes from the caller, so only it is
                    // escaped.
                    string strWhere = string.Format(" And ModuleID = '{0}' COLLATE NOCASE And Customer_ID = '{1}' COLLATE NOCASE", moduleID, EscapeSql(customer_ID));
                    DataTable upd = GenericBusiness.GetTableData("UpdateTimeList", "*", strWhere);
                    upd.Columns["UpdateTimeStamp"].DataType = typeof(Int64);
                    if (upd.Rows.Count == 0)
                    {
                        // A customer with no update record gets 0.
                        return 0;
                    }

                    return ConvertService.ConvertToInt64(upd.Rows[0]["UpdateTimestamp"]);
                }
            }
        }

        /// <summary>
        /// 读取某个属性值
        /// </summary>
        /// <param name="spromoID">方案ID</param>
        /// <param name="name">属性名</param>
        /// <returns></returns>
        public static string GetPropValue(string spromoID, string name)
        {
            // Trims both arguments and binds them as positional parameters, so they must be
            // non-null. Scheme ID and property name match case-insensitively. A missing row gives
            // a null scalar, which ConvertToString converts. The method opens its own connection,
            // separate from any connection a caller already holds.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = @"SELECT Value FROM SPromoExProp
                        WHERE SPromoID=? COLLATE NOCASE AND Name=? COLLATE NOCASE
                    ";

                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = spromoID.Trim();
                    // Parameters bind to ? placeholders in the order they are added, so p1 must
                    // come before p2.
                    cm.Parameters.Add(p1);

                    DbParameter p2 = fact.CreateParameter();
                    p2.Value = name.Trim();
                    cm.Parameters.Add(p2);

                    cm.CommandText = strSql;

                    return ConvertService.ConvertToString(cm.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// 检查单品
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        public static bool CheckConditionGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string goods_No)
        {
            // Wraps one goods number in a one-row GoodsID table, writes it through
            // GenericBusiness.WriteTableToDB under a fresh name, and runs the condition-rule check
            // against it. The group type, allGoods flag and per-group conditions from that check
            // are discarded.
            DataTable dtGoods = new DataTable();
            dtGoods.Columns.Add("GoodsID");
            dtGoods.Rows.Add(goods_No);

            // A GUID in "N" format is 32 hex digits without dashes, so each call gets its own
            // table name, and the name fits inside the brackets of the later joins.
            string tableName = "##" + System.Guid.NewGuid().ToString("N");
            GenericBusiness gbus = new GenericBusiness();
            gbus.WriteTableToDB(fact, cnn, null, dtGoods, tableName, true, true);

            bool allGoods = false;
            int conditionGroupType = 0;
            List<string> lstSubWhere = new List<string>();
            return CheckConditionGoods(fact, cnn, spromoID, tableName, ref lstSubWhere, out conditionGroupType, out allGoods);
        }

        /// <summary>
        /// 检查参与品
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        public static bool CheckContentGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string goods_No)
        {
            // Works like the single-goods condition check, but tests the goods number against the
            // content rules in SPromoExGoodsContent.
            DataTable dtGoods = new DataTable();
            dtGoods.Columns.Add("GoodsID");
            dtGoods.Rows.Add(goods_No);

            string tableName = "##" + System.Guid.NewGuid().ToString("N");
            GenericBusiness gbus = new GenericBusiness();
            gbus.WriteTableToDB(fact, cnn, null, dtGoods, tableName, true, true);

            bool allGoods = false;
            int contentGroupType = 0;
            List<string> lstSubWhere = new List<string>();
            return CheckContentGoods(fact, cnn, spromoID, tableName, ref lstSubWhere, out contentGroupType, out allGoods);
        }

        /// <summary>
        /// 唯一字段名，true-没有其他字段,false-多个字段
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID">方案单号</param>
        /// <param name="groupID">分组</param>
        /// <param name="tableName">表名 - SPromoExCustomer OR SPromoExGoodsCondition OR SPromoExGoodsContent</param>
        /// <param name="fieldName">字段名</param>
        /// <returns>唯一字段名</returns>
        public static bool OnlyFieldName(DbProviderFactory fact, DbConnection cnn, string spromoID, int groupID, string tableName, string fieldName)
        {
            // Returns true when the given group has no row whose FieldName differs from fieldName,
            // i.e. the field is the group's only one. A group with no rows at all also yields
            // true. The table name is formatted into the SQL, while the other values are bound as
            // parameters.
            using (DbCommand cm = cnn.CreateCommand())
            {
                string strSql = string.Format(@"SELECT COUNT(0) FROM [{0}] WHERE SPromoID=? COLLATE NOCASE AND GroupID=? COLLATE NOCASE AND FieldName<>?", tableName);
                cm.CommandText = strSql;

                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cm.Parameters.Add(p1);

                DbParameter p2 = fact.CreateParameter();
                p2.Value = groupID;
                cm.Parameters.Add(p2);

                DbParameter p3 = fact.CreateParameter();
                // The field name is trimmed and lower-cased before it is compared with
                // FieldName<>?.
                p3.Value = fieldName.Trim().ToLower();
                cm.Parameters.Add(p3);

                // A count of zero means no other field exists in the group.
                return Convert.ToInt16(cm.ExecuteScalar()) == 0;
            }
        }

        /// <summary>
        /// 检查方案关联的单品是否满足
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="tbDetail"></param>
        /// <param name="lstSubWhere">子结果集，每一组一条 </param>
        /// <param name="conditionGroupType">条件分组类型，1：组与组只要有一组满足就参与(or)、2：组与组要全部满足才参与(and)</param>
        /// <param name="allGoods"></param>
        public static bool CheckConditionGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail
            , ref List<string> lstSubWhere, out int conditionGroupType, out bool allGoods)
        {
            // Both out values are set first so every return path leaves them defined.
            conditionGroupType = 0;
            allGoods = false;

            using (DbCommand cm = cnn.CreateCommand())
            {
                string strSql = string.Format("SELECT COUNT(0) FROM SPromoExGoodsCondition WHERE SPromoID='{0}'", EscapeSql(spromoID));
                cm.CommandText = strSql;

                // Without condition rows every goods item qualifies: allGoods is set, true is
                // returned, and lstSubWhere is returned without being cleared.
                if (Convert.ToInt32(cm.ExecuteScalar()) == 0)
                {
                    allGoods = true;
                    return true;
                }
            }

            // A missing or non-numeric GoodsConditionGroupType leaves conditionGroupType at 0
            // after TryParse. Only 1 takes the OR path below; 0, 2 and any other value take the
            // AND path.
            int.TryParse(GetPropValue(spromoID, "GoodsConditionGroupType"), out conditionGroupType);


            DataTable dtGroup = new DataTable();
            dtGroup.Columns.Add("GroupID", typeof(int));
            using (DbCommand cm = cnn.CreateCommand())
            {
                string strSql = string.Format(@"SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition] WHERE SPromoID='{0}'"
                    , EscapeSql(spromoID));
                cm.CommandText = strSql;
                DbDataAdapter da = fact.CreateDataAdapter();
                da.SelectCommand = cm;
                DataSet ds = new DataSet();
                da.Fill(ds);
                dtGroup = ds.Tables[0];
            }

            // Clearing the list makes it hold exactly one condition per group that produced one,
            // in group order.
            lstSubWhere.Clear();
            foreach (DataRow rowGroup in dtGroup.Rows)
            {

                int groupID = ConvertService.ConvertToInt(rowGroup[0]);

                DataTable dtField = new DataTable();
                dtField.Columns.Add("FieldName");

                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format(@"SELECT DISTINCT FieldName FROM [SPromoExGoodsCondition] WHERE SPromoID='{0}' AND GroupID={1}"
                        , EscapeSql(spromoID), groupID);
                    cm.CommandText = strSql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dtField = ds.Tables[0];
                }

                StringBuilder sbCA = new StringBuilder();
                // 所有字段 全部都是OR关系的优化方法：
                if (dtField.Rows.Count == 1)
                {
                    // A group with a single field uses a subquery over all the group's values,
                    // mapping "[空]" to ''. IFNULL(g.[field],'') then matches empty or NULL
                    // columns, e.g. values A and [空] accept A, '' or NULL. The subquery does not
                    // filter by FieldName, which is only correct because the group has one field.
                    string fileName = ConvertService.ConvertToString(dtField.Rows[0][0]);
                    string iconStr = string.Format("IFNULL(g.[{2}],'') COLLATE NOCASE IN (SELECT CASE WHEN [Value] = '[空]' THEN '' ELSE [Value] END FROM SPromoExGoodsCondition WHERE SPromoID='{0}' AND GroupID={1}) COLLATE NOCASE"
                        , EscapeSql(spromoID), groupID, fileName);
                    lstSubWhere.Add(iconStr);
                    // The single-field condition is already in the list, so the per-field build
                    // for this group is skipped.
                    continue;
                }

                foreach (DataRow rowField in dtField.Rows)
                {
                    string fileName = ConvertService.ConvertToString(rowField[0]);

                    StringBuilder sbSql = new StringBuilder();

                    bool blEmpty = false;
                    using (DbCommand cm = cnn.CreateCommand())
                    {
                        string strSql = string.Format(@"SELECT Value FROM [SPromoExGoodsCondition] 
                                        WHERE SPromoID='{0}' AND GroupID={1} AND FieldName='{2}'
                                    "
                            , EscapeSql(spromoID), groupID, EscapeSql(fileName));

                        cm.CommandText = strSql;
                        DbDataReader dr = cm.ExecuteReader();
                        string value = "";
                        while (dr.Read())
                        {
                            value = dr[0].ToString();
                            // The literal marker stays in the IN list; blEmpty adds the separate
                            // empty-column test below.
                            sbSql.AppendFormat(",'{0}'", value.Replace("'", "''"));
                            if (value.Trim() == "[空]")
                                blEmpty = true;
                        }
                        dr.Close();
                    }

                    // COLLATE NOCASE on both the column and the list makes the match ignore letter
                    // case, e.g. field Brand with values X and Y yields AND (G.[Brand] COLLATE
                    // NOCASE IN('X','Y') COLLATE NOCASE  ).
                    sbCA.AppendFormat("AND (G.[{0}] COLLATE NOCASE IN({1}) COLLATE NOCASE ", fileName, sbSql.Remove(0, 1));
                    if (blEmpty)
                        sbCA.AppendFormat("OR IFNULL(G.[{0}] , '') = '' ", fileName);

                    sbCA.Append(" )");
                }

                if (sbCA.Length < 1)
                    continue;

                // Dropping the first "AND" leaves the group's field clauses joined by AND, stored
                // as one list entry.
                lstSubWhere.Add(sbCA.Remove(0, 3).ToString());
            }

            // Group type 1 means one group matching is enough, so all groups are joined by OR and
            // run in a single COUNT.
            if (conditionGroupType == 1)
            {
                StringBuilder sbOr = new StringBuilder();
                foreach (string subWhere in lstSubWhere)
                {
                    // Each entry starts with "OR " and ends with a newline; the first three
                    // characters are stripped before use.
                    sbOr.AppendFormat("OR ({0})", subWhere);
                    sbOr.AppendLine();
                }

                // Under type 1, a scheme whose groups produced no condition is rejected.
                if (sbOr.Length < 1)
                    return false;

                using (DbCommand cm = cnn.CreateCommand())
                {
                    // Goods rows are joined to the detail table on Goods_No = GoodsID, so the
                    // count includes only goods listed in tbDetail; g and G name the same alias
                    // because SQLite identifiers ignore case.
                    string strSql = string.Format("SELECT COUNT(0) FROM Goods g INNER JOIN [{0}] CA ON G.Goods_No = CA.GoodsID WHERE ({1})"
                        , tbDetail, sbOr.Remove(0, 3));

                    cm.CommandText = strSql;
                    return Convert.ToInt32(cm.ExecuteScalar()) >= 1;
                }
            }

            // Every other group type requires each group to match at least one detail row, checked
            // with one COUNT per group. Different groups may be met by different goods, and an
            // empty list leaves ret true.
            bool ret = true;
            foreach (string subWhere in lstSubWhere)
            {
                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format("SELECT COUNT(0) FROM Goods g INNER JOIN [{0}] CA ON G.Goods_No = CA.GoodsID WHERE {1}"
                        , tbDetail, subWhere);

                    cm.CommandText = strSql;
                    ret = Convert.ToInt32(cm.ExecuteScalar()) >= 1;
                    // The first group with no matching goods ends the loop, and false is returned.
                    if (!ret)
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// 检查方案关联的参与单品是否满足
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="tbDetail"></param>
        /// <param name="lstSubWhere">子结果集，每一组一条 </param>
        /// <param name="contentGroupType">条件分组类型，1：组与组只要有一组满足就参与(or)、2：组与组要全部满足才参与(and)</param>
        /// <param name="allGoods"></param>
        public static bool CheckContentGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail
            , ref List<string> lstSubWhere, out int contentGroupType, out bool allGoods)
        {
            // Both out values are set first so every return path leaves them defined.
            allGoods = false;
            contentGroupType = 0;
            using (DbCommand cm = cnn.CreateCommand())
            {
                string strSql = string.Format("SELECT COUNT(0) FROM SPromoExGoodsContent WHERE SPromoID='{0}'", EscapeSql(spromoID));
                cm.CommandText = strSql;

                // Without content rows every goods item takes part: allGoods is true, and
                // lstSubWhere is returned without being cleared.
                if (Convert.ToInt32(cm.ExecuteScalar()) == 0)
                {
                    allGoods = true;
                    return true;
                }
            }

            // A missing or non-numeric GoodsContentGroupType leaves 0, which falls through to the
            // AND path below.
            int.TryParse(GetPropValue(spromoID, "GoodsContentGroupType"), out contentGroupType);


            DataTable dtGroup = new DataTable();
            dtGroup.Columns.Add("GroupID", typeof(int));
            using (DbCommand cm = cnn.CreateCommand())
            {
                string strSql = string.Format(@"SELECT DISTINCT GroupID FROM [SPromoExGoodsContent] WHERE SPromoID='{0}'"
                    , EscapeSql(spromoID));
                cm.CommandText = strSql;
                DbDataAdapter da = fact.CreateDataAdapter();
                da.SelectCommand = cm;
                DataSet ds = new DataSet();
                da.Fill(ds);
                dtGroup = ds.Tables[0];
            }

            // Clearing the list makes it hold one content condition per group that produced one.
            lstSubWhere.Clear();
            foreach (DataRow rowGroup in dtGroup.Rows)
            {

                int groupID = ConvertService.ConvertToInt(rowGroup[0]);

                DataTable dtField = new DataTable();
                dtField.Columns.Add("FieldName");

                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format(@"SELECT DISTINCT FieldName FROM [SPromoExGoodsContent] WHERE SPromoID='{0}' AND GroupID={1}"
                        , EscapeSql(spromoID), groupID);
                    cm.CommandText = strSql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dtField = ds.Tables[0];
                }

                StringBuilder sbCA = new StringBuilder();
                if (dtField.Rows.Count == 1)
                {
                    // A single-field group matches through a subquery over all the group's content
                    // values, with "[空]" mapped to '' so empty or NULL goods columns also match.
                    string fileName = ConvertService.ConvertToString(dtField.Rows[0][0]);
                    string iconStr = string.Format("IFNULL(g.[{2}],'') COLLATE NOCASE IN (SELECT CASE WHEN [Value] = '[空]' THEN '' ELSE [Value] END FROM SPromoExGoodsContent WHERE SPromoID='{0}' AND GroupID={1}) COLLATE NOCASE "
                        , EscapeSql(spromoID), groupID, fileName);
                    lstSubWhere.Add(iconStr);
                    continue;
                }

                foreach (DataRow rowField in dtField.Rows)
                {
                    string fileName = ConvertService.ConvertToString(rowField[0]);

                    StringBuilder sbSql = new StringBuilder();

                    using (DbCommand cm = cnn.CreateCommand())
                    {
                        bool blEmpty = false;

                        string strSql = string.Format(@"SELECT Value FROM [SPromoExGoodsContent] 
                                        WHERE SPromoID='{0}' AND GroupID={1} AND FieldName='{2}'
                                    "
                            , EscapeSql(spromoID), groupID, EscapeSql(fileName));

                        cm.CommandText = strSql;
                        DbDataReader dr = cm.ExecuteReader();
                        while (dr.Read())
                        {
                            // Each value is quoted with doubled inner quotes and a leading comma;
                            // the literal marker stays in the list and only sets blEmpty.
                            sbSql.AppendFormat(",'{0}'", dr[0].ToString().Replace("'", "''"));
                            if (dr[0].ToString().Trim() == "[空]")
                                blEmpty = true;
                        }
                        dr.Close();

                        // Example: field Color with values Red and [空] yields AND (G.[Color]
                        // COLLATE NOCASE IN('Red','[空]') COLLATE NOCASE OR IFNULL(G.[Color] , '')
                        // = ''  ).
                        sbCA.AppendFormat("AND (G.[{0}] COLLATE NOCASE IN({1}) COLLATE NOCASE", fileName, sbSql.Remove(0, 1));
                        if (blEmpty)
                            sbCA.AppendFormat(" OR IFNULL(G.[{0}] , '') = '' ", fileName);

                        sbCA.Append(" )");
                    }
                }

                if (sbCA.Length < 1)
                    continue;
                // Stripping the first "AND" leaves this group's field clauses joined by AND as one
                // list entry.
                lstSubWhere.Add(sbCA.Remove(0, 3).ToString());
            }

            // Group type 1 accepts the goods when any single content group matches at least one
            // detail row.
            if (contentGroupType == 1)
            {
                StringBuilder sbOr = new StringBuilder();
                foreach (string subWhere in lstSubWhere)
                {
                    sbOr.AppendFormat("OR ({0})", subWhere);
                    sbOr.AppendLine();
                }

                // Under type 1, having no group conditions means no goods take part.
                if (sbOr.Length < 1)
                    return false;

                using (DbCommand cm = cnn.CreateCommand())
                {
                    // The stripped OR chain is parenthesized and tested against Goods rows joined
                    // to the detail table on Goods_No = GoodsID.
                    string strSql = string.Format("SELECT COUNT(0) FROM Goods g INNER JOIN [{0}] CA ON G.Goods_No = CA.GoodsID WHERE ({1})"
                        , tbDetail, sbOr.Remove(0, 3));

                    cm.CommandText = strSql;
                    return Convert.ToInt32(cm.ExecuteScalar()) >= 1;
                }
            }

            // Other group types need every content group matched by some detail row; ret starts
            // true so an empty list passes.
            bool ret = true;
            foreach (string subWhere in lstSubWhere)
            {
                using (DbCommand cm = cnn.CreateCommand())
                {
                    string strSql = string.Format("SELECT COUNT(0) FROM Goods g INNER JOIN [{0}] CA ON G.Goods_No = CA.GoodsID WHERE {1}"
                        , tbDetail, subWhere);

                    cm.CommandText = strSql;
                    // A group with no matching goods stops the loop, and the method returns false.
                    ret = Convert.ToInt32(cm.ExecuteScalar()) >= 1;
                    if (!ret)
                        break;
                }
            }

            return ret;
        }

    }
}
