/*
 * Computes the promotional retail price of one item (goods number plus Long, colour and size) for
 * a customer on a given day from the type-27 promotion tables. GetGoodsRetailPrice opens one
 * connection and hands it to GetSPromoExList, which gathers candidate promotions in a temporary
 * table, prunes them by customer scope, item price rows, VIP, calendar, weekday and time-of-day
 * rules, then runs per-row checks that include CheckConditionGoods. GetGoodsRetailPrice picks one
 * survivor, reads its price row through GetGoodsPriceTable and rounds the price. Every helper
 * shares the same open connection, because the temporary tables are visible only on the connection
 * that created them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 商品定价规则
    /// </summary>
    public class SPromoEx27
    {
        #region 获取零售价

        /// <summary>
        /// 获取零售价
        /// </summary>
        /// <param name="customerID"></param>
        /// <param name="goodsNo"></param>
        /// <returns></returns>
        public static DataTable GetGoodsRetailPrice(DateTime date, string customerID, string goodsNo, string Long, string colorID, string Size, string vip)
        {
            // The result has at most one row. An empty table means no promotional price applies:
            // either no candidate survived, or the chosen promotion has no price row for this
            // item.
            DataTable rtn = new DataTable();
            rtn.Columns.Add("SPromoID");
            rtn.Columns.Add("RetailPrice", typeof(decimal));
            rtn.Columns.Add("VipNotDiscount", typeof(bool));
            rtn.Columns.Add("VipNotIntegral", typeof(bool));
            rtn.Columns.Add("RestoreDpPrice", typeof(bool));//是否还原进价
            rtn.Columns.Add("BalanceDiscount", typeof(decimal));
            bool ok = false;

            // This factory and this single connection are passed to every helper. The early
            // returns inside the using block still dispose, and so close, the connection.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // Each candidate row has already passed the date, customer, VIP and
                // goods-condition filters. It carries SpDateType, its dates, the matched GroupID
                // and BalanceDiscount.
                DataTable tSPromo = GetSPromoExList(fact, cnn, date, customerID, goodsNo, Long, colorID, Size, vip);
                if (tSPromo.Rows.Count < 1)
                {
                    return rtn;
                }

                // Recurring promotions (SpDateType 2) take precedence, and among them the greatest
                // SPromoID wins. The IDs are compared as strings, so "P9" sorts above "P10". If no
                // recurring row exists, the filter is cleared and the date-range rules below
                // choose among the type-1 rows.
                DataView v = new DataView(tSPromo);
                v.RowFilter = "spDateType=2";
                v.Sort = "SPromoID DESC";
                int dateType = 1;
                if (v.Count == 0) v.RowFilter = ""; else dateType = 2;

                string spromoID = String.Empty;
                int gid = 0;
                object balanceDiscount = DBNull.Value;
                if (dateType == 1)
                {
                    #region 日期段比较
                    // This first pass finds the latest TakeEffectDate, where the gap is the days
                    // from the effective date to the requested day and -1 means nothing has been
                    // seen yet. With effective dates 10 and 3 days back, the gaps are 10 and 3, so
                    // the one 3 days back is kept; on a tie the first row seen stays.
                    int gapBegin = -1;
                    DateTime takeEffectDate = DateTime.MinValue;
                    foreach (DataRowView r in v)
                    {
                        DataRow row = r.Row;
                        DateTime t = row["TakeEffectDate"].ConvertToDateTime();
                        int n = (date.Date - t).Days;
                        if (gapBegin > n || gapBegin == -1) { gapBegin = n; takeEffectDate = t; }
                    }

                    // This second pass looks only at rows sharing that effective date and keeps
                    // the one whose LapseDate comes soonest. The gap is measured from today's
                    // date, not from the requested date, and ties keep the first row seen.
                    v.RowFilter = string.Format("spDateType=1 AND TakeEffectDate='{0}'", takeEffectDate.ToString("yyyy-MM-dd 00:00:00"));

                    int gapEnd = -1;
                    foreach (DataRowView r in v)
                    {
                        DataRow row = r.Row;
                        DateTime lapseDate = row["LapseDate"].ConvertToDateTime();
                        int n = (lapseDate - DateTime.Today).Days;
                        if (gapEnd > n || gapEnd == -1)
                        {
                            spromoID = row["SPromoID"].ConvertToString();
                            gid = row["GroupID"].ConvertToInt();
                            balanceDiscount = row["BalanceDiscount"];
                            gapEnd = n;
                        }
                    }
                    #endregion
                }
                else
                {
                    // v is sorted by SPromoID descending, so row 0 holds the highest ID among the
                    // recurring rows.
                    spromoID = v[0]["SPromoID"].ConvertToString();
                    gid = v[0]["GroupID"].ConvertToInt();
                    balanceDiscount = v[0]["BalanceDiscount"];
                }

                // This lookup uses the same match on promotion, goods number, Long, colour and
                // size that GetSPromoExList applied when it deleted candidates, so promotions
                // reaching this point passed that test.
                DataTable tGoodsSpType = GetGoodsPriceTable(fact, cnn, spromoID, goodsNo, Long, colorID, Size);
                
                if (tGoodsSpType.Rows.Count == 0)
                {
                    ok = false;
                    return rtn;
                }

                // The row is added before RetailPrice is set; r2 still refers to the row inside
                // rtn, so the later assignment fills it in place. Each flag is true only when the
                // promotion property's value is exactly "1".
                DataRow r2 = rtn.NewRow();
                r2["SPromoID"] = spromoID;
                r2["VipNotDiscount"] = ("1" == SPromoEx.GetPropValue(spromoID, "VipNotDiscount"));
                r2["VipNotIntegral"] = ("1" == SPromoEx.GetPropValue(spromoID, "VipNotIntegral"));
                r2["RestoreDpPrice"] = ("1" == SPromoEx.GetPropValue(spromoID, "RestoreDpPrice"));
                r2["BalanceDiscount"] = balanceDiscount;
                rtn.Rows.Add(r2);

                // Only the first matching price row is used. A discount row multiplies the value
                // from GetGoodsDpPrice by Discount; otherwise UnitPrice is taken as the price.
                DataRow row3 = tGoodsSpType.Rows[0];
                bool isDiscount = row3["IsDiscount"].ConvertToBool();
                decimal price = 0.0M;
                if (isDiscount)
                {
                    decimal dpPrice = GetGoodsDpPrice(customerID, goodsNo);
                    price = dpPrice * row3["Discount"].ConvertToDecimal();
                }
                else
                {
                    price = row3["UnitPrice"].ConvertToDecimal();
                }

                // Digits comes from the promotion's properties and must lie between 0 and 28 for
                // Math.Round on decimals. Midpoints round away from zero: 45.5 × 0.7 = 31.85 with
                // Digits 1 gives 31.9, where the default to-even rounding would give 31.8.
                int digits = SPromoEx.GetPropValue(spromoID, "Digits").ConvertToInt();
                r2["RetailPrice"] = Math.Round(price, digits, MidpointRounding.AwayFromZero);
                return rtn;
            }
        }

        public static decimal GetGoodsDpPrice(string customerID, string goodsNo)
        {
            // Creates a new GoodsBusiness on every call. Only the customer and goods number are
            // passed, not Long, colour or size.
            GoodsBusiness bll = new GoodsBusiness();
            return bll.GetGoodsDpPriceByCustomer(customerID, goodsNo);
        }

        public static DataTable GetGoodsPriceTable(DbProviderFactory fact, DbConnection cnn, string spromoID, string goodsNo, string Long, string colorId, string Size)
        {
            // The parameters are positional "?" placeholders, so they must be added in placeholder
            // order: promotion, goods number, Long, colour, size. The result holds the
            // SPromoExSpType27 rows for that exact item and may be empty.
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlSec = @"SELECT * FROM SPromoExSpType27
                        WHERE SPromoID=?  AND Goods_No=? AND Long=? AND ColorID=? AND Size=? 
                    ";
                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);
                DbParameter p2 = fact.CreateParameter();
                p2.Value = goodsNo;
                cmd.Parameters.Add(p2);
                DbParameter p3 = fact.CreateParameter();
                p3.Value = Long;
                cmd.Parameters.Add(p3);
                DbParameter p4 = fact.CreateParameter();
                p4.Value = colorId;
                cmd.Parameters.Add(p4);
                DbParameter p5 = fact.CreateParameter();
                p5.Value = Size;
                cmd.Parameters.Add(p5);
                cmd.CommandText = sqlSec;

                DbDataAdapter ada = fact.CreateDataAdapter();
                ada.SelectCommand = cmd;
                DataSet ds = new DataSet();
                ada.Fill(ds);

                return ds.Tables[0];
            }
        }

        public static bool CheckConditionGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string goodsNo, out int gid)
        {
            // When the promotion has no goods conditions at all, it counts as matching every item
            // and gid stays 0.
            gid = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlCheck = @"SELECT COUNT(0) FROM SPromoExGoodsCondition WHERE SPromoID=? ";
                cmd.CommandText = sqlCheck;
                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                {
                    return true;
                }
            }

            DataTable groupTable = new DataTable();
            groupTable.Columns.Add("GroupID", typeof(int));
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Conditions are grouped. Within one GroupID every field must match, and the item
                // passes if any single group matches. Groups are tried in the order the query
                // returns them, and the first one that matches is reported through gid.
                string sqlGroup = @"SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition] WHERE SPromoID=? ";
                cmd.CommandText = sqlGroup;
                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);
                DbDataAdapter ada = fact.CreateDataAdapter();
                ada.SelectCommand = cmd;
                DataSet ds = new DataSet();
                ada.Fill(ds);
                groupTable = ds.Tables[0];
            }

            List<string> fieldNameList = new List<string>();
            foreach (DataRow rg in groupTable.Rows)
            {
                int gid2 = rg[0].ConvertToInt();
                StringBuilder strParams = new StringBuilder();

                DataTable fieldNameTable = new DataTable();
                fieldNameTable.Columns.Add("FieldName");
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // The integer GroupID is formatted straight into the SQL text, while the
                    // promotion ID stays a parameter.
                    string sqlField = string.Format(@"SELECT DISTINCT FieldName FROM [SPromoExGoodsCondition] WHERE SPromoID=?  AND GroupID={0}"
                    , gid2);
                    cmd.CommandText = sqlField;
                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = spromoID;
                    cmd.Parameters.Add(p1);
                    DbDataAdapter ada = fact.CreateDataAdapter();
                    ada.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    ada.Fill(ds);
                    fieldNameTable = ds.Tables[0];
                }

                // Each field's allowed values become an IN list, with single quotes doubled inside
                // each value. A value that trims to the literal "[空]" also lets a NULL or empty
                // column match. For example, Brand values A and B plus a Season value "[空]" yield
                // roughly (g.[Brand] IN('A','B')) AND (g.[Season] IN('[空]') OR
                // IFNULL(g.[Season],'')='').
                foreach (DataRow rf in fieldNameTable.Rows)
                {
                    string fieldName = rf[0].ToString();
                    bool includeNull = false;
                    StringBuilder strIns = new StringBuilder();

                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sqlIn = string.Format(@"SELECT Value FROM [SPromoExGoodsCondition] 
                                    WHERE SPromoID=?  AND GroupID={0} AND FieldName=? 
                                ", gid2);
                        cmd.CommandText = sqlIn;
                        DbParameter p1 = fact.CreateParameter();
                        p1.Value = spromoID;
                        cmd.Parameters.Add(p1);
                        DbParameter p2 = fact.CreateParameter();
                        p2.Value = fieldName;
                        cmd.Parameters.Add(p2);
                        DbDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            strIns.AppendFormat(",'{0}'", dr[0].ToString().Replace("'", "''"));
                            if (dr[0].ToString().Trim() == "[空]") includeNull = true;
                        }
                        dr.Close();
                    }

                    // strIns.Remove(0, 1) drops the leading comma. Every field clause starts with
                    // "AND", so the clauses chain together. FieldName is inserted as a bracketed
                    // column of Goods, so each stored field name must name a Goods column.
                    strParams.AppendFormat("AND (g.[{0}] IN({1}) ", fieldName, strIns.Remove(0, 1));
                    if (includeNull) strParams.AppendFormat("OR IFNULL(g.[{0}] , '') = '' ", fieldName);
                    strParams.Append(" )");
                }

                // A group that produced no clauses is skipped rather than counted as a match.
                if (strParams.Length < 1)
                {
                    continue;
                }

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Remove(0, 3) strips the "AND" in front of the first clause, so the condition
                    // text begins with that clause's opening parenthesis.
                    string sqlGoods = string.Format(@"SELECT COUNT(0) FROM Goods g WHERE g.Goods_No=?  AND ({0})"
                    , strParams.Remove(0, 3));
                    cmd.CommandText = sqlGoods;

                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = goodsNo;
                    cmd.Parameters.Add(p1);

                    // A count of at least 1 means the goods number exists in Goods and meets every
                    // field rule of this group.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) < 1)
                    {
                        continue;
                    }
                    else
                    {
                        gid = gid2;
                        return true;
                    }
                }
            }
            // No group matched, so the item is outside the promotion's goods scope and gid is 0.
            return false;
        }

        public static DataTable GetSPromoExList(DbProviderFactory fact, DbConnection cnn, DateTime date, string customerID, string goodsNo, string Long, string colorId, string Size, string vip)
        {
            DateTime t1 = DateTime.Now;
            // The requested day keeps its date but takes the current clock time. If it is now
            // 14:35:10, date becomes that day at 14:35:10, which later supplies "14:35" for the
            // time window and the year, month, day and weekday for the calendar filters.
            date = date.Date.AddHours(t1.Hour).AddMinutes(t1.Minute).AddSeconds(t1.Second);

            #region 生成必须执行的促销代码临时表
            // Each call creates temporary tables under fresh 32-hex-digit GUID names, so repeated
            // calls on the same connection get distinct tables. SPromoID is the primary key, so a
            // promotion appears at most once.
            string tSPromoEx = "##" + Guid.NewGuid().ToString("N");
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlPromo = @"CREATE TEMP TABLE '{0}' (
                        'SPromoID' VARCHAR  PRIMARY KEY,'TakeEffectDate' DATETIME,'LapseDate' DATETIME,'SpDateType' INTEGER,'GroupID' INTEGER, 'BalanceDiscount' NUMERIC
                    )";
                cmd.CommandText = string.Format(sqlPromo, tSPromoEx);
                cmd.ExecuteNonQuery();
            }

            // Promotions listed in this table are kept out of both inserts below through NOT
            // EXISTS.
            string custNotTable = GetSpromoCustomerNotTable(fact, cnn, customerID);

            //根据日期段选择促销政策
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Date-range promotions (property SpDateType '1') enter only if they are posted,
                // not cancelled, of type 27 and in effect on the day. That means TakeEffectDate is
                // on or before the day's midnight and LapseDate is after it; both parameters
                // receive the same midnight text. GroupID starts at 0 and is filled in later.
                string sqlSpType = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID,BalanceDiscount)
                        SELECT DISTINCT A.SPromoID,A.TakeEffectDate,A.LapseDate,1 SpDateType,0,BalanceDiscount
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=27
                            AND A.TakeEffectDate<=? AND A.LapseDate>?
                            AND NOT EXISTS(SELECT 1 FROM [{1}] WHERE A.SPromoID = SPromoID )
                    ";
                cmd.CommandText = string.Format(sqlSpType, tSPromoEx, custNotTable);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cmd.Parameters.Add(p1);
                DbParameter p2 = fact.CreateParameter();
                p2.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cmd.Parameters.Add(p2);
                cmd.ExecuteNonQuery();
            }
            DataTable ts1 = null;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", tSPromoEx);
                DbDataAdapter ada1 = fact.CreateDataAdapter();
                ada1.SelectCommand = cmd;
                DataSet ds1 = new DataSet();
                ada1.Fill(ds1);
                ts1 = ds1.Tables[0];
            }

            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Recurring promotions (SpDateType '2') enter without any date-range check; the
                // year, month and day deletes below decide whether they apply.
                string sqlSpType = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID,BalanceDiscount)
                        SELECT DISTINCT A.SPromoID,A.TakeEffectDate,A.LapseDate,2 SpDateType,0,BalanceDiscount
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=27
                            AND NOT EXISTS(SELECT 1 FROM [{1}] WHERE A.SPromoID = SPromoID )
                    ";
                cmd.CommandText = string.Format(sqlSpType, tSPromoEx, custNotTable);
                cmd.ExecuteNonQuery();
            }
            DataTable ts2 = null;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", tSPromoEx);
                DbDataAdapter ada = fact.CreateDataAdapter();
                ada.SelectCommand = cmd;
                DataSet ds = new DataSet();
                ada.Fill(ds);
                ts2 = ds.Tables[0];
            }

            bool isJf = false;
            if (!isJf)
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Removes every candidate that lacks a SPromoExSpType27 row for exactly this
                    // goods number, Long, colour and size. The four parameters are added in
                    // placeholder order.
                    string sqlSpType = string.Format(@"DELETE FROM [{0}] WHERE NOT EXISTS(SELECT 0 FROM SPromoExSpType27 WHERE SPromoID=[{0}].SPromoID AND Goods_No=? AND Long=? AND ColorID=? AND Size = ?)
                        ", tSPromoEx);
                    cmd.CommandText = sqlSpType;
                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = goodsNo;
                    DbParameter p2 = fact.CreateParameter();
                    p2.Value = Long;
                    DbParameter p3 = fact.CreateParameter();
                    p3.Value = colorId;
                    DbParameter p4 = fact.CreateParameter();
                    p4.Value = Size;
                    cmd.Parameters.Add(p1);
                    cmd.Parameters.Add(p2);
                    cmd.Parameters.Add(p3);
                    cmd.Parameters.Add(p4);
                    cmd.ExecuteNonQuery();
                }
            }

            // 选择明细已匹配的满足条件的促销政策
            DataTable tr = null;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", tSPromoEx);
                DbDataAdapter ada = fact.CreateDataAdapter();
                ada.SelectCommand = cmd;
                DataSet ds = new DataSet();
                ada.Fill(ds);
                tr = ds.Tables[0];
            }

            // When no VIP value is given, promotions whose OnlyVip property is '1' are dropped.
            if (string.IsNullOrEmpty(vip))
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sqlVip = string.Format(@"DELETE FROM [{0}] WHERE EXISTS(SELECT 0 FROM SPromoExProp WHERE Name = 'OnlyVip' AND Value = '1' AND SPromoID=[{0}].SPromoID)
                        ", tSPromoEx);
                    cmd.CommandText = sqlVip;
                    cmd.ExecuteNonQuery();
                }
            }

            using (DbCommand cmd = cnn.CreateCommand())
            {
                // The calendar filters apply only to SpDateType 2 and demand a matching entry, so
                // a recurring promotion with no SPromoExYear row for this year is removed. The
                // month and day deletes below work the same way.
                string sqlYear = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Year]=?)
                        ";
                cmd.CommandText = string.Format(sqlYear, tSPromoEx);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Year;
                cmd.Parameters.Add(p1);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlMonth = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Month]=?)
                        ";
                cmd.CommandText = string.Format(sqlMonth, tSPromoEx);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Month;
                cmd.Parameters.Add(p1);
                cmd.ExecuteNonQuery();
            }
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlDay = @"DELETE FROM [{0}]
                            WHERE SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Day]=?)
                        ";
                cmd.CommandText = string.Format(sqlDay, tSPromoEx);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Day;
                cmd.Parameters.Add(p1);
                cmd.ExecuteNonQuery();
            }
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // .NET numbers Sunday as 0, but the weekday table is compared against Monday = 1
                // through Sunday = 7, so Sunday maps to 7.
                int curDayOfWeek = -1;
                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        curDayOfWeek = 1;
                        break;
                    case DayOfWeek.Tuesday:
                        curDayOfWeek = 2;
                        break;
                    case DayOfWeek.Wednesday:
                        curDayOfWeek = 3;
                        break;
                    case DayOfWeek.Thursday:
                        curDayOfWeek = 4;
                        break;
                    case DayOfWeek.Friday:
                        curDayOfWeek = 5;
                        break;
                    case DayOfWeek.Saturday:
                        curDayOfWeek = 6;
                        break;
                    case DayOfWeek.Sunday:
                        curDayOfWeek = 7;
                        break;
                }

                // Unlike the calendar filters, the weekday rule covers both date types and applies
                // only to promotions that list weekdays. A promotion with no SPromoExWeek rows is
                // kept on every day.
                string sqlWeek = @"DELETE FROM [{0}]
                            WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExWeek B
                                    WHERE B.SPromoID=[{0}].SPromoID AND [Week]=?)
                        ";
                cmd.CommandText = string.Format(sqlWeek, tSPromoEx);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = curDayOfWeek;
                cmd.Parameters.Add(p1);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Times are compared as "HH:mm" text, inclusive at both ends, so 14:35 passes a
                // 09:00–18:00 window as well as one ending at 14:35. Promotions with no
                // SPromoExTime rows are kept at any time. The text comparison orders correctly
                // only when stored times use the same zero-padded 24-hour form.
                string strtime = date.ToString("HH:mm");
                string sqlTime = @"DELETE FROM [{0}] 
                            WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExTime B
                                    WHERE B.SPromoID=[{0}].SPromoID AND B.StartTime<=? AND B.EndTime>=?)
                        ";

                cmd.CommandText = string.Format(sqlTime, tSPromoEx);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = strtime;
                cmd.Parameters.Add(p1);
                DbParameter p2 = fact.CreateParameter();
                p2.Value = strtime;
                cmd.Parameters.Add(p2);
                cmd.ExecuteNonQuery();
            }

            DataTable tGet = null;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", tSPromoEx);
                DbDataAdapter ada = fact.CreateDataAdapter();
                ada.SelectCommand = cmd;
                DataSet ds = new DataSet();
                ada.Fill(ds);
                tGet = ds.Tables[0];
            }
            #endregion

            #region 条件检查
            string tGoods = "##" + Guid.NewGuid().ToString("N");
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlGoods = @"CREATE TEMP TABLE '{0}' ('GoodsID' VARCHAR, 'Long' VARCHAR, 'ColorID' VARCHAR,'Size' VARCHAR)";
                cmd.CommandText = string.Format(sqlGoods, tGoods);
                cmd.ExecuteNonQuery();
            }
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlGoods = @"INSERT INTO [{0}]('GoodsID','Long','ColorID','Size') VALUES(?,?,?,?)";
                cmd.CommandText = string.Format(sqlGoods, tGoods);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = goodsNo;
                DbParameter p2 = fact.CreateParameter();
                p2.Value = Long;
                DbParameter p3 = fact.CreateParameter();
                p3.Value = colorId;
                DbParameter p4 = fact.CreateParameter();
                p4.Value = Size;
                cmd.Parameters.Add(p1);
                cmd.Parameters.Add(p2);
                cmd.Parameters.Add(p3);
                cmd.Parameters.Add(p4);
                cmd.ExecuteNonQuery();
            }

            // The remaining checks run per promotion in C#: customer scope
            // (SPromoEx.CheckCustomer), goods conditions (CheckConditionGoods) and VIP
            // (SPromoEx.CheckVip), stopping at the first failure. Surviving rows record the
            // matched goods-condition group in GroupID.
            foreach (DataRow row in tGet.Rows)
            {
                string spromoID = (string)row["SPromoID"];
                int spdatetype = row["SpDateType"].ConvertToInt();
                if (!SPromoEx.CheckCustomer(spromoID, customerID))
                {
                    // Delete on a row loaded by Fill only marks it Deleted, so the foreach over
                    // Rows can continue; AcceptChanges below removes the marked rows.
                    row.Delete();
                    continue;
                }
                int gid = 0;
                if (!CheckConditionGoods(fact, cnn, spromoID, goodsNo, out gid))
                {
                    row.Delete();
                    continue;
                }
                if (!SPromoEx.CheckVip(spromoID, vip))
                {
                    row.Delete();
                    continue;
                }
                row["GroupID"] = gid;
            }
            // Without this, deleted rows would stay in the returned table, and reading their
            // values would throw.
            tGet.AcceptChanges();
            #endregion

            return tGet;
        }

        /// <summary>
        /// 生成不适用于该客户的促销单暂存表(仅按客户编号定义客户范围且不含该客户)，返回暂存表名。
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="customerID"></param>
        /// <returns></returns>
        private static string GetSpromoCustomerNotTable(DbProviderFactory fact, DbConnection cnn, string customerID)
        {
            // A fresh GUID name per call; the same connection must be used to query the table
            // afterwards.
            string tName = "##" + Guid.NewGuid().ToString("N");

            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sqlCreate = @"CREATE TEMP TABLE '{0}' ('SPromoID' VARCHAR  PRIMARY KEY, 'ID' INTEGER)";
                cmd.CommandText = string.Format(sqlCreate, tName);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Only posted, uncancelled type-27 promotions whose customer rules use a single
                // group and a single field name qualify. ID is 0 when that field is customer_id
                // and 1 otherwise. Promotions with no SPromoExCustomer rows never enter, so this
                // table never excludes them.
                string sqlTempCustInfo = @"INSERT INTO [{0}](SPromoID,ID)
                                SELECT A.SPromoID, MAX(CASE WHEN A.FieldName = 'customer_id' THEN 0 ELSE 1 END) AS ID
                                FROM SPromoExCustomer A INNER JOIN SPromoEx B ON A.SPromoID = B.SPromoID
                                WHERE B.SPromoTypeID = 27 AND B.Posted = 1 AND B.Cancel = 0 
                                GROUP BY A.SPromoID
                                HAVING COUNT(DISTINCT A.GroupID) = 1 AND COUNT(DISTINCT A.FieldName) = 1
                                ";
                cmd.CommandText = string.Format(sqlTempCustInfo, tName);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Drops promotions whose single field is not customer_id, leaving only those
                // scoped purely by customer number.
                string sqlCleanCust = @"DELETE FROM [{0}] WHERE ID = 1";
                cmd.CommandText = string.Format(sqlCleanCust, tName);
                DbParameter p1 = fact.CreateParameter();
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Removes promotions whose list contains this customer, comparing each trimmed
                // stored value with customerID while ignoring case; customerID itself is not
                // trimmed. A promotion listing C01 and C02 is removed for caller c01 and stays
                // usable, while for caller C03 it remains here and is excluded.
                string sqlCleanCust2 = @"DELETE FROM [{0}]
                               WHERE EXISTS(
                                  SELECT 1 FROM SPromoExCustomer 
                                  WHERE FieldName = 'customer_id' AND TRIM(Value) = ?  COLLATE NOCASE
                                    AND [{0}].SPromoID = SPromoExCustomer.SPromoID
                                  )";
                cmd.CommandText = string.Format(sqlCleanCust2, tName);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = customerID;
                cmd.Parameters.Add(p1);
                cmd.ExecuteNonQuery();
            }

            // The caller splices this name into later SQL on the same connection.
            return tName;
        }

        #endregion
    }
}
