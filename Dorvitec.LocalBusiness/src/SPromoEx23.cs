/*
 * Decides whether a "first order gift" promotion applies to a VIP card. CheckSPromoEx normalises
 * the card and reads its VipGrade. It then asks an online assembly, through reflection in
 * GetCheckTimes, how many bills the card has had for this promotion. It accepts only a zero count
 * with a matching first-sale row in SPromoExSpType23. ExecSPromoEx returns ds as given and sets
 * discountAmount to 100.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
using System.Data.SqlClient;
using System.Reflection;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 促销类型：首单送
    /// </summary>
    public class SPromoEx23
    {
        /// <summary>
        /// 拼返回明细
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="ds"></param>
        /// <param name="vip"></param>
        /// <param name="loopExec">循环执行(若条件满足多次,则多次执行)</param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            discountAmount = 100;
            return ds;
        }

        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            int ckChectTimes = 0;
            StringBuilder sb = new StringBuilder();
            // The card is trimmed and upper-cased before lookup; a null or blank card is rejected.
            vip = (vip ?? string.Empty).Trim().ToUpper();
            if (string.IsNullOrEmpty(vip)) return false;

            DataTable dtVipInfo = GenericBusiness.GetTableData("CustomerVip"
                                                                , "VipGrade"
                                                                , String.Format("AND Vip='{0}'", vip.Replace("'", "''")));
            if (dtVipInfo.Rows.Count == 0) return false;
            string sVipGrade = ConvertService.ConvertToString(dtVipInfo.Rows[0]["VipGrade"]);
            // The date range from 1900-01-01 to 2999-12-31 asks for the card's whole history.
            ckChectTimes = GetCheckTimes(fact, cnn, spromoID, vip, System.Convert.ToDateTime("1900-01-01"), System.Convert.ToDateTime("2999-12-31"));
            // GetCheckTimes gives -1 when the online assembly is unavailable, so both that case
            // and any earlier bill reject the card; only a count of zero continues.
            if (ckChectTimes < 0 || ckChectTimes > 0) return false;

            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sSql = @"SELECT COUNT(0) FROM SPromoExSpType23 a
                               WHERE a.SPromoID=?  AND a.VipGrade=?  
                               AND IsFirstSale = ? ";
                DbParameter dbparam1 = fact.CreateParameter();
                dbparam1.Value = spromoID;
                cmd.Parameters.Add(dbparam1);

                DbParameter dbparam2 = fact.CreateParameter();
                dbparam2.Value = sVipGrade;
                cmd.Parameters.Add(dbparam2);

                DbParameter dbparam3 = fact.CreateParameter();
                dbparam3.Value = ckChectTimes == 0 ? 1 : 0;
                cmd.Parameters.Add(dbparam3);

                cmd.CommandText = sSql;
                cmd.CommandType = CommandType.Text;
                // Passes when at least one tier row matches the promotion, the card's grade and
                // the first-sale flag.
                return ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
            }
        }

        /// <summary>
        /// 获取开单次数
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        private static int GetCheckTimes(DbProviderFactory fact, DbConnection cnn, string spromoID, string vip, DateTime beginDate, DateTime endDate)
        {
            // The online type is resolved by its assembly-qualified name. GetCheckCountEx is then
            // invoked with fact, cnn, spromoID, vip, beginDate and endDate in that order, and the
            // result is converted to an int.
            Type t = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
            if (t == null)
            {
                return -1;
            }
            object o = Activator.CreateInstance(t);
            if (o == null)
            {
                return -1;
            }
            MethodInfo mi = t.GetMethod("GetCheckCountEx");
            return ConvertService.ConvertToInt(mi.Invoke(o, new object[]
            {
                fact
                ,cnn
                ,spromoID
                ,vip
                ,beginDate
                ,endDate                                        
            }));
        }
    }
}
