/*
 * Works out which discount each payment method earns for a customer on a given date.
 * GetPaymentDiscount opens a connection and asks GetSPromoExList for the type-11 promotions in
 * force. It copies that list into a GUID-named temporary table and joins it with SpromoExSpType11
 * to pick one discount per payment. GetSPromoExList builds its own temporary table in steps: it
 * inserts candidates, deletes those whose year, month, day, weekday or time rules fail, then drops
 * in memory the rows that fail the customer and VIP checks. ExecSPromoEx and CheckSPromoEx return
 * their input unchanged and false.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 支付方式折扣
    /// </summary>
    public class SPromoEx11
    {
        /// <summary>
        /// Returns ds as passed, with discountAmount set to zero.
        /// </summary>
        public static DataSet  ExecSPromoEx(string spromoID, DataSet ds, string vip,bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            discountAmount = 0.0M;
            
            return ds;
        }
         /// <summary>
         /// Returns false for every input, so a type-11 promotion is never reported as satisfied by
         /// this check.
         /// </summary>
         public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            return false;
        }



        #region 分期付2014

        /// <summary>
        /// 获取支付方式折扣
        /// </summary>
        /// <returns></returns>
         public static DataTable GetPaymentDiscount(DateTime date, string customerID, string vip)
        {

            // When no promotion applies, the result is this empty table with PaymentID and a
            // decimal Discount. The filled result from the query below also carries SPromoID, so
            // callers should look columns up by name.
            DataTable dt = new DataTable();
            dt.Columns.Add("PaymentID");
            dt.Columns.Add("Discount", typeof(decimal));
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // Reuses this open connection, so the promotion list and the join below run on the
                // same connection.
                DataTable dtSPromo = SPromoEx11.GetSPromoExList(fact, cnn, date, customerID, vip);
                // With no promotions in force the join would yield nothing, so the empty table is
                // returned before a second temporary table is created.
                if (dtSPromo.Rows.Count == 0)
                    return dt;
                GenericBusiness gb = new GenericBusiness();
                // A fresh GUID in the name keeps separate calls from sharing a table.
                string tbSPromo = "##" + Guid.NewGuid().ToString("N");
                gb.WriteTableToDB(fact, cnn, null, dtSPromo, tbSPromo, true, true);
                using (DbCommand cm = cnn.CreateCommand())
                {
                    //取内容
                    string sql = @"SELECT MAX(a.SPromoID) SPromoID,a.PaymentID,a.Discount
                        FROM SpromoExSpType11 a
                            INNER JOIN [{0}] sp ON a.SPromoID=sp.SPromoID
                            INNER JOIN (
                                SELECT b.PaymentID,MAX(b.Discount) Discount,MAX(a.TakeEffectDate) TakeEffectDate
                                FROM [{0}] a
                                    INNER JOIN SpromoExSpType11 b ON a.SPromoID=b.SPromoID
                                GROUP BY b.PaymentID
                            ) b ON a.PaymentID=b.PaymentID AND a.Discount=b.Discount
                        GROUP BY a.PaymentID,a.Discount
                    ";
                    // The inner query finds the highest Discount per PaymentID among the active
                    // promotions. The outer join keeps only rows with that discount, and MAX picks
                    // one SPromoID when several tie. Example: payment P offered 0.90 by promotion
                    // A and 0.95 by B yields one row (B, P, 0.95); if A also offered 0.95, the
                    // larger of the two IDs is kept.
                    cm.CommandText = string.Format(sql, tbSPromo);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取当前有效的支付方式促销
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="date"></param>
        /// <param name="customerID"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static DataTable GetSPromoExList(DbProviderFactory fact, DbConnection cnn, DateTime date, string customerID, string vip)
        {
            // The caller's calendar day is combined with the current clock time, so a call made at
            // 14:05:30 checks that day at 14:05:30. The weekday and time-of-day deletes below
            // depend on this value.
            DateTime now = DateTime.Now;
            date = date.Date.AddHours(now.Hour).AddMinutes(now.Minute).AddSeconds(now.Second);
            // This is the working table for this call, and every step below refers to it by this
            // GUID-based name.
            string tb = "##" + Guid.NewGuid().ToString("N");
            using (DbCommand cm = cnn.CreateCommand())
            {
                // The columns match what the inserts write; GroupID is overwritten in memory at
                // the end.
                string sql = @"CREATE TEMP TABLE '{0}' (
                        'SPromoID' VARCHAR ,'TakeEffectDate' DATETIME,'LapseDate' DATETIME,'SpDateType' INTEGER,'GroupID' INTEGER
                    )";
                cm.CommandText = string.Format(sql, tb);
                cm.ExecuteNonQuery();
            }

            //所有有效的促销
            using (DbCommand cm = cnn.CreateCommand())
            {
                // Permanent-date promotions (property SpDateType '1') qualify when their range
                // covers the day: TakeEffectDate must be on or before the day's midnight and
                // LapseDate after it, so a promotion lapsing exactly at that midnight is excluded.
                // Only posted, uncancelled promotions of type 11 are taken.
                string sql = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID)
                        SELECT DISTINCT A.SPromoID,TakeEffectDate,LapseDate,1 SpDateType,0
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=11
                            AND A.TakeEffectDate<=? AND A.LapseDate>?                            
                    ";
                cm.CommandText = string.Format(sql, tb);
                DbParameter p;
                p = fact.CreateParameter();
                // Both ? placeholders are positional and receive the same midnight text in
                // yyyy-MM-dd 00:00:00 form, so the time of day computed above plays no part in
                // this test.
                p.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cm.Parameters.Add(p);
                p = fact.CreateParameter();
                p.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cm.Parameters.Add(p);
                cm.ExecuteNonQuery();
            }

            #region 时间类型：1永久性时间，2周期性时间

            using (DbCommand cm = cnn.CreateCommand())
            {
                // Recurring promotions are inserted with no date-range test; the year, month and
                // day deletes below then keep only those recurring on this date.
                string sql = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID)
                        SELECT DISTINCT A.SPromoID,TakeEffectDate,LapseDate,2 SpDateType,0
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=11
                    ";
                cm.CommandText = string.Format(sql, tb);
                cm.ExecuteNonQuery();
            }

            //年
            using (DbCommand cm = cnn.CreateCommand())
            {
                // A recurring promotion survives only if SPromoExYear lists the current year. One
                // with no year rows at all is removed, because NOT EXISTS is true for it.
                // Permanent rows are untouched.
                string sql = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Year]=?)
                        ";
                cm.CommandText = string.Format(sql, tb);

                DbParameter p;
                p = fact.CreateParameter();
                p.Value = date.Year;
                cm.Parameters.Add(p);

                cm.ExecuteNonQuery();
            }


            //月
            using (DbCommand cm = cnn.CreateCommand())
            {
                // The same rule applies to the month: the recurring promotion must list date.Month
                // (1 to 12) in SPromoExMonth.
                string sql = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Month]=?)
                        ";
                cm.CommandText = string.Format(sql, tb);

                DbParameter p;
                p = fact.CreateParameter();
                p.Value = date.Month;
                cm.Parameters.Add(p);

                cm.ExecuteNonQuery();
            }


            //日
            using (DbCommand cm = cnn.CreateCommand())
            {
                // The same rule applies to the day of month (1 to 31) in SPromoExDay. After these
                // three deletes, a recurring promotion remains only if its year, month and day all
                // match.
                string sql = @"DELETE FROM [{0}]
                            WHERE SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Day]=?)
                        ";
                cm.CommandText = string.Format(sql, tb);

                DbParameter p;
                p = fact.CreateParameter();
                p.Value = date.Day;
                cm.Parameters.Add(p);

                cm.ExecuteNonQuery();
            }

            //weekday
            using (DbCommand cm = cnn.CreateCommand())
            {
                // .NET numbers Sunday as 0, so the day is remapped to 1 for Monday through 7 for
                // Sunday, the numbering matched against SPromoExWeek.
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
                // Unlike the year, month and day deletes, this one applies to both date types. A
                // promotion with no SPromoExWeek rows is kept; it is removed only when it has
                // weekday rows and none equals today's number.
                string sql = @"DELETE FROM [{0}]
                            WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExWeek B
                                    WHERE B.SPromoID=[{0}].SPromoID AND [Week]=?)
                        ";
                cm.CommandText = string.Format(sql, tb);

                DbParameter p;
                p = fact.CreateParameter();
                p.Value = week;
                cm.Parameters.Add(p);

                cm.ExecuteNonQuery();
            }

            //time
            using (DbCommand cm = cnn.CreateCommand())
            {
                // The time is compared as HH:mm text with both ends inclusive, so 14:05 matches a
                // row running from 09:00 to 14:05. Promotions without SPromoExTime rows are kept.
                string strTime = date.ToString("HH:mm");
                string sql = @"DELETE FROM [{0}] 
                            WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExTime B
                                    WHERE B.SPromoID=[{0}].SPromoID AND B.StartTime<=? AND B.EndTime>=?)
                        ";
                cm.CommandText = string.Format(sql, tb);

                DbParameter p;
                p = fact.CreateParameter();
                p.Value = strTime;
                cm.Parameters.Add(p);

                p = fact.CreateParameter();
                p.Value = strTime;
                cm.Parameters.Add(p);

                cm.ExecuteNonQuery();
            }
            #endregion

            DataTable dt = null;
            //获取符合条件的促销
            using (DbCommand cm = cnn.CreateCommand())
            {
                // The surviving rows are read into memory for the customer and VIP checks, which
                // are not done in SQL.
                cm.CommandText = string.Format("SELECT * FROM [{0}]", tb);
                DbDataAdapter da = fact.CreateDataAdapter();
                da.SelectCommand = cm;
                DataSet ds = new DataSet();
                da.Fill(ds);
                dt = ds.Tables[0];
            }
            //选择正确忠诚客户数据
            foreach (DataRow dr in dt.Rows)
            {
                string promoID = (string)dr["SPromoID"];
                int spDateType = ConvertService.ConvertToInt(dr["SpDateType"]);
                // SPromoEx checks the customer and VIP rules per promotion. A failing row is only
                // marked deleted, which keeps the foreach enumeration valid.
                if (!SPromoEx.CheckCustomer(promoID, customerID))
                {
                    dr.Delete();
                    continue;
                }

                if (!SPromoEx.CheckVip(promoID, vip))
                {
                    dr.Delete();
                    continue;
                }
                int groupID = 0;

                // Every remaining row gets GroupID 0.
                dr["GroupID"] = groupID;
            }
            // AcceptChanges removes the rows marked deleted above, so the returned table holds
            // only promotions that passed every filter.
            dt.AcceptChanges();

            return dt;
        }
        #endregion
    }
}
