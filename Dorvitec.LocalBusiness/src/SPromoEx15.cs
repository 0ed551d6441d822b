/*
 * Applies an amount-band discount to a sales DataSet and checks whether a bill qualifies for it.
 * CheckSPromoEx answers yes or no on the given connection: it totals the qualifying detail lines
 * and looks for a band that matches the member's grade. ExecSPromoEx reads the same band table
 * through GenericBusiness, picks the band for the bill total and rewrites each Detail row's
 * discount, prices, balance price and amount. Rewritten prices are rounded by
 * GetDiscountPriceByOptions, using the code from GetDiscountPriceOptions, and rates by
 * GetDiscountDigitByOptions; these read system options on every call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Dorvitec.Common.Data.DbServices;
using Dorvitec.Common.DataTypes;
using Torvoza.Core;
using Dorvitec.Common.Logging;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 满额赠
    /// </summary>
    public class SPromoEx15
    {

        /// <summary>
        /// 执行满额赠
        /// </summary>
        /// <param name="spromoID">销售政策单:SPromoID</param>
        /// <param name="ds">销售单:DataSet</param>
        /// <param name="vip">会员:Vip</param>
        /// <param name="discountDigit">折扣数位数 </param>
        /// <param name="discountPriceType">折扣取整类型 </param>
        /// <param name="loopExec">是否循环执行</param>
        /// <param name="discountAmount">折扣总金额</param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(String spromoID,
            DataSet ds, String vip, Boolean loopExec, int discountDigit,
            int discountPriceType,
            out decimal discountAmount)
        {
            // priceDigit sets the decimal places for line Amount, and dpDigit sets them for a
            // BalancePrice computed locally.
            int priceDigit = 2;
            int dpDigit = 4;

            // The Detail table must have at least one row, because the shop ID is read from its
            // first row.
            DataTable detail = ds.Tables["Detail"];

            String currentShopID = detail.Rows[0]["CurrentShopID"].ToString().Trim();
            String currentPromoID = spromoID;
            // Quotes are doubled because the promotion ID and member are spliced into the filter
            // text passed to GetTableData.
            String sqlPromoID = (currentPromoID ?? string.Empty).Replace("'", "''");
            String sqlVip = (vip ?? string.Empty).Replace("'", "''");
            DataTable dt = null;
            // The grade is read from the first row of this result when the band filter is built,
            // so the member's CustomerVip row must exist whenever bands are found.
            DataTable dtVip = GenericBusiness.GetTableData("CustomerVip", "VipGrade", " AND Vip='" + sqlVip + "'");

            // BalanceDiscount decides how BalancePrice is set per row: 1 hands it to an external
            // GetBalancePrice method, and any other value is a multiplier on the discounted retail
            // price.
            DataTable dtBalanceDiscountType = GenericBusiness.GetTableData("SPromoEx", "BalanceDiscount", " AND SPromoID='" + sqlPromoID + "'");

            //获取结算方式
            decimal balanceDiscountType = ConvertService.ConvertToDecimal(dtBalanceDiscountType.Rows[0]["BalanceDiscount"]);

            //满额赠参数信息 
            dt = GenericBusiness.GetTableData("SPromoExProp", "Name,Value", "AND TRIM(SPromoID)='" + sqlPromoID + "'");

            //满额赠明细信息
            #region 满额赠

            DataRow[] dr = dt.Select(string.Format("TRIM(Name)='PriceType'"));
            // Without a PriceType property no row is changed and the DataSet comes back as passed
            // in.
            if (dr.Length > 0)
            {
                string SelectType = ConvertService.ConvertToString(dr[0]["Value"]).Trim();
                // Each band row gives a grade, an amount range and the discount rate that will be
                // applied to the lines.
                DataTable dtSPromoExType = GenericBusiness.GetTableData("SPromoExSpType15", "VipGrade,MinAmount,MaxAmount,Discount,IntegralAmount", " AND SPromoID='" + sqlPromoID + "'");
                if (dtSPromoExType.Rows.Count > 0)
                {
                    // The total compared with the bands depends on PriceType: "0" sums line
                    // Amount, "1" sums UnitPrice times Quantity, and "2" sums RetailPrice times
                    // Quantity. Any other value leaves the total at 0, so it only matches a band
                    // whose range includes 0.
                    decimal detailAmount = 0;
                    if (SelectType == "0")
                    { 
                        detailAmount = ConvertService.ConvertToDecimal(detail.Compute("SUM(Amount)", ""));
                    }
                    else if (SelectType == "1")
                    {
                        foreach (DataRow row in detail.Rows)
                        {
                            detailAmount += ConvertService.ConvertToDecimal( row["UnitPrice"] ) * ConvertService.ConvertToDecimal(row["Quantity"] ); 
                        }
                    }
                    else if (SelectType == "2")
                    {
                        foreach (DataRow row in detail.Rows)
                        {
                            detailAmount += ConvertService.ConvertToDecimal( row["RetailPrice"] ) * ConvertService.ConvertToDecimal( row["Quantity"] ); 
                        }
                    }
                    // Both range ends are inclusive and only the first matching band is used. For
                    // example, a total of 350 with bands 0–299 and 300–499 for the member's grade
                    // picks the 300–499 band.
                    string filter = string.Format("TRIM(VipGrade)='{0}' and MinAmount<={1} and MaxAmount>={1}", dtVip.Rows[0]["VipGrade"].ToString().Trim(), detailAmount);
                    DataRow[] spromotyperows = dtSPromoExType.Select(filter);
                    if (spromotyperows.Length > 0)
                    {
                        decimal discount = ConvertService.ConvertToDecimal(spromotyperows[0]["Discount"]);
                        decimal integralAmount = ConvertService.ConvertToDecimal(spromotyperows[0]["IntegralAmount"]);
                        // Every Detail row gets the band's rate, whichever lines made up the
                        // total.
                        foreach (DataRow row in detail.Rows)
                        {
                            // Discount is stored as text rounded to PosDiscountNum places.
                            // RetailPriceUP and DiscountPrice both become RetailPrice times the
                            // rate, rounded by the price option; for example, 100 at 0.9 gives
                            // 90.00 under the two-decimal rule.
                            row["Discount"] = GetDiscountDigitByOptions(discount);
                            row["RetailPriceUP"] = GetDiscountPriceByOptions(ConvertService.ConvertToDecimal(row["RetailPrice"]) * discount);
                            row["DiscountPrice"] = GetDiscountPriceByOptions(ConvertService.ConvertToDecimal(row["RetailPrice"]) * discount);


                            if (balanceDiscountType == 1)
                            {
                                // The balance-price logic is loaded by name at run time. If the
                                // type cannot be found, BalancePrice keeps its current value for
                                // this row.
                                Type type = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
                                if (type != null)
                                {
                                    object obj = Activator.CreateInstance(type);
                                    if (obj != null)
                                    {
                                        MethodInfo method = type.GetMethod("GetBalancePrice");

                                        // Arguments are positional for GetBalancePrice: the row,
                                        // the shop ID, the row's lSale text and its current
                                        // BalancePrice. The result is converted to an integer.
                                        Object[] p = new object[] { row, currentShopID, row["lSale"].ToString(), ConvertService.ConvertToDecimal(row["BalancePrice"]) };

                                        //根据满减情况更改促前价
                                        //注意：得到的是四舍五入后的整数
                                        row["BalancePrice"] = ConvertService.ConvertToInt(method.Invoke(obj, p));
                                    }
                                }
                            }
                            else
                            {
                                // The multiplier keeps four decimals: RetailPriceUP 90 with
                                // BalanceDiscount 0.95 gives 85.5, and a BalanceDiscount of 0
                                // gives 0.
                                row["BalancePrice"] = Math.Round((ConvertService.ConvertToDecimal(row["RetailPriceUP"]) * balanceDiscountType), dpDigit);
                            }

                            // Quantity is converted to an integer before multiplying, so 90 × 3
                            // gives an Amount of 270.00.
                            row["Amount"] = Math.Round( ConvertService.ConvertToDecimal(row["RetailPriceUP"]) * ConvertService.ConvertToInt(row["Quantity"]), priceDigit);
                            // DpDiscount is the discounted price over UnitPrice, so 90 over 100
                            // gives 0.9.
                            row["DpDiscount"] = GetDpDiscount(row["RetailPriceUP"], row["UnitPrice"]);
                        }
                    }

                }
            }
            #endregion

            // The out amount is zero on every path, and the discount shows only in the rewritten
            // rows.
            discountAmount = new decimal();

            return ds;
        }

        /// <summary>
        /// 获取折扣数位数
        /// </summary>
        /// <param name="discount"></param>
        /// <returns></returns>
        private static string GetDiscountDigitByOptions(Decimal discount)
        {
            // PosDiscountNum gives the number of decimal places, and a blank option means 0
            // places.
            OptionsBusiness ob = new OptionsBusiness();
            string posDiscountNum = ob.GetValue("PosDiscountNum");
            posDiscountNum = posDiscountNum.Trim().Length > 0 ? posDiscountNum : "0";
            // Math.Round here uses banker's rounding, so at two places 0.855 gives 0.86 and 0.845
            // gives 0.84. The result is returned as a string.
            return Math.Round(discount, Convert.ToInt32(posDiscountNum)).ToString();
        }


        /// <summary>
        /// 获取折扣率
        /// </summary>
        /// <param name="discountPrice">折让价</param>
        /// <param name="dpPrice">吊牌价</param>
        /// <returns></returns>
        public static decimal GetDpDiscount(object discountPrice, object dpPrice)
        {
            decimal dr = 0;
            // A zero UnitPrice returns 0 instead of dividing. Otherwise 80 over 100 gives 0.8,
            // which is rounded by PosDiscountNum and parsed back to decimal.
            if (ConvertService.ConvertToDecimal(dpPrice) != 0)
            {
                dr = (ConvertService.ConvertToDecimal(discountPrice) / ConvertService.ConvertToDecimal(dpPrice));
            }
            else
            {
                return 0;
            }
            return ConvertService.ConvertToDecimal(GetDiscountDigitByOptions(dr));
        }

        /// <summary>
        /// 获取折扣金额位数
        /// </summary>
        /// <param name="price">价格</param>
        /// <returns></returns>
        private static decimal GetDiscountPriceByOptions(decimal price)
        {
            string optionsValue = "";
            // The option code picks the rounding. For 12.345, codes blank, 0 and 6 give 12.35; 1
            // gives 12; 3 gives 13; 4 gives 12.4; 5 and 7 give 12.3; an unknown code keeps 12.345.
            optionsValue = GetDiscountPriceOptions();

            decimal discountPrice = 0;
            switch (optionsValue.Trim())
            {
                case "":
                case "0":
                case "6":
                    discountPrice = Math.Round(price, 2, MidpointRounding.AwayFromZero);
                    break;
                case "1":
                    discountPrice = Math.Floor(price);
                    break;
                case "2":
                    // Code 2 moves the value half a unit away from zero and then truncates toward
                    // zero. So 12.5 gives 13, −12.5 gives −13, and 12.4 gives 12.
                    if (price >= 0)
                    {
                        discountPrice = (int)(price + Convert.ToDecimal(0.5));
                    }
                    else
                    {
                        discountPrice = (int)(price + Convert.ToDecimal(-0.5));
                    }
                    break;
                case "3":
                    discountPrice = Math.Ceiling(price);
                    break;
                case "4":
                    discountPrice = Math.Ceiling(price * 10) / 10;
                    break;
                case "5":
                    discountPrice = Math.Floor(price * 10) / 10;
                    break;
                case "7":
                    discountPrice = Math.Round(price, 1, MidpointRounding.AwayFromZero);
                    break;
                default: discountPrice = price;
                    break;
            }
            return discountPrice;
        }

        /// <summary>
        /// 获取优惠单取整参数类别
        /// </summary>
        /// <returns></returns>
        private static string GetDiscountPriceOptions()
        {
            string optionsValue = "";
            GenericBusiness gen = new GenericBusiness();
            // The GenericBusiness value is tried first. Only when it is 0 or blank is the
            // OptionsBusiness value used, and a blank result there still maps to two-decimal
            // rounding.
            optionsValue = Convert.ToString(gen.GetValue("GetDiscountPriceType", "0"));
            if (optionsValue.Trim() == "0" || optionsValue.Trim() == "")
            {
                OptionsBusiness options = new OptionsBusiness();
                optionsValue = options.GetValue("GetDiscountPriceType");
            }
            return optionsValue;
        }

        /// <summary>
        /// 检测是否满足本策略 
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
         string vip)
        {
            // A member is required, so a bill without one never qualifies.
            if (string.IsNullOrEmpty(vip)) return false;

            //获取VIP等级
            string vipGlobalGrade = string.Empty;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sql = "SELECT VipGrade FROM CustomerVip WHERE Vip=?";
                DbParameter param = fact.CreateParameter();
                param.Value = vip;
                cmd.Parameters.Add(param);
                cmd.CommandText = sql;
                vipGlobalGrade = ConvertService.ConvertToString(cmd.ExecuteScalar());
            }
            // An empty grade result, whether from no row or a blank VipGrade, fails the check.
            if (string.IsNullOrEmpty(vipGlobalGrade)) return false;

            //获取优惠依据（按零售价/结算价/成交价判断）
            int spType15PriceType = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "PriceType"));

            //满足优惠的额度
            decimal spType15Amount = 0.0M;
            // Here PriceType is parsed as an integer, while ExecSPromoEx compares the same
            // property as trimmed text.
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sql = string.Empty;
                switch (spType15PriceType)
                {
                    case 1:
                        sql = "SELECT SUM(UnitPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                        break;
                    case 2:
                        sql = "SELECT SUM(RetailPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                        break;
                    default:
                        // PriceType 1 sums UnitPrice and 2 sums RetailPrice times Quantity;
                        // anything else sums Amount, as ExecSPromoEx totals the bill. Only lines
                        // marked _IsCondition=1 count.
                        sql = "SELECT SUM(Amount) FROM [{0}] WHERE _IsCondition=1";
                        break;
                }
                // tbDetail is placed inside the brackets. It must name a table that has the
                // Amount, UnitPrice, RetailPrice, Quantity and _IsCondition columns.
                cmd.CommandText = string.Format(sql, tbDetail);
                spType15Amount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            }
            //判断该额度和该VIP的等级是否满足优惠政策条件
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Only this promotion's bands are counted, and both band ends are inclusive.
                string sql = "SELECT COUNT(0) FROM SPromoExSpType15 WHERE SPromoID=? AND VipGrade=?  AND ? BETWEEN MinAmount AND MaxAmount";
                // Parameters bind by position, so they are added in placeholder order: promotion
                // ID, grade, then amount.
                DbParameter param = fact.CreateParameter();
                param.Value = spromoID;
                cmd.Parameters.Add(param);

                param = fact.CreateParameter();
                param.Value = vipGlobalGrade;
                cmd.Parameters.Add(param);

                param = fact.CreateParameter();
                param.Value = spType15Amount;
                cmd.Parameters.Add(param);
                cmd.CommandText = sql;

                // One matching band is enough to qualify, and the discount rate itself is not read
                // here.
                return (ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1);
            }
           

        }
    }
}
