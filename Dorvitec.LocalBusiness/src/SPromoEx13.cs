/*
 * Applies a tiered amount discount to a sale's Detail table. ExecSPromoEx copies the table into a
 * temporary table and asks CheckSPromoEx whether the flagged condition lines reach the smallest
 * tier. It then picks the highest tier they reach and multiplies the price of every content line
 * by that tier's discount. Any surcharge is spread across the promotion lines. Both methods read
 * the _IsCondition and _IsContent flags, so these columns must already be set on Detail. Rows are
 * changed in place in the caller's DataSet.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 金额优惠
    /// </summary>
    public class SPromoEx13
    {
        /// <summary>
        /// Every path returns the same ds that was passed in, with Detail rows edited in place;
        /// discountAmount is set to 0 and never changed.
        /// </summary>
        public static DataSet  ExecSPromoEx(string spromoID, DataSet ds, string vip,bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            DataTable dt = ds.Tables["Detail"];
            discountAmount = 0.0M;
            ///之前CheckSPromoEx已经执行，标识满足条件的商品
            /// 读取促销条件
            /// 按优惠条件金额从大到小排序，找到第一个条件钱少于满足条件商品金额， 获取满足条件的金额和折扣
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                string tbDetail = "##" + Guid.NewGuid().ToString("N");
                GenericBusiness gb = new GenericBusiness();
                // The temp table is only a snapshot used by the SQL check; the price changes below
                // go to dt, not to the temp table.
                gb.WriteTableToDB(fact, cnn, null, dt, tbDetail, true, true);
                // Passing true makes the check use UnitPrice×Quantity when PriceType is 1 and
                // Amount otherwise, the same basis groupSales uses below, so the gate and the tier
                // choice agree.
                bool isOk = CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, true);
                ///如果满足则走正常模式，如果不满足则直接退出
                if (!isOk)
                {
                    return ds;
                }

                DataTable potionData = null;
                using (DbCommand cm = cnn.CreateCommand())
                {
                    // Tiers are read from the largest threshold down, so the first one met is the
                    // best. For example, with tiers 500 and 300 and a sale of 420, the 300 tier
                    // applies.
                    string sql = @"SELECT * FROM SPromoExSpType13
                        WHERE SPromoID=? 
                        ORDER BY ConditionAmount DESC
                    ";

                    DbParameter p;
                    p = fact.CreateParameter();
                    p.Value = spromoID;
                    cm.Parameters.Add(p);
                    cm.CommandText = sql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet dsPotion = new DataSet();
                    da.Fill(dsPotion);
                    potionData = dsPotion.Tables[0];

                    // This return matters because CheckSPromoEx passes when there are no tiers at
                    // all, so without it a promotion with no tiers would reach the pricing loop.
                    if (!(potionData.Rows.Count > 0))
                        return ds;
                }


                // PriceType "1" sums tag price × quantity and discounts from UnitPrice; any other
                // value sums Amount and discounts the current RetailPriceUp.
                bool usePriceType = ("1" == SPromoEx.GetPropValue(spromoID, "PriceType"));

                decimal groupSales = 0;
                if (usePriceType)
                {
                    foreach (DataRow dr in dt.Select("_IsCondition=1")) groupSales += ConvertService.ConvertToDecimal(dr["UnitPrice"]) * ConvertService.ConvertToDecimal(dr["Quantity"]);
                }
                else
                {
                    // Compute gives DBNull when no row has _IsCondition=1, which is assumed to
                    // convert to 0.
                    groupSales = ConvertService.ConvertToDecimal(dt.Compute("SUM(Amount)", "_IsCondition=1"));
                }

                // These keep their zero values only if no tier is met; the check above has already
                // passed on the same basis, so the loop should find the smallest tier at least.
                decimal potionDiscount = 0.0M;
                decimal potionSurcharge = 0.0M;
                decimal potionCondition = 0.0M;

                ///对比找出满足条件的值次商品集合
                foreach (DataRow potionDr in potionData.Rows)
                {
                    decimal conditionAmount = ConvertService.ConvertToDecimal(potionDr["ConditionAmount"]);
                    decimal surcharge = ConvertService.ConvertToDecimal(potionDr["Surcharge"]);
                    decimal discount = ConvertService.ConvertToDecimal(potionDr["Discount"]);
                    if (groupSales >= conditionAmount)
                    {
                        potionCondition = conditionAmount;
                        potionDiscount = discount;
                        potionSurcharge = surcharge;
                        break;
                    }
                }

                ///修改成交价=UnitPrice*折扣
                decimal amountTotal = 0.0M;

                // The discount goes to _IsContent lines, which need not be the same lines as the
                // _IsCondition lines that chose the tier.
                DataRow[] drsJoinSale = dt.Select("_IsContent=1");                
                foreach (DataRow row in drsJoinSale)
                {
                    SPromoEx.UpdateSaleStatus(spromoID, row);
                    if (usePriceType)
                    {
                        // The discount is a multiplier applied to the price, for example 0.9 × 200
                        // = 180. It is applied to the tag price or to the current price, depending
                        // on PriceType.
                        row["RetailPriceUp"] = potionDiscount * ConvertService.ConvertToDecimal(row["UnitPrice"]);
                    }
                    else
                    {
                        row["RetailPriceUp"] = potionDiscount * ConvertService.ConvertToDecimal(row["RetailPriceUp"]);
                    }
                    // Amount is read back after CalByDiscountPrice recalculates the line, so
                    // amountTotal holds the discounted amounts that later weight the surcharge.
                    SPromoEx.CalByDiscountPrice(row, discountDigit, discountPriceType);
                    amountTotal += ConvertService.ConvertToDecimal(row["Amount"]);
                }

                ///追平差值(负差值)
                if (potionSurcharge != 0.0M)
                {

                    // The surcharge is split across the promotion lines in proportion to each
                    // line's amount, and every line except the last is rounded. The last line
                    // takes whatever is left so the total matches exactly. For example, a
                    // surcharge of 10 over amounts 30 and 70 gives 3, and then 10 − 3 = 7.
                    decimal llAmount = potionSurcharge;//之前加价

                    decimal llTotalAmount = 0.0M;//之后加价
                    DataView dv = dt.DefaultView;
                    // Setting RowFilter on DefaultView changes the table's shared default view,
                    // and the filter is still there after this method returns.
                    dv.RowFilter = "lSale LIKE '促销%' AND _IsContent=1";
                    for (int i = 0; i < dv.Count; i++)
                    {
                        DataRowView row = dv[i];
                        decimal amount = ConvertService.ConvertToDecimal(row["Amount"]);
                        //加价最后一个项目
                        if (i == dv.Count - 1)
                        {
                            row["Amount"] = amount + (llAmount - llTotalAmount);
                        }
                        else
                        {
                            //一级比例分配
                            decimal percentage = amountTotal != 0m ? amount / amountTotal : 1m / dv.Count;
                            decimal jjAmount = Common.ConvertToDecimal(discountPriceType,  percentage * potionSurcharge);
                            // A discountDigit of -1 leaves each share unrounded; the last line
                            // still absorbs any remainder.
                            if(discountDigit != -1)
                                jjAmount = Math.Round(jjAmount, discountDigit, MidpointRounding.AwayFromZero);
                            // llTotalAmount holds the rounded shares handed out so far, so the
                            // last line gets exactly potionSurcharge minus their sum.
                            llTotalAmount += jjAmount;
                            row["Amount"] = amount + jjAmount;
                        }
                        // CalByAmount works back from the new Amount to the line's other price
                        // fields.
                        SPromoEx.CalByAmount(row.Row, discountDigit, discountPriceType);
                        // Assigning through a DataRowView opens an edit on the row; EndEdit
                        // commits it before the next row is read.
                        row.EndEdit();
                    }
                }


                // Only the tag-price basis needs this step, because the discount above was worked
                // out from UnitPrice.
                if (usePriceType)
                {
                    ///吊牌价没有满足的商品金额，需要补充
                    ///成交价折扣计算==吊牌价，不能使用优惠价格
                    DataRow[] drsNotJoinSale = dt.Select("(NOT lSale LIKE '促销%') AND _IsCondition=1");
                    decimal totalAmount = 0;
                    foreach (DataRow row in drsNotJoinSale)
                    {
                        SPromoEx.UpdateSaleStatus(spromoID, row);

                        row["Amount"] = row["UnitPrice"];//成交价=吊牌价
                        SPromoEx.CalByAmount(row, discountDigit, discountPriceType);
                        // For example, with a chosen threshold of 300 and condition lines of 200
                        // and 150, the total is 200 after the first line and 350 after the second,
                        // so the loop stops there.
                        totalAmount += ConvertService.ConvertToDecimal(row["Amount"]);
                        // Non-promotion condition lines are reset to the tag price only until the
                        // running total reaches the chosen threshold; the remaining lines are left
                        // unchanged.
                        if (totalAmount >= potionCondition)
                        {
                            break;
                        }
                    }
                }

                return ds;
            }
        }



        /// <summary>
        /// 促销规则是否满足
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID">当前促销ID</param>
        /// <param name="tbDetail"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            // Without the flag, the retail-price basis is used when the member and property rules
            // allow it, so an outside check can differ from the basis ExecSPromoEx uses.
            return CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, false);
        }


        /// <summary>
        /// This returns true when the flagged condition lines total at least the smallest
        /// ConditionAmount of the promotion. Which tier actually applies is decided in
        /// ExecSPromoEx.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip, bool useDiscountPrice)
        {
            // The retail-price basis applies only to members and only when the promotion property
            // enables it. Passing useDiscountPrice forces the amount basis instead.
            bool useRetailPrice = (!string.IsNullOrEmpty(vip)) && ("1" == SPromoEx.GetPropValue(spromoID, "UseRetailPriceWhenVipNotDiscount"));
            ///计算指定分类集合金额
            decimal groupSales = 0;
            decimal minCondition;
            using (DbCommand cm = cnn.CreateCommand())
            {
                // PriceType 1 takes precedence over both the retail-price and the amount bases.
                if ("1" == SPromoEx.GetPropValue(spromoID, "PriceType"))
                {
                    // Summing over no flagged rows gives NULL, which is assumed to convert to 0,
                    // so a promotion whose lowest tier is 0 still passes.
                    string sql = "SELECT SUM(UnitPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                    cm.CommandText = string.Format(sql, tbDetail);
                    groupSales = ConvertService.ConvertToDecimal(cm.ExecuteScalar());
                }
                else
                {
                    if (useRetailPrice && !useDiscountPrice)
                    {
                        string sql = "SELECT SUM(RetailPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                        cm.CommandText = string.Format(sql, tbDetail);
                        groupSales = ConvertService.ConvertToDecimal(cm.ExecuteScalar());
                    }
                    else
                    {
                        string sql = "SELECT SUM(Amount) FROM [{0}] WHERE _IsCondition=1";
                        cm.CommandText = string.Format(sql, tbDetail);
                        groupSales = ConvertService.ConvertToDecimal(cm.ExecuteScalar());
                    }
                }
            }

            ///获取折扣信息，最低金额
            minCondition = 0;
            using (DbCommand cm = cnn.CreateCommand())
            {
                // Only the lowest threshold decides eligibility; a higher threshold never makes
                // the check fail.
                string sql = "SELECT MIN(ConditionAmount) FROM SPromoExSpType13 WHERE SPromoID=? ";
                cm.CommandText = sql;
                DbParameter p;
                p = fact.CreateParameter();
                p.Value = spromoID;
                cm.Parameters.Add(p);
                // If the promotion has no tiers, MIN is NULL, which is assumed to convert to 0, so
                // the check passes.
                minCondition = ConvertService.ConvertToDecimal(cm.ExecuteScalar());
            }

            //满足条件的商品金额为0也可用
            return minCondition <= groupSales;
        }
    }
}
