/*
 * Handles a member-birthday promotion that changes no prices; it only gates eligibility and
 * supplies a multiple. CheckSPromoEx has five requirements: the member's grade is listed for the
 * promotion, a birth date of the member or a child falls on today's day or month as BirthdayType
 * says, earlier qualifying bills stay under BillCount, and the bill's goods match the promotion
 * content. GetIntegralMultiple and GetIntegralMultipleByVipGrade each open their own connection
 * and return the grade's Multiple for a goods number, falling back to 1. GetBirthDateList and
 * GetNotDealedCheckCount are lookups used by the check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Dorvitec.Common.Data;
using Dorvitec.Common.Data.DbServices;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 会员生日
    /// </summary>
    public class SPromoEx16
    {
        /// <summary>
        /// 执行销售政策单:本策略占最后执行位置
        /// </summary>
        /// <param name="spromoID">销售政策单</param>
        /// <param name="ds">销售单的整个数据集</param>
        /// <param name="vip">会员</param>
        /// <param name="discountDigit">折扣数位数</param>
        /// <param name="discountPriceType">折扣取整类型(销售政策单属性配置)</param>
        /// <param name="loopExec">是否循环执行</param>
        /// <param name="discountAmount">折扣总金额</param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(String spromoID,
            DataSet ds, string vip,
            Boolean loopExec,
            int discountDigit,
            int discountPriceType,
            out decimal discountAmount
            )
        {
            // Returns the DataSet unchanged with a zero discount amount, so executing this
            // promotion alters no row.
            discountAmount = new decimal();
            return ds;
        }

        /// <summary>
        /// 取得会员的的生日
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static DateTime GetBirthDate(DbProviderFactory fact, DbConnection cnn
            , string vip
            )
        {
            // The result is whatever ConvertToDateTime makes of the scalar, and that includes the
            // case where the member has no row.
            using (DbCommand objCmd = cnn.CreateCommand())
            {
                string sql = @"SELECT BirthDate FROM CustomerVip WHERE [CustomerVip].Vip=? ";
                DbParameter param = fact.CreateParameter();
                param.Value = vip;
                objCmd.Parameters.Add(param);
                objCmd.CommandText = sql;

                return ConvertService.ConvertToDateTime(objCmd.ExecuteScalar());
            }

        }
        /// <summary>
        /// 判断生日
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="tbDetail"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn,
         string spromoID,
         string tbDetail,
         string vip
         )
        {

            // A null vip is treated as empty, so the check returns false.
            vip = (vip ?? string.Empty).Trim().ToUpper();
            if (string.IsNullOrEmpty(vip)) return false;
            #region 检验是否符合
            // The member is spliced into the filter with quotes doubled. Grade and own birth date
            // come from the first row, and finding no row rejects the bill.
            DataTable vipTable = GenericBusiness.GetTableData("CustomerVip", "VipGrade,BirthDate", string.Format("AND Vip='{0}' ", vip.Replace("'", "''")));
            if (vipTable.Rows.Count == 0) return false;

            string vipGrade = ConvertService.ConvertToString(vipTable.Rows[0]["VipGrade"]);
            DateTime birTime = ConvertService.ConvertToDateTime(vipTable.Rows[0]["BirthDate"]);

            //vip的等级和优惠政策的等级是否匹配
            using (DbCommand objCmd = cnn.CreateCommand())
            {
                // The promotion must list the member's grade. The Multiple on that same row is
                // what GetIntegralMultipleByVipGrade returns.
                string sql = @"SELECT COUNT(0)
                            FROM SPromoExSpType16 a
                            WHERE a.SPromoID=? AND a.VipGrade=?
                        ";
                objCmd.CommandText = sql;
                DbParameter param = fact.CreateParameter();
                param.Value = spromoID;
                objCmd.Parameters.Add(param);

                param = fact.CreateParameter();
                param.Value = vipGrade;
                objCmd.Parameters.Add(param);

                if (ConvertService.ConvertToInt(objCmd.ExecuteScalar()) == 0) return false;
            }

            int offsetDay = -1;
            DateTime today = DateTime.Today;
            // Birth dates of the member and of their children are both checked, and any one of
            // them in range qualifies.
            DataTable birTimeList = GetBirthDateList(fact,cnn,vip);
            // BirthdayType is lower-cased, so "Day" acts as "day". "day" needs today's month and
            // day, "month" needs only the month, and any other value, blank included, accepts the
            // first row.
            string birthdayType = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();
            
            #region 生日属性的限制
            // These tests use only the member's own birth date. So when BirthdayType is set, a
            // member whose own date is missing or equals the fixed date is rejected even if a
            // child's date would match.
            if (birthdayType.Trim() != "") //生日限制
            {
                if (birTime == DateTime.MinValue)//如果vip没有生日的话,则整个生日优惠执行不了
                {
                    return false;
                }
                if (birTime.ToString("yyyy-MM-dd") == "1900-01-01")//没有生日,有的话也是不科学的生日
                {
                    return false;
                }
            }

            bool matched = false;
            // An empty list leaves matched false and rejects the bill, even when BirthdayType is
            // blank.
            foreach (DataRow row in birTimeList.Rows)
            {
                DateTime date = ConvertService.ConvertToDateTime(row[0]);
                switch (birthdayType)
                {
                    case "day":
                        // The year is ignored, so a birth date from any year on today's month and
                        // day matches.
                        if (today.Month != date.Month || today.Day != date.Day ) continue;
                        DateTime begTime = new DateTime(today.Year, date.Month, date.Day);
                        DateTime endTime = begTime;
                        matched = true;
                        break;
                    case "month":
                        if (today.Month != date.Month) continue;
                        begTime = new DateTime(today.Year, date.Month, 1);
                        endTime = begTime.AddMonths(1).AddDays(-1);
                        matched = true;
                        break;
                    default:
                        matched = true;
                        break;
                }
                // The first matching date ends the search.
                if (matched) break;
            }
            if (!matched) return false;
            #endregion

            #region 接下来是对一年中的优惠次数限制的判断


            #endregion

            DateTime checkDateTime = DateTime.Today;

            // Only "day" limits bills per day. Every other type counts the month's bills through
            // GetCheckCount plus GetNotDealedCheckCount.
            bool checkDaily = birthdayType == "day";

            // A BillCount of 0 or less means no limit. Otherwise the bill is allowed only while
            // earlier bills stay below the limit: BillCount 2 allows a bill when one exists and
            // rejects it when two exist.
            int billCount = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BillCount"));
            if (billCount > 0 && !string.IsNullOrEmpty(vip))
            {
                if (checkDaily)
                {
                    using (DbCommand objCmd = cnn.CreateCommand())
                    {
                        // Today is written as date text with a midnight time, so only CheckDate
                        // values equal to that exact text are counted for this promotion and
                        // member card.
                        string sql = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck b
                                                            WHERE b.CheckID=A.CheckID AND b.CheckDate='{0}' AND b.Vip_Card=?)
                        ", checkDateTime.ToString("yyyy-MM-dd 00:00:00"));

                        DbParameter param = fact.CreateParameter();
                        param.Value = spromoID;
                        objCmd.Parameters.Add(param);
                        param = fact.CreateParameter();
                        param.Value = vip;
                        objCmd.Parameters.Add(param);
                        objCmd.CommandText = sql;
                        int cnt = ConvertService.ConvertToInt(objCmd.ExecuteScalar());
                        if (!(billCount > cnt)) return false;
                    }
                }
                else
                {
                    // If the external counting type cannot be loaded or created, the check fails
                    // instead of skipping the limit.
                    Type type = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
                    if (type == null)
                    {
                        return false;
                    }
                    object obj = Activator.CreateInstance(type);
                    if (obj == null)
                    {
                        return false;
                    }
                    System.Reflection.MethodInfo method = type.GetMethod("GetCheckCount");
                    // Arguments are positional for GetCheckCount, and the last two flags match the
                    // month flags passed to GetNotDealedCheckCount below.
                    object[] p = new object[] { spromoID, vip, checkDateTime, true, false };
                    int cnt = ConvertService.ConvertToInt(method.Invoke(obj, p));

                    // Local bills not yet dealed for the month are added to the external count.
                    cnt += GetNotDealedCheckCount(fact, cnn, spromoID, vip, checkDateTime, true, false);

                    if (!(billCount > cnt)) return false;
                }
            }

            bool hasGood = false;
            int checkedType = 0;
            List<string> lstAllUserGoods = new List<string>();
            // The bill's detail lines must also pass the promotion's goods content check before
            // the bill qualifies.
            if (!SPromoEx.CheckContentGoods(fact, cnn, spromoID, tbDetail, ref lstAllUserGoods,  out checkedType, out hasGood))
                return false;

            #endregion

            return true;
        }

        /// <summary>
        /// 生日销售积分倍率的计算
        /// </summary>
        /// <param name="spromoID">销售政策</param>
        /// <param name="vip">Vip</param>
        /// <param name="goods_No">商品货号</param>
        /// <returns>销售积分倍率</returns>
        public static decimal GetIntegralMultiple(string spromoID, string vip,string goods_No)
        {
            // Without a member the multiple is 1.
            if (string.IsNullOrEmpty(vip)) return 1M;

            //获取卡等级
            DbProviderFactory fact = Common.NewDbProviderFactory();
            // This method opens its own connection from Common's database name, and the call below
            // opens a second one while this one stays open.
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                string vipGlobalGrade = string.Empty;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = "SELECT VipGrade FROM CustomerVip WHERE Vip=? ";
                    DbParameter param = fact.CreateParameter();
                    param.Value = vip;
                    cmd.Parameters.Add(param);
                    cmd.CommandText = sql;
                    vipGlobalGrade = ConvertService.ConvertToString(cmd.ExecuteScalar());

                }
                // A member with no grade gets a multiple of 1.
                if (string.IsNullOrEmpty(vipGlobalGrade)) return 1M;

                return GetIntegralMultipleByVipGrade(spromoID, vipGlobalGrade,goods_No);
            }
        }

        /// <summary>
        /// 生日销售积分倍率的计算
        /// </summary>
        /// <param name="spromoID">销售政策</param>
        /// <param name="vipGrade">VipGrade</param>
        /// <param name="goods_No">货号</param>
        /// <returns>销售积分倍率</returns>
        public static decimal GetIntegralMultipleByVipGrade(string spromoID, string vipGrade,string goods_No)
        {
            if (string.IsNullOrEmpty(vipGrade)) return 1M;

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // Goods outside the promotion's content get a multiple of 1.
                if (!SPromoEx.CheckContentGoods(fact, cnn, spromoID, goods_No)) return 1M;

                //获取销售倍率
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = "SELECT Multiple FROM SPromoExSpType16 WHERE SPromoID=?  AND VipGrade=? ";
                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    cmd.Parameters.Add(param);
                    param = fact.CreateParameter();
                    param.Value = vipGrade;
                    cmd.Parameters.Add(param);

                    cmd.CommandText = sql;
                    decimal multiple = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    // A zero Multiple becomes 1, so the result is never 0; a Multiple of 2 is
                    // returned as 2.
                    if (multiple == 0M) multiple = 1M;
                    return multiple;
                }
            }
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static DataTable GetBirthDateList(DbProviderFactory fact, DbConnection cnn
            , string vip
            )
        {
            DataTable dtSource;
            StringBuilder selectSql = new StringBuilder();
            using (DbCommand objCmd = cnn.CreateCommand())
            {
                selectSql.Clear();
                // UNION ALL keeps duplicate dates, so the member's row is followed by one row per
                // child. The column takes the first SELECT's name, and callers read it by index.
                selectSql.AppendLine("SELECT BirthDate FROM CustomerVip ");
                selectSql.AppendLine("WHERE Vip=?");
                selectSql.AppendLine("UNION ALL ");
                selectSql.AppendLine("SELECT BirthDay FROM CustomerVipChildRen WHERE Vip=?");
                // Each of the two placeholders needs its own parameter, and both are bound to the
                // same member.
                DbParameter param = fact.CreateParameter();
                param.Value = vip;
                objCmd.Parameters.Add(param);
                param = fact.CreateParameter();
                param.Value = vip;
                objCmd.Parameters.Add(param);
                objCmd.CommandText = selectSql.ToString();
                DbDataAdapter dAdapter = fact.CreateDataAdapter();
                dAdapter.SelectCommand = objCmd;
                DataSet setResult = new DataSet();
                dAdapter.Fill(setResult);
                dtSource = setResult.Tables[0];
            }

            return dtSource;
        }

        /// <summary>
        /// 未处理成交单生日检测
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="vip"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public static int GetNotDealedCheckCount(DbProviderFactory fact, DbConnection cnn,
         string spromoID,
         string vip,
         DateTime date,
        bool bMonth,
        bool bDay
         )
        {
            // Only bDay chooses between the two queries, and both count only bills whose Dealed is
            // null or 0.
            if (bDay)
            {
                using (DbCommand objCmd = cnn.CreateCommand())
                {
                    // The date is matched as exact text with a midnight time.
                    string sql = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate='{0}' AND Vip_Card=?)
                        ", date.ToString("yyyy-MM-dd 00:00:00"));

                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    objCmd.Parameters.Add(param);
                    param = fact.CreateParameter();
                    param.Value = vip;
                    objCmd.Parameters.Add(param);
                    objCmd.CommandText = sql;

                    return ConvertService.ConvertToInt(objCmd.ExecuteScalar());
                }
            }
            else
            {
                using (DbCommand objCmd = cnn.CreateCommand())
                {
                    // The prefix is the year and month followed by a dash, so LIKE matches any
                    // CheckDate text in that month.
                    string sql = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate LIKE '{0}%' AND Vip_Card=?)
                        ", date.ToString("yyyy-MM-"));

                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    objCmd.Parameters.Add(param);
                    param = fact.CreateParameter();
                    param.Value = vip;
                    objCmd.Parameters.Add(param);
                    objCmd.CommandText = sql;

                    return ConvertService.ConvertToInt(objCmd.ExecuteScalar());
                }
            }
        }
    }
}
