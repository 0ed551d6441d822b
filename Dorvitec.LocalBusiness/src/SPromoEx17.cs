/*
 * Works out the "full-amount gift" promotion, type 17, against the local SQLite database.
 * ExecSPromoEx does no work. CheckSPromoEx adds up the retail prices in a detail table and checks
 * that total against the promotion's tiers. GetSPromoExSpType17 opens its own connection and fills
 * a temporary table with posted, uncancelled type-17 promotions. It trims that table by date,
 * year, month, day, weekday and time-of-day rules, then takes the first surviving promotion whose
 * customer check passes and whose tier is reached. It returns the highest tier that promotion
 * reaches, or an empty table with the same columns when none qualifies.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Torvoza.Core;
using Torvoza.Common.GenericCommon;

#region 满额赠

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 满额赠促销活动
    /// </summary>
    public class SPromoEx17
    {
        /// <summary>
        /// 执行促销活动
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec,
            int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            // Sets the out amount to zero and returns the input DataSet unchanged; none of the
            // other parameters are read.
            discountAmount = 0;
            return ds;
        }

        /// <summary>
        /// 检查促销活动
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            decimal amount = 0.0M;
            #region 获取当前零售总金额

            // tbDetail is put into the SQL text as a bracketed table name rather than bound as a
            // parameter, because table names cannot be bound.
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sql = "SELECT SUM(RetailPriceUP) FROM [{0}]";
                cmd.CommandText = string.Format(sql, tbDetail);
                amount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            }

            #endregion
            #region 根据当前零售总金额判断是否满足任一阶段的满额赠

            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Positional ? placeholders bind in the order parameters are added, promotion ID
                // first and amount second. A count of at least one means some tier's threshold is
                // at or below the total; for example, tiers of 100 and 200 with a total of 150
                // give a count of 1 and return true.
                string sql = "SELECT COUNT(0) FROM SPromoExSpType17 WHERE SPromoID=? AND ConditionAmount<=?";
                DbParameter p;

                p = fact.CreateParameter(); p.Value = spromoID;
                cmd.Parameters.Add(p);

                p = fact.CreateParameter(); p.Value = amount;
                cmd.Parameters.Add(p);

                cmd.CommandText = sql;
                int count = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                return count >= 1;
            }

            #endregion
        }

        /// <summary>
        /// 获取满额赠促销及促销条件
        /// </summary>
        public static DataSet GetSPromoExSpType17(DateTime date, string customerID, decimal amount, decimal dpAmount, decimal retailAmount)
        {
            // Uses a connection of its own to the file named by Common.DataBaseName. The temporary
            // table built below exists only on this connection and goes away when the connection
            // is disposed.
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();

                // Keeps the calendar day passed in but replaces its time of day with the current
                // clock time. A date at midnight with the clock at 14:05:30 becomes that day at
                // 14:05:30, so day rules use the given date and the time-window rule uses the
                // current time.
                DateTime cur = DateTime.Now;
                date = date.Date;
                date = date.AddHours(cur.Hour);
                date = date.AddMinutes(cur.Minute);
                date = date.AddSeconds(cur.Second);

                // A new GUID in "N" format (32 hex digits, no dashes) makes the table name unique
                // on each call. The name is always quoted or bracketed in the SQL.
                string tmpTableName = string.Format("##{0}", Guid.NewGuid().ToString("N"));

                #region 创建临时表

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Holds the candidate promotions. SpDateType 1 marks a fixed date range and 2
                    // marks floating year/month/day rules; both inserts write 0 into GroupID.
                    string sql = @"CREATE TEMP TABLE '{0}' (
                        'SPromoID' VARCHAR,'TakeEffectDate' DATETIME,'LapseDate' DATETIME,'SpDateType' INTEGER,'GroupID' INTEGER
                    )";
                    cmd.CommandText = string.Format(sql, tmpTableName);
                    cmd.ExecuteNonQuery();
                }

                #endregion
                #region 添加固定日期促销活动

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Fixed-date candidates are posted, uncancelled type-17 promotions whose
                    // SpDateType property is '1'. DISTINCT keeps one row per promotion even if the
                    // joins match several rows.
                    string sql = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID)
                        SELECT DISTINCT A.SPromoID,TakeEffectDate,LapseDate,1 SpDateType,0
                        FROM SPromoEx A
                            INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'
                        WHERE A.Cancel=0 AND A.Posted=1
                            AND A.TakeEffectDate<=? AND A.LapseDate>?
                            AND A.SPromoTypeID=17
                    ";
                    cmd.CommandText = string.Format(sql, tmpTableName);

                    DbParameter p;

                    // Both placeholders get the same day at midnight as text. A promotion is kept
                    // if it takes effect on or before that moment and lapses after it, so a
                    // LapseDate equal to that midnight excludes it.
                    p = factory.CreateParameter(); p.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                    cmd.Parameters.Add(p);

                    p = factory.CreateParameter(); p.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                    cmd.Parameters.Add(p);

                    cmd.ExecuteNonQuery();
                }

                #endregion
                #region 添加浮动日期促销活动

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Floating-date candidates are added with no date filter; the deletes that
                    // follow narrow them down.
                    string sql = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID)
                        SELECT DISTINCT A.SPromoID,TakeEffectDate,LapseDate,2 SpDateType,0
                        FROM SPromoEx A
                            INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'
                        WHERE A.Cancel=0 AND A.Posted=1
                            AND A.SPromoTypeID=17
                    ";
                    cmd.CommandText = string.Format(sql, tmpTableName);
                    cmd.ExecuteNonQuery();
                }

                #endregion
                #region 确定浮动日期促销活动的日期

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // This delete and the next two each drop floating rows whose year, month or
                    // day list lacks the date's value. A floating promotion with no rows in one of
                    // those tables is also dropped, because NOT EXISTS is then true.
                    string sql = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Year]=?)
                        ";
                    cmd.CommandText = string.Format(sql, tmpTableName);

                    DbParameter p;
                    p = factory.CreateParameter(); p.Value = date.Year;
                    cmd.Parameters.Add(p);

                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = connection.CreateCommand())
                {
                    string sql = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Month]=?)
                        ";
                    cmd.CommandText = string.Format(sql, tmpTableName);

                    DbParameter p;
                    p = factory.CreateParameter(); p.Value = date.Month;
                    cmd.Parameters.Add(p);

                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = connection.CreateCommand())
                {
                    string sql = @"DELETE FROM [{0}]
                            WHERE SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Day]=?)
                        ";
                    cmd.CommandText = string.Format(sql, tmpTableName);

                    DbParameter p;
                    p = factory.CreateParameter(); p.Value = date.Day;
                    cmd.Parameters.Add(p);

                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Maps DayOfWeek, where Sunday is 0, onto 1 to 7 with Monday as 1, so Sunday
                    // is compared as 7.
                    int week = -1;
                    switch (date.DayOfWeek)
                    {
                        case DayOfWeek.Monday: week = 1; break;
                        case DayOfWeek.Tuesday: week = 2; break;
                        case DayOfWeek.Wednesday: week = 3; break;
                        case DayOfWeek.Thursday: week = 4; break;
                        case DayOfWeek.Friday: week = 5; break;
                        case DayOfWeek.Saturday: week = 6; break;
                        case DayOfWeek.Sunday: week = 7; break;
                    }

                    // Unlike the year/month/day deletes, this one applies to both date types, and
                    // only to promotions that have at least one weekday row. A promotion with no
                    // SPromoExWeek rows stays valid on every weekday.
                    string sql = @"DELETE FROM [{0}]
                            WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExWeek B
                                    WHERE B.SPromoID=[{0}].SPromoID AND [Week]=?)
                        ";
                    cmd.CommandText = string.Format(sql, tmpTableName);

                    DbParameter p;
                    p = factory.CreateParameter(); p.Value = week;
                    cmd.Parameters.Add(p);
                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // The time is compared as zero-padded 24-hour "HH:mm" text, so string order
                    // follows clock order: "09:30" falls within "09:00" and "18:00". Both bounds
                    // are inclusive.
                    string start = date.ToString("HH:mm");

                    // Like the weekday rule, this removes only promotions that define time
                    // windows, and only when none of their windows contains the current time.
                    string sql = @"DELETE FROM [{0}] 
                            WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExTime B
                                    WHERE B.SPromoID=[{0}].SPromoID AND B.StartTime<=? AND B.EndTime>=?)
                        ";
                    cmd.CommandText = string.Format(sql, tmpTableName);

                    DbParameter p;
                    p = factory.CreateParameter(); p.Value = start;
                    cmd.Parameters.Add(p);
                    p = factory.CreateParameter(); p.Value = start;
                    cmd.Parameters.Add(p);

                    cmd.ExecuteNonQuery();
                }

                #endregion
                #region 读取可用促销活动

                DataTable dt = null;
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // The SELECT has no ORDER BY, so the order of candidates, and so which one
                    // wins in the loop below, is whatever order SQLite returns.
                    cmd.CommandText = string.Format("SELECT * FROM [{0}]", tmpTableName);
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    dt = ds.Tables[0];
                }

                #endregion

                // Declared outside the loop so the values from the matching promotion are still
                // available for the final query.
                decimal conditionAmount = 0.00m;
                string spromoID = string.Empty;

                foreach (DataRow row in dt.Rows)
                {
                    string _spromoID = (string)row["SPromoID"];
                    int spDateType = ConvertService.ConvertToInt(row["SpDateType"]);

                    // Rows for which SPromoEx.CheckCustomer returns false are skipped before any
                    // amount check.
                    if (!SPromoEx.CheckCustomer(_spromoID, customerID))
                    {
                        continue; //会员卡号不匹配
                    }

                    // The PriceType property picks the total to compare: 1 uses dpAmount and any
                    // other value keeps amount.
                    int priceType = ConvertService.ConvertToInt(SPromoEx.GetPropValue(_spromoID, "PriceType"));
                    // Reset on every pass so one promotion's PriceType choice does not carry over
                    // to the next.
                    conditionAmount = amount;

                    switch (priceType)
                    {
                        case 1: //0-应付 1-折后
                            conditionAmount = dpAmount;
                            break;
                    }

                    #region 获取满额赠

                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        // The same tier test as CheckSPromoEx. The first promotion that passes
                        // ends the loop, and later candidates are not looked at.
                        string sql = "SELECT COUNT(0) FROM SPromoExSpType17 WHERE SPromoID=? AND ConditionAmount<=?";
                        DbParameter p;

                        p = factory.CreateParameter(); p.Value = _spromoID;
                        cmd.Parameters.Add(p);

                        p = factory.CreateParameter(); p.Value = conditionAmount;
                        cmd.Parameters.Add(p);

                        cmd.CommandText = sql;
                        int count = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                        if (count >= 1)
                        {
                            spromoID = _spromoID; //达到满额赠条件
                            break;
                        }
                    }

                    #endregion
                }

                //未送赠品
                if (string.IsNullOrEmpty(spromoID))
                {
                    // With no qualifying promotion, LIMIT 0 returns no rows but still gives the
                    // columns of SPromoExSpType17 plus BalanceDiscount, so both return paths yield
                    // the same schema.
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        string sql = "SELECT a.*,b.BalanceDiscount FROM SPromoExSpType17 a,SPromoEx b LIMIT 0";
                        cmd.CommandText = sql;

                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;

                        DataSet ds = new DataSet();
                        adapter.Fill(ds);

                        DataTable table = ds.Tables[0];
                        // Both return paths name the table the same way, so callers can look it up
                        // by name.
                        table.TableName = "SPromoExSpType17";

                        return ds;
                    }
                }

                //送赠品
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Among the tiers reached, sorting by threshold in descending order and
                    // keeping one row gives the highest tier. Tiers of 100, 200 and 300 with an
                    // amount of 250 return the 200 row. The join adds BalanceDiscount from the
                    // promotion header.
                    string sql = @"SELECT a.*,b.BalanceDiscount 
                                FROM SPromoExSpType17 a 
                                    INNER JOIN SPromoEx b ON a.SPromoID=b.SPromoID 
                                WHERE a.SPromoID=?  AND a.ConditionAmount<=? 
                                ORDER BY a.ConditionAmount DESC Limit 1";
                    DbParameter p;

                    p = factory.CreateParameter(); p.Value = spromoID;
                    cmd.Parameters.Add(p);

                    // conditionAmount still holds the total chosen for the winning promotion,
                    // because the loop breaks right after the match.
                    p = factory.CreateParameter(); p.Value = conditionAmount;
                    cmd.Parameters.Add(p);

                    cmd.CommandText = sql;

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    DataTable table = ds.Tables[0];
                    table.TableName = "SPromoExSpType17";

                    return ds;
                }
            }
        }
    }
}

#endregion
