/*
 * Holds a promotion type whose execution returns the DataSet untouched with a zero discount
 * amount. Its check passes only when the member's VIP grade has tier rows for the promotion in
 * SPromoExSpType21.
 */
using System;
using System.Data;
using Dorvitec.LocalBusiness;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 优惠价-满赠
    /// </summary>
    public class SPromoEx21
    {
        /// <summary>
        /// Returns ds unchanged on every call, with discountAmount set to zero.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            discountAmount = 0M;
            return ds;
        }

        /// <summary>
        /// Needs a non-blank card number and a CustomerVip grade. It passes when COUNT(0) over
        /// SPromoExSpType21 for this promotion and grade is at least 1.
        /// </summary>
        public static bool CheckSPromoEx(System.Data.Common.DbProviderFactory fact, System.Data.Common.DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            vip = (vip ?? string.Empty).Trim().ToUpper();

            if (string.IsNullOrEmpty(vip)) return false;

            // 取得折扣
            DataTable dt = GenericBusiness.GetTableData("CustomerVip", "VipGrade", string.Format("AND Vip='{0}'", vip.Replace("'", "''")));
            if (dt.Rows.Count == 0)
                return false;

            string vipGrade = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["VipGrade"]);

            using (var cmd = cnn.CreateCommand())
            {
                // The placeholders are positional, so spromoID must be added before vipGrade.
                string sSQL = @"SELECT COUNT(0) FROM SPromoExSpType21 a
                               WHERE a.SPromoID=?  AND a.VipGrade=? 
                               ";

                // 参数1
                System.Data.Common.DbParameter par1 = fact.CreateParameter();
                par1.Value = spromoID;
                cmd.Parameters.Add(par1);

                // 参数2
                System.Data.Common.DbParameter par2 = fact.CreateParameter();
                par2.Value = vipGrade;
                cmd.Parameters.Add(par2);


                cmd.CommandText = sSQL;
                cmd.CommandType = CommandType.Text;

                return Torvoza.Core.ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
            }

        }
    }
}
