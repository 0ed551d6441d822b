/*
 * Applies a tiered percentage discount to the content lines of a sale and then adds the tier's
 * surcharge to the promotion lines. ExecSPromoEx copies the Detail lines into a temporary table
 * named per call. CheckSPromoEx sums the condition lines with SQL and passes when that sum reaches
 * the lowest SPromoExSpType5 tier. After that an optional plugin runs, the first tier reached sets
 * Discount and Surcharge, and both are shared over lines in proportion to Amount, with the last
 * line taking the rounding remainder. The Detail rows are edited in place and the same DataSet is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;

using Torvoza.Core;
using PluginManager;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx5
    {
        /// <summary>
        /// 原价拆分优惠方式,优惠平分
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="ds">Master、Detail、TokenCoil、TokenCoilDetail</param>
        /// <param name="vip">会员卡号：需此参数传入的促销方式有(1_会,5_会)</param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            
            // The Detail table is edited row by row below, so the caller sees the changes through
            // the DataSet it passed in.
            DataTable dt = ds.Tables["Detail"];

            DataTable dtTC = ds.Tables["TokenCoil"];

            // discountAmount is only assigned here, so callers always get 0 from this method.
            discountAmount = 0.0M;

            DbProviderFactory fact = Common.NewDbProviderFactory();

            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // Because a new name is made for each call, concurrent runs do not share lines.
                // CheckSPromoEx and the plugin receive this name and query the copied lines
                // through it.
                string tbDetail = "##" + Guid.NewGuid().ToString("N");
                new GenericBusiness().WriteTableToDB(fact,cnn, null, dt, tbDetail, true, true);

                // If the sale is below the lowest tier, the sale lines are returned unchanged.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, true)) return ds;
 
                // 优惠验证通过后,调用扩展DLL
                object isExec = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                // The plugin is looked up by the interface's type name. When none is registered,
                // this step is skipped and the promotion goes ahead.
                if (isExec != null)
                {
                    Dictionary<string, object> args = new Dictionary<string, object>();
                    args.Add("Detail", dt);
                    ICheckSPromoEx plugin = (ICheckSPromoEx)isExec;
                    // Detail is passed as the live table rather than a copy, so row edits made by
                    // the plugin are included in the condition and content sums below.
                    plugin.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail, vip, args);
                }

                DataTable dtRule = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Rules come back largest threshold first, so the loop below settles on the
                    // biggest tier the sale reaches.
                    string sqlRule = @"SELECT * FROM SPromoExSpType5
                        WHERE SPromoID=? 
                        ORDER BY ConditionAmount DESC
                    ";
                    DbParameter p0 = fact.CreateParameter();
                    p0.Value = spromoID;
                    cmd.Parameters.Add(p0);
                    cmd.CommandText = sqlRule;

                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dsRule = new DataSet();
                    da.Fill(dsRule);
                    dtRule = dsRule.Tables[0];

                    if (dtRule.Rows.Count <= 0) return ds;
                }

                // 计算优惠后金额
                bool priceTypeIsUnitPrice = "1" == SPromoEx.GetPropValue(spromoID, "PriceType");
                
                decimal amount = 0.0M;
                // With PriceType 1 the condition total is UnitPrice times Quantity per line, the
                // same formula the SQL in CheckSPromoEx uses. Example: 2 units at 15 plus 1 unit
                // at 20 gives 50.
                if (priceTypeIsUnitPrice)
                {
                    foreach (DataRow dr in dt.Select("_IsCondition=1")) amount += ConvertService.ConvertToDecimal(dr["UnitPrice"]) * ConvertService.ConvertToDecimal(dr["Quantity"]);
                }
                else
                {
                    amount = ConvertService.ConvertToDecimal(dt.Compute("SUM(Amount)", "_IsCondition=1"));
                }
                decimal newOriginalAmount = 0.0M;
                decimal discountTotalAmount = 0.0M;
                decimal surchargeAmount = 0.0M;
                // Only one tier is applied; a sale that reaches several tiers gets the largest one
                // and the loop stops there.
                foreach (DataRow dr in dtRule.Rows)
                {
                    decimal conditionAmount = ConvertService.ConvertToDecimal(dr["ConditionAmount"]);
                    decimal surcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                    decimal discount = ConvertService.ConvertToDecimal(dr["Discount"]); //促销折扣
                    if (amount >= conditionAmount)
                    {
                        // Discount is read as a fraction, so 0.8 pays 80% of the price. When no
                        // tier is reached, the value stays 0 and backupAmount below equals the
                        // whole contentAmount.
                        newOriginalAmount = discount;//可以支付
                        // A tier's Surcharge is taken only together with its Discount. When no
                        // tier is reached, surchargeAmount stays 0 and step 3 is skipped.
                        surchargeAmount = surcharge;
                        break;
                    }
                }
                // 计算当前单据全部可优惠的总金额
                // 1.计算原价优惠成交金额
                if (priceTypeIsUnitPrice)
                {
                    DataRow[] dr2 = dt.Select("_IsContent=1");
                    foreach (DataRow dr in dr2)
                    {
                        // For each content line, the unit price is copied into RetailPriceUP and
                        // the amount is recomputed, so the cut below starts from the original
                        // price.
                        dr["RetailPriceUP"] = dr["UnitPrice"];
                        SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                    }
                }
                // Both values start as the content total. newBackupAmount is the divisor for each
                // line's share in the loop below.
                decimal newBackupAmount = ConvertService.ConvertToDecimal(dt.Compute("SUM(Amount)", "_IsContent=1"));
                decimal contentAmount = newBackupAmount;
                // Example: contentAmount 200 with Discount 0.8 gives a cut of 40. contentAmount
                // counts the content lines, the same lines the cut is shared over below.
                decimal backupAmount = contentAmount * (1.0M-newOriginalAmount);

                // 2.内容品原价优惠成交金额，累计>=门槛金额的情况可能出现，无法整除导致最后差额过大，过无限大。此处进行一次分摊后，数据的强迫更正。
                DataView dv = dt.DefaultView;
                // This filter is set on the table's shared DefaultView. It is replaced at the
                // surcharge step and stays on the view after the method returns.
                dv.RowFilter = "_IsContent=1";

                decimal divdedDiscountTotal = 0.0M; //平摊到的优惠折扣
                // Example: content lines of 120 and 80 with a cut of 40. The first line's rate is
                // 0.6, so it loses 24 and becomes 96; the last line loses 40 - 24 = 16 and becomes
                // 64.
                for (int j = 0; j < dv.Count; j++)
                {
                    DataRowView drv = dv[j];
                    SPromoEx.UpdateSaleStatus(spromoID, drv.Row);

                    decimal d = ConvertService.ConvertToDecimal(drv["Amount"]);
                    if (j == dv.Count - 1)
                    {
                        // The last content line takes the rounding remainder, so the content lines
                        // together lose exactly backupAmount.
                        drv["Amount"] = d - (backupAmount- divdedDiscountTotal);
                    }
                    else
                    {
                        //Calc discount conver
                        decimal rate = d / newBackupAmount;
                        decimal dsc = Common.ConvertToDecimal(discountPriceType, rate * backupAmount);

                        // A discountDigit of -1 turns rounding off, so shares keep full decimal
                        // precision. Otherwise each share is rounded half away from zero, and any
                        // difference is absorbed by the last line.
                        if (discountDigit != -1)
                            dsc = Math.Round(dsc, discountDigit, MidpointRounding.AwayFromZero);

                        // divdedDiscountTotal counts only the non-last lines, so the last line's
                        // cut is whatever is still left of backupAmount.
                        divdedDiscountTotal += dsc;
                        drv["Amount"] = d - dsc;
                    }

                    SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                    drv.EndEdit();
                }

                // 3.促销减价分摊
                newBackupAmount = ConvertService.ConvertToDecimal(dt.Compute("SUM(Amount)", "_IsContent=1"));

                // Any nonzero surcharge is spread, and the sign follows the tier. Example: a
                // Surcharge of -5 lowers the promotion lines by 5 in total.
                if (surchargeAmount != 0)
                {
                    decimal productAmount = surchargeAmount;                                        
                    decimal allPDiscountAmount = 0.0M;//平摊到的促销品总和
                    // Only promotion content lines take the surcharge, but the divisor
                    // newBackupAmount sums every content line. The shares of the visited lines can
                    // therefore add up to less than surchargeAmount, and the last line takes the
                    // rest.
                    dv.RowFilter = "lSale LIKE '促销%' AND _IsContent=1";
                    for (int j = 0; j < dv.Count; j++)
                    {
                        DataRowView drv = dv[j];
                        decimal d = ConvertService.ConvertToDecimal(drv["Amount"]);
                        if (j == dv.Count - 1) // 最后一个进行强迫更正差额
                        {
                            // Here the surcharge is added to the lines, not subtracted; the last
                            // line makes the added total equal surchargeAmount exactly.
                            drv["Amount"] = d + (productAmount - allPDiscountAmount);
                        }
                        else
                        {
                            //Calc discount conver
                            decimal rate = newBackupAmount != 0m ? d / newBackupAmount : 1m / dv.Count;
                            decimal dsc = Common.ConvertToDecimal(discountPriceType, rate * surchargeAmount);

                            if (discountDigit != -1)
                                dsc = Math.Round(dsc, discountDigit, MidpointRounding.AwayFromZero);

                            allPDiscountAmount += dsc;
                            drv["Amount"] = d + dsc;
                        }
                        SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                        drv.EndEdit();
                    }                   
                }

                // The same DataSet instance is returned whether or not any tier applied.
                return ds;
            }
        }

        /// <summary>
        /// This overload passes false, so a member sale under the UseRetailPriceWhenVipNotDiscount
        /// flag is measured at RetailPrice. ExecSPromoEx calls the other overload with true.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact,DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            return CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, false);
        }
        public static bool CheckSPromoEx(DbProviderFactory fact,DbConnection cnn, string spromoID, string tbDetail, string vip, bool useDiscountPrice)
        {
            /*是否允许 会员 使用店内适销售价 再进行促销条件验证：1.要验证VIP 2.要是第四类促销方式
             */
            bool useRetailPriceWhenVipNotDiscount = !String.IsNullOrEmpty(vip) && SPromoEx.GetPropValue(spromoID, "UseRetailPriceWhenVipNotDiscount") == "1";

            decimal curAmount = 0;
            // PriceType 1 takes precedence over the member retail-price option; in that case the
            // total is always UnitPrice times Quantity.
            if (SPromoEx.GetPropValue(spromoID, "PriceType") == "1")
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = @"SELECT SUM(UnitPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                    cmd.CommandText = String.Format(sql, tbDetail);
                    curAmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                }
            }
            else
            {
                // RetailPrice times Quantity is summed only when the member option is on and
                // useDiscountPrice is false. In every other case, Amount, which already includes
                // earlier line discounts, is compared against the tier.
                if (useRetailPriceWhenVipNotDiscount && !useDiscountPrice)//" 但还没计算，用的是原DetailBLL计算的小value VIP优惠!!
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = @"SELECT SUM(RetailPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                        cmd.CommandText = String.Format(sql, tbDetail);
                        curAmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    }
                }
                else
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = @"SELECT SUM(Amount) FROM [{0}] WHERE _IsCondition=1";
                        cmd.CommandText = String.Format(sql, tbDetail);
                        curAmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    }
                }
            }            

            decimal sumProAmmount = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // The lowest threshold is enough to pass here; ExecSPromoEx then picks the actual
                // tier from the full rule list.
                string sql = @"SELECT MIN(ConditionAmount) FROM SPromoExSpType5 WHERE SPromoID=?";
                cmd.CommandText = sql;
                DbParameter p0 = fact.CreateParameter();
                p0.Value = spromoID;
                cmd.Parameters.Add(p0);
                sumProAmmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            }
            // This passes when the sale reaches the lowest SPromoExSpType5 tier; unlike SPromoEx4,
            // there is no birthday check or per-member limit.
            return sumProAmmount <= curAmount;
        }


    }
}
