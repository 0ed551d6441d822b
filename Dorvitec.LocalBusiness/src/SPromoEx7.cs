/*
 * Works out a promotional retail price for one customer and one goods number on a given day, using
 * one database connection built from Common settings. GetGoodsRetailPrice opens that connection
 * and hands it, with the provider factory, to GetSPromoExList. GetSPromoExList stages posted,
 * uncancelled promotions of type 7 in a temporary table and prunes them by calendar, weekday,
 * time, goods and membership rules, then by per-row customer, goods-condition and VIP checks. Each
 * surviving row carries the matched condition GroupID, which GetGoodsRetailPrice passes to
 * GetGoodsPriceTable after choosing one promotion. The price is either GetGoodsDpPrice times a
 * discount or a fixed unit price, rounded to the promotion's Digits setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx7
    {
        /// <summary>
        /// Returns a table with zero or one row. It is empty when no promotion survives the filters
        /// or the chosen promotion has no price line for the goods. The default vip value "#None#"
        /// means no member value was supplied. In that case the blank-member pruning below is
        /// skipped and the returned price is left unrounded.
        /// </summary>
        public static DataTable GetGoodsRetailPrice(DateTime date, string customerID, string goodsNo, string vip = "#None#")
        {
            // Column names and types here are the contract read by callers. BalanceDiscount may
            // hold DBNull when the promotion row has none.
            DataTable dt = new DataTable();
            dt.Columns.Add("SPromoID");
            dt.Columns.Add("RetailPrice", typeof(decimal));
            dt.Columns.Add("VipNotDiscount", typeof(bool));
            dt.Columns.Add("VipNotIntegral", typeof(bool));
            dt.Columns.Add("RestoreDpPrice", typeof(bool));
            dt.Columns.Add("BalanceDiscount", typeof(decimal));

            bool hasRow = false;

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (var cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                //获取符合条件的专卖设置
                DataTable speTable = GetSPromoExList(fact, cnn, date, customerID, goodsNo, vip);
                // GetSPromoExList already removes OnlyVip promotions for a null or empty vip. This
                // branch also removes them when vip is whitespace only, such as "  ".
                if (vip != "#None#")
                {
                    bool hasVip = !String.IsNullOrWhiteSpace(vip);
                    if (!hasVip)
                    {
                        // 如果数据没有会员,删除本身会员优惠专卖的行
                        foreach (DataRow row in speTable.Rows)
                        {
                            if (ConvertService.ConvertToBool(SPromoEx.GetPropValue(ConvertService.ConvertToString(row["SpromoID"]), "OnlyVIP")) && !hasVip)
                                row.Delete();
                        }
                    }
                }

                // Commits the Delete calls above, so Rows.Count and the views below no longer see
                // removed rows.
                speTable.AcceptChanges();

                //判断是否存在专卖
                hasRow = speTable.Rows.Count >= 1;

                //过滤日期类型2专卖
                DataView dataType2View = new DataView(speTable);
                // Rows from GetSPromoExList have SpDateType 1 or 2 only. Year-type (2) promotions
                // win whenever any exist: the lowest Priority comes first, then the highest
                // SPromoID by string order, so "P10" sorts before "P02".
                dataType2View.RowFilter = "spDateType=2";
                dataType2View.Sort = "Priority ASC, SPromoID DESC";

                //选择默认年专卖
                int step = 1;

                //如果日期类型的2专卖不存在，且日期类型的1专卖存在
                if (dataType2View.Count == 0)
                    dataType2View.RowFilter = "";
                else
                    step = 2;

                // With step 1 the filter has been cleared, so the view holds every row, and all of
                // them are date-type 1.
                if (hasRow)
                {
                    string speID = string.Empty;
                    int gid = 0;
                    object balanceDiscount = DBNull.Value;

                    // Two passes: first find the TakeEffectDate closest before the requested day,
                    // then among rows starting on that date pick the one that lapses soonest.
                    if (step == 1)
                    {
                        //选择最近的年
                        int days = -1;
                        DateTime recentYear = DateTime.MinValue;
                        foreach (DataRowView r in dataType2View)
                        {
                            DataRow row = r.Row;

                            DateTime date2 = ConvertService.ConvertToDateTime(row["TakeEffectDate"]);
                            // Example: requested day is the 10th, and rows start on the 1st and
                            // the 5th. This gives days 9 and 4, so the 5th becomes recentYear. The
                            // -1 check lets the first row seed the minimum.
                            int day = (date.Date - date2).Days;

                            if (days > day || days == -1)
                            {
                                days = day;
                                recentYear = date2;
                            }
                        }

                        //设置日期类型1的筛选条件
                        dataType2View.RowFilter = string.Format("spDateType=1 AND TakeEffectDate='{0}'", recentYear.ToString("yyyy-MM-dd 00:00:00"));

                        //选择最近的月天
                        days = -1;
                        // The view now holds only type-1 rows whose TakeEffectDate equals
                        // recentYear, written as a midnight string in the filter.
                        foreach (DataRowView r in dataType2View)
                        {
                            DataRow row = r.Row;

                            DateTime date2 = ConvertService.ConvertToDateTime(row["LapseDate"]);
                            int day = (date2 - DateTime.Today).Days;    //这里排序是截止日期不是起始日期

                            // Example: LapseDate 12 and 5 days after today gives 5, so that row is
                            // chosen. Equal values keep the row met first in view order, because
                            // the comparison is strict.
                            if (days > day || days == -1)
                            {
                                speID = ConvertService.ConvertToString(row["SPromoID"]);
                                gid = ConvertService.ConvertToInt(row["GroupID"]);
                                balanceDiscount = row["BalanceDiscount"];
                                days = day;
                            }
                        }
                    }
                    else
                    {
                        // Year-type: take the first row of the Priority/SPromoID sort.
                        speID = ConvertService.ConvertToString(dataType2View[0]["SPromoID"]);
                        gid = ConvertService.ConvertToInt(dataType2View[0]["GroupID"]);
                        balanceDiscount = dataType2View[0]["BalanceDiscount"];
                    }

                    //获取商品的折扣
                    DataTable tableGoods = GetGoodsPriceTable(fact, cnn, speID, gid, goodsNo);

                    // A matching promotion with no price line for this group and goods still
                    // yields an empty result.
                    if (tableGoods.Rows.Count == 0)
                    {
                        hasRow = false;
                        return dt;
                    }

                    DataRow dr = dt.NewRow();
                    dr["SPromoID"] = speID;
                    // Each flag is true only when the stored property text is exactly "1"; any
                    // other value, including null, gives false.
                    dr["VipNotDiscount"] = ("1" == SPromoEx.GetPropValue(speID, "VipNotDiscount"));
                    dr["VipNotIntegral"] = ("1" == SPromoEx.GetPropValue(speID, "VipNotIntegral"));
                    dr["RestoreDpPrice"] = ("1" == SPromoEx.GetPropValue(speID, "RestoreDpPrice"));
                    dr["BalanceDiscount"] = balanceDiscount;
                    dt.Rows.Add(dr);

                    // Only the first returned price line is used. The query has no ORDER BY, so
                    // when several lines match, the database decides which one comes first.
                    DataRow row1 = tableGoods.Rows[0];
                    bool isDiscount = ConvertService.ConvertToBool(row1["IsDiscount"]);
                    decimal rprice = 0;
                    if (isDiscount)
                    {
                        decimal dpprice = GetGoodsDpPrice(customerID, goodsNo);
                        // Example: a GetGoodsDpPrice result of 100 with Discount 0.85 gives 85.
                        rprice = dpprice * ConvertService.ConvertToDecimal(row1["Discount"]);
                    }
                    else
                    {
                        rprice = ConvertService.ConvertToDecimal(row1["UnitPrice"]);
                    }
                    int decimals = ConvertService.ConvertToInt(SPromoEx.GetPropValue(speID, "Digits"));
                    // Math.Round(decimal, int) accepts 0 to 28 decimals, so a Digits value outside
                    // that range throws. Example: 16.915 with Digits 2 rounds away from zero to
                    // 16.92.
                    dr["RetailPrice"] = Math.Round(rprice, decimals, MidpointRounding.AwayFromZero);

                    // 如果 vip 没有传 那么随便来吧。。。。
                    if (vip == "#None#")
                    {
                        // Replaces the rounded value with the raw product or unit price when vip
                        // was not supplied.
                        dr["RetailPrice"] = rprice;
                    }
                }
                return dt;
            }
        }

        /// <summary>
        /// Delegates to GoodsBusiness; the result is multiplied by the promotion's Discount when
        /// the price line is a discount.
        /// </summary>
        public static decimal GetGoodsDpPrice(string customerID, string goodsNo)
        {
            return new GoodsBusiness().GetGoodsDpPriceByCustomer(customerID, goodsNo);
        }

        /// <summary>
        /// Returns the price lines for one promotion group. A line matches when its Goods_No is
        /// null or empty, which applies to every goods, or when the trimmed Goods_No equals
        /// goodsNo. The parameters are positional, so they must be added in the same order as the ?
        /// marks: promotion, group, goods.
        /// </summary>
        public static DataTable GetGoodsPriceTable(DbProviderFactory fact, DbConnection cnn, string spromoID, int groupID, string goodsNo)
        {
            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = @"SELECT * FROM SPromoExSpType7
                        WHERE SPromoID=? AND GroupID=? AND ((Goods_No IS NULL OR Goods_No='') OR trim(Goods_No)=?)
                    ";
                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);

                DbParameter p2 = fact.CreateParameter();
                p2.Value = groupID;
                cmd.Parameters.Add(p2);

                DbParameter p3 = fact.CreateParameter();
                p3.Value = goodsNo;
                cmd.Parameters.Add(p3);

                cmd.CommandText = cmdText;
                DbDataAdapter dap = fact.CreateDataAdapter();
                dap.SelectCommand = cmd;
                DataSet ds = new DataSet();
                dap.Fill(ds);

                // Fill adds a result table even when no rows match, so Tables[0] is present and
                // may be empty.
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// Decides whether goodsNo meets a promotion's goods conditions and reports the matching
        /// group in gid. Within a group, every field must match one of its listed values. Groups
        /// are tried in turn, and the first group the goods satisfies wins. A promotion with no
        /// condition rows accepts every goods with gid 0.
        /// </summary>
        public static bool CheckConditionGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string goodsNo, out int gid)
        {
            gid = 0;

            //这里以数据库配置为准，如果不存在商品条件
            using (var cmd = cnn.CreateCommand())
            {
                string sql = "SELECT COUNT(0) FROM SPromoExGoodsCondition WHERE SPromoID=?";
                cmd.CommandText = sql;

                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);

                // No condition rows at all means no goods restriction, so return true with gid
                // left at 0.
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                {
                    return true;
                }
            }


            DataTable table = new DataTable();
            table.Columns.Add("GroupID", typeof(int));
            using (var cmd = cnn.CreateCommand())
            {
                string sql = "SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition] WHERE SPromoID=?";
                cmd.CommandText = sql;

                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);

                DbDataAdapter dap = fact.CreateDataAdapter();
                dap.SelectCommand = cmd;
                DataSet ds = new DataSet();
                dap.Fill(ds);
                table = ds.Tables[0];
            }

            List<string> groupList = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                int groupID = ConvertService.ConvertToInt(row[0]);

                StringBuilder sb = new StringBuilder();
                DataTable tableField = new DataTable();
                tableField.Columns.Add("FieldName");

                using (var cmd = cnn.CreateCommand())
                {
                    // groupID is an int read from the table, so it is written into the SQL text
                    // directly; the promotion ID stays a parameter.
                    string sql = string.Format("SELECT DISTINCT FieldName FROM [SPromoExGoodsCondition] WHERE SPromoID=? AND GroupID={0}",
                                               groupID);
                    cmd.CommandText = sql;

                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = spromoID;
                    cmd.Parameters.Add(p1);

                    DbDataAdapter dap = fact.CreateDataAdapter();
                    dap.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    dap.Fill(ds);
                    tableField = ds.Tables[0];
                }

                foreach (DataRow row2 in tableField.Rows)
                {
                    string fieldName = row2[0].ToString();
                    bool hasEmpty = false;

                    StringBuilder sb2 = new StringBuilder();
                    using (var cmd = cnn.CreateCommand())
                    {
                        string sql = string.Format(@"SELECT Value FROM [SPromoExGoodsCondition] 
                                    WHERE SPromoID=? AND GroupID={0} AND FieldName=?
                                ", groupID);
                        cmd.CommandText = sql;

                        DbParameter p1 = fact.CreateParameter();
                        p1.Value = spromoID;
                        cmd.Parameters.Add(p1);

                        DbParameter p2 = fact.CreateParameter();
                        p2.Value = fieldName;
                        cmd.Parameters.Add(p2);

                        DbDataReader r = cmd.ExecuteReader();
                        while (r.Read())
                        {
                            // Builds a comma-led list of quoted values, doubling single quotes, so
                            // O'Neil becomes ,'O''Neil'.
                            sb2.AppendFormat(",'{0}'", r[0].ToString().Replace("'", "''"));
                            // A value of [空] also lets an empty or null field match, through the
                            // IFNULL clause added below.
                            if (r[0].ToString().Trim() == "[空]")
                                hasEmpty = true;
                        }
                        r.Close();
                    }

                    // Remove(0, 1) drops the leading comma from the value list. Each field then
                    // adds a clause such as "AND (g.[Brand] IN('A','B') )", optionally with the
                    // empty-value OR before the closing bracket.
                    sb.AppendFormat("AND (g.[{0}] IN({1}) ", fieldName, sb2.Remove(0, 1));
                    if (hasEmpty)
                        sb.AppendFormat("OR IFNULL(g.[{0}] , '') = '' ", fieldName);

                    sb.Append(" )");
                }

                // A group that produced no field clauses is skipped rather than treated as a
                // match.
                if (sb.Length < 1)
                    continue;

                using (var cmd = cnn.CreateCommand())
                {
                    // Remove(0, 3) strips the first "AND", so the clauses read "(...) AND (...)".
                    // The goods must satisfy every field of this group to match.
                    string sql = string.Format("SELECT COUNT(0) FROM Goods g WHERE g.Goods_No=? AND ({0})",
                        sb.Remove(0, 3));
                    cmd.CommandText = sql;

                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = goodsNo;
                    cmd.Parameters.Add(p1);

                    if (Convert.ToInt32(cmd.ExecuteScalar()) >= 1)
                    {
                        gid = groupID;
                        return true;
                    }
                }
            }

            // Reached when condition rows exist but no group matched the goods.
            return false;
        }

        //字段必须为：SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID
        public static DataTable GetSPromoExList(DbProviderFactory fact, DbConnection cnn, DateTime date, string customerID, string goodsNo, string vip)
        {
            //特殊处理，只把时、分、秒的数据传进来参与条件运算
            DateTime dtNow = DateTime.Now;

            // Keeps the calendar day from the argument but takes the time of day from the current
            // clock. For example, a date argument at midnight called at 14:05:30 becomes that day
            // at 14:05:30. That time is used by the SPromoExTime filter below.
            date = date.Date;
            date = date.AddHours(dtNow.Hour);
            date = date.AddMinutes(dtNow.Minute);
            date = date.AddSeconds(dtNow.Second);


            //建立临时表
            string table = "##" + Guid.NewGuid().ToString("N");
            // The name is "##" plus 32 hex digits, new on each call, so repeated calls on one
            // connection do not collide. SPromoID is the primary key, so a promotion can be staged
            // only once.
            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = @"CREATE TEMP TABLE '{0}' (
                        'SPromoID' VARCHAR PRIMARY KEY,'TakeEffectDate' DATETIME,'LapseDate' DATETIME,'SpDateType' INTEGER,'GroupID' INTEGER, 'BalanceDiscount' NUMERIC, 'Priority' INTEGER
                    )";
                cmd.CommandText = string.Format(cmdText, table);
                cmd.ExecuteNonQuery();
            }

            // Both helpers create and fill their own temporary tables on this connection and
            // return the table names.
            string spromoCustomerTable = GetSpromoCustomerNotTable(fact, cnn, customerID);
            string spromoGoodsTable = GetSpromoGoodsNotTable(fact, cnn, goodsNo);


            //插入日类型专卖
            using (var cmd = cnn.CreateCommand())
            {
                // Day-type promotions must have started on or before the requested day's midnight
                // and lapse after it. A promotion starting exactly at that midnight is kept; one
                // lapsing exactly then is not.
                string cmdText = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID,BalanceDiscount,Priority)
                        SELECT DISTINCT A.SPromoID,A.TakeEffectDate,A.LapseDate,1 SpDateType,0,BalanceDiscount,Priority
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=7
                            AND A.TakeEffectDate<=? AND A.LapseDate>?
                    ";
                cmd.CommandText = string.Format(cmdText, table);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cmd.Parameters.Add(p1);

                DbParameter p2 = fact.CreateParameter();
                p2.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cmd.Parameters.Add(p2);

                cmd.ExecuteNonQuery();
            }


            //插入年类型专卖
            using (var cmd = cnn.CreateCommand())
            {
                // Year-type promotions have no date window here; the Year, Month and Day tables
                // below decide whether they apply.
                string cmdText = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID,BalanceDiscount,Priority)
                        SELECT DISTINCT A.SPromoID,A.TakeEffectDate,A.LapseDate,2 SpDateType,0,BalanceDiscount,Priority
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=7
                    ";
                cmd.CommandText = string.Format(cmdText, table);
                cmd.ExecuteNonQuery();
            }

            //过滤年，检测SPromoExSpType7表是否都未指定Goods_No
            bool hasGoodsEmpty = false;
            using (var cmd = cnn.CreateCommand())
            {
                // Counts staged promotions that have at least one price line with a blank
                // Goods_No, which applies to any goods.
                string sql = string.Format("SELECT COUNT(0) FROM [{0}] A WHERE EXISTS(" +
                        "SELECT 0 FROM SPromoExSpType7 WHERE SPromoID=A.SPromoID AND (Goods_No IS NULL OR Goods_No=''))",
                        table);
                cmd.CommandText = sql;

                hasGoodsEmpty = ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
            }

            //如果不存在，则删除强制匹配商品的专卖
            if (!hasGoodsEmpty)
            {
                // Runs only when no staged promotion has such a line. It then removes every
                // promotion without a price line for exactly this goodsNo. One staged promotion
                // with a blank line stops this deletion for all candidates.
                using (var cmd = cnn.CreateCommand())
                {
                    string sql = string.Format(@"DELETE FROM [{0}] WHERE NOT EXISTS(SELECT 0 FROM SPromoExSpType7 WHERE SPromoID=[{0}].SPromoID AND Goods_No=?)
                        ", table);
                    cmd.CommandText = sql;

                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = goodsNo;
                    cmd.Parameters.Add(p1);

                    cmd.ExecuteNonQuery();
                }
            }

            // 会员为空时
            if (string.IsNullOrEmpty(vip))
            {
                // 删除 只针对会员卡促销的
                using (var cmd = cnn.CreateCommand())
                {
                    // Runs for null or empty vip only; the "#None#" default does not trigger it.
                    string sql =
                        string.Format(@"DELETE FROM [{0}] WHERE EXISTS(SELECT 0 FROM SPromoExProp WHERE Name = 'OnlyVip' AND Value = '1' AND SPromoID=[{0}].SPromoID)
                        ", table);
                    cmd.CommandText = sql;

                    cmd.ExecuteNonQuery();
                }
            }

            //过滤年，检测SPromoExYear表
            using (var cmd = cnn.CreateCommand())
            {
                // A year-type promotion must list the requested year in SPromoExYear, and the
                // month and day in the next two tables. Missing any one removes it. For example,
                // with Month rows 3 and 4, a request in month 5 deletes it.
                string cmdText = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Year]=?)
                        ";
                cmd.CommandText = string.Format(cmdText, table);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Year;
                cmd.Parameters.Add(p1);

                cmd.ExecuteNonQuery();
            }

            //过滤年，检测SPromoExMonth表
            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Month]=?)
                        ";
                cmd.CommandText = string.Format(cmdText, table);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Month;
                cmd.Parameters.Add(p1);

                cmd.ExecuteNonQuery();
            }

            //过滤年，检测SPromoExDay表
            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = @"DELETE FROM [{0}]
                            WHERE SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Day]=?)
                        ";
                cmd.CommandText = string.Format(cmdText, table);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = date.Day;
                cmd.Parameters.Add(p1);

                cmd.ExecuteNonQuery();
            }

            //过滤日，检测SPromoExWeek表
            using (var cmd = cnn.CreateCommand())
            {
                // DayOfWeek numbers Sunday as 0. This maps Monday to 1 through Sunday to 7, and
                // all seven cases are covered.
                int weekDay = -1;
                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        weekDay = 1;
                        break;
                    case DayOfWeek.Tuesday:
                        weekDay = 2;
                        break;
                    case DayOfWeek.Wednesday:
                        weekDay = 3;
                        break;
                    case DayOfWeek.Thursday:
                        weekDay = 4;
                        break;
                    case DayOfWeek.Friday:
                        weekDay = 5;
                        break;
                    case DayOfWeek.Saturday:
                        weekDay = 6;
                        break;
                    case DayOfWeek.Sunday:
                        weekDay = 7;
                        break;
                }

                // Applies to both date types, but only to promotions that have SPromoExWeek rows.
                // A promotion without any week rows is not restricted by weekday.
                string cmdText = @"DELETE FROM [{0}]
                            WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExWeek B
                                    WHERE B.SPromoID=[{0}].SPromoID AND [Week]=?)
                        ";
                cmd.CommandText = string.Format(cmdText, table);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = weekDay;
                cmd.Parameters.Add(p1);

                cmd.ExecuteNonQuery();
            }

            //过滤日，检测SPromoExTime表
            using (var cmd = cnn.CreateCommand())
            {
                //转为字符格式进行比较
                string dt = date.ToString("HH:mm");

                // Times are compared as HH:mm text with both ends inclusive, so 09:00 matches a
                // 09:00 to 18:00 slot. A slot whose StartTime is later than its EndTime cannot
                // match any time. Promotions without SPromoExTime rows are left alone.
                string cmdText = @"DELETE FROM [{0}] 
                            WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExTime B
                                    WHERE B.SPromoID=[{0}].SPromoID AND B.StartTime<=? AND B.EndTime>=?)
                        ";
                cmd.CommandText = string.Format(cmdText, table);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = dt;
                cmd.Parameters.Add(p1);

                DbParameter p2 = fact.CreateParameter();
                p2.Value = dt;
                cmd.Parameters.Add(p2);

                cmd.ExecuteNonQuery();
            }

            //查询临时表
            DataTable speTable = null;
            // The rows read back carry the SPromoID, dates, SpDateType, GroupID 0, BalanceDiscount
            // and Priority that GetGoodsRetailPrice reads.
            using (var cmd = cnn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT * FROM [{0}] ", table);

                DbDataAdapter dap = fact.CreateDataAdapter();
                dap.SelectCommand = cmd;
                DataSet ds = new DataSet();
                dap.Fill(ds);

                speTable = ds.Tables[0];
            }

            //添加客户和商品的临时表
            string tableCustomer = "##" + Guid.NewGuid().ToString("N");
            // Stages goodsNo in its own one-column temporary table with a fresh name.
            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = "CREATE TEMP TABLE '{0}' ('GoodsID' VARCHAR  PRIMARY KEY)";
                cmd.CommandText = string.Format(cmdText, tableCustomer);

                cmd.ExecuteNonQuery();
            }

            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = "INSERT INTO [{0}](\'GoodsID\') VALUES(?)";
                cmd.CommandText = string.Format(cmdText, tableCustomer);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = goodsNo;
                cmd.Parameters.Add(p1);

                cmd.ExecuteNonQuery();
            }

            //挨个判断是否满足条件
            foreach (DataRow row in speTable.Rows)
            {
                // The cast requires SPromoID to come back as a string.
                string spID = (string)row["SPromoID"];
                int dateType = ConvertService.ConvertToInt(row["SpDateType"]);

                // The customer, goods-condition and VIP checks run in this order, and the first
                // failure marks the row deleted. CheckConditionGoods also issues further queries
                // on this connection.
                if (!SPromoEx.CheckCustomer(spID, customerID))
                {
                    row.Delete();
                    continue;
                }

                int gid = 0;
                if (!CheckConditionGoods(fact, cnn, spID, goodsNo, out gid))
                {
                    row.Delete();
                    continue;
                }
                if (!SPromoEx.CheckVip(spID, vip))
                {
                    row.Delete();
                    continue;
                }
                // Stores the matched condition group. GetGoodsRetailPrice passes it to
                // GetGoodsPriceTable to choose the price lines.
                row["GroupID"] = gid;
            }

            // Removes the rows marked deleted above before the table is returned.
            speTable.AcceptChanges();
            return speTable;
        }

        /// <summary>
        /// Builds a temporary table of posted, uncancelled type-7 promotions whose customer
        /// conditions are a customer_id list that does not contain customerID, and returns its
        /// name.
        /// </summary>
        private static string GetSpromoCustomerNotTable(DbProviderFactory fact, DbConnection cnn, string customerID)
        {
            //创建一张临时表，放置某张专卖不包含客户条件的
            string tableSpromoCustomer = "##" + Guid.NewGuid().ToString("N");

            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = "CREATE TEMP TABLE '{0}' ('SPromoID' VARCHAR  PRIMARY KEY, 'ID' INTEGER)";
                cmd.CommandText = string.Format(cmdText, tableSpromoCustomer);

                cmd.ExecuteNonQuery();
            }

            //================================================================
            //在临时表里面放置SPromoID，这里分组
            using (var cmd = cnn.CreateCommand())
            {
                // Keeps only promotions with a single customer condition group and a single field
                // name. ID is 0 when that field is customer_id and 1 otherwise. For example, one
                // group using only customer_id gives ID 0.
                string cmdText = @"INSERT INTO [{0}](SPromoID,ID)
                                SELECT A.SPromoID, MAX(CASE WHEN A.FieldName = 'customer_id' THEN 0 ELSE 1 END) AS ID
                                FROM SPromoExCustomer A INNER JOIN SPromoEx B ON A.SPromoID = B.SPromoID
                                WHERE B.SPromoTypeID = 7 AND B.Posted = 1 AND B.Cancel = 0 
                                GROUP BY A.SPromoID
                                HAVING COUNT(DISTINCT A.GroupID) = 1 AND COUNT(DISTINCT A.FieldName) = 1
                                ";
                cmd.CommandText = string.Format(cmdText, tableSpromoCustomer);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = cnn.CreateCommand())
            {
                // Leaves only promotions restricted by customer_id alone.
                string cmdText = "DELETE FROM [{0}] WHERE ID = 1";
                cmd.CommandText = string.Format(cmdText, tableSpromoCustomer);
                DbParameter p1 = fact.CreateParameter();
                cmd.ExecuteNonQuery();
            }

            using (var cmd = cnn.CreateCommand())
            {
                // Drops promotions whose customer_id list contains customerID, comparing the
                // trimmed stored value without regard to case.
                string cmdText = @"DELETE FROM [{0}]
                               WHERE [{0}].SPromoID IN (
                                  SELECT SPromoExCustomer.SPromoID FROM SPromoExCustomer 
                                  WHERE FieldName = 'customer_id' AND TRIM(Value) = ? COLLATE NOCASE
                                  )";
                cmd.CommandText = string.Format(cmdText, tableSpromoCustomer);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = customerID;
                cmd.Parameters.Add(p1);
                cmd.ExecuteNonQuery();
            }
            return tableSpromoCustomer;
        }

        /// <summary>
        /// Same steps as GetSpromoCustomerNotTable, applied to goods conditions on the goods_no
        /// field and goodsNo. It returns the temporary table name.
        /// </summary>
        private static string GetSpromoGoodsNotTable(DbProviderFactory fact, DbConnection cnn, string goodsNo)
        {
            //创建一张临时表，放置某张专卖不包含商品条件的
            string tableSpromoGoods = "##" + Guid.NewGuid().ToString("N");

            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = "CREATE TEMP TABLE '{0}' ('SPromoID' VARCHAR  PRIMARY KEY, 'ID' INTEGER)";
                cmd.CommandText = string.Format(cmdText, tableSpromoGoods);

                cmd.ExecuteNonQuery();
            }

            //================================================================
            //在临时表里面放置SPromoID，这里分组
            using (var cmd = cnn.CreateCommand())
            {
                // One goods condition group using a single field is kept. ID is 0 when that field
                // is goods_no.
                string cmdText = @"INSERT INTO [{0}](SPromoID,ID)
                                SELECT A.SPromoID, MAX(CASE WHEN A.FieldName = 'goods_no' THEN 0 ELSE 1 END) AS ID
                                FROM SPromoExGoodsCondition A INNER JOIN SPromoEx B ON A.SPromoID = B.SPromoID
                                WHERE B.SPromoTypeID = 7 AND B.Posted = 1 AND B.Cancel = 0 
                                GROUP BY A.SPromoID
                                HAVING COUNT(DISTINCT A.GroupID) = 1 AND COUNT(DISTINCT A.FieldName) = 1
                                ";
                cmd.CommandText = string.Format(cmdText, tableSpromoGoods);

                cmd.ExecuteNonQuery();
            }

            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = "DELETE FROM [{0}] WHERE ID = 1";
                cmd.CommandText = string.Format(cmdText, tableSpromoGoods);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = cnn.CreateCommand())
            {
                // Drops promotions whose goods_no list contains goodsNo, comparing the trimmed
                // stored value without regard to case.
                string cmdText = @"DELETE FROM [{0}]
                               WHERE [{0}].SPromoID IN (
                                  SELECT SPromoID FROM SPromoExGoodsCondition 
                                  WHERE FieldName = 'goods_no' AND TRIM(Value) = ? COLLATE NOCASE
                                  )";
                cmd.CommandText = string.Format(cmdText, tableSpromoGoods);
                DbParameter p1 = fact.CreateParameter();
                p1.Value = goodsNo;
                cmd.Parameters.Add(p1);
                cmd.ExecuteNonQuery();
            }

            return tableSpromoGoods;
        }

    }
}
