/*
 * Applies a tiered promotion to a sale held in a DataSet: reaching a spend threshold earns a
 * rebate and a surcharge. ExecSPromoEx copies the Detail rows into a temporary database table and
 * asks CheckSPromoEx whether the bill qualifies, based on the member's birthday window, per-member
 * bill limits and the lowest threshold. It then runs any registered ICheckSPromoEx plugin and
 * reads the tiers from SPromoExSpType4 to work out the qualifying base, the rebate and the
 * surcharge. Depending on ReturnTicketType, the rebate is either recorded as a token coil with the
 * surcharge spread over promoted content rows, or subtracted from those rows in proportion to
 * their amounts. All queries share the one connection opened in ExecSPromoEx, and
 * GetNotDealedCheckCount feeds the bill-limit check.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Reflection;

using Torvoza.Core;
using PluginManager;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Stateless holder of static methods; every database call goes through the connection and
    /// provider factory passed in from ExecSPromoEx.
    /// </summary>
    public class SPromoEx4
    {
        /// <summary>
        /// 原价拆分优惠方式,优惠平分
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="ds">Master、Detail、TokenCoil、TokenCoilDetail</param>
        /// <param name="vip">会员卡号：需此参数传入的促销方式有(1_会,5_会)</param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(string spromoID,DataSet ds,string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            // The Detail rows are edited in place, and ds itself is returned on every path, so
            // callers see the changes through their own DataSet.
            DataTable dt = ds.Tables["Detail"];

            DataTable dtTC = ds.Tables["TokenCoil"];
            DataTable dtTCDetail = null;
            // Guarantees a TokenCoilDetail table with the TokenCoil schema. A copy is what gets
            // added, so the table is looked up again from ds on the next line to work on the
            // instance ds owns.
            if (!ds.Tables.Contains("TokenCoilDetail"))
            {
                dtTCDetail = dtTC.Clone();
                dtTCDetail.TableName = "TokenCoilDetail";
                ds.Tables.Add(dtTCDetail.Copy());
            }
            dtTCDetail = ds.Tables["TokenCoilDetail"];

            // Set before any early return, as the out parameter requires.
            discountAmount = 0.0M;

            DbProviderFactory fact = Common.NewDbProviderFactory();

            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // The GUID in "N" format is 32 hex digits with no hyphens, so every call writes
                // Detail to a table name of its own.
                string tbDetail = "##" + Guid.NewGuid().ToString("N");
                new GenericBusiness().WriteTableToDB(fact, cnn, null, dt, tbDetail, true, true);

                // Passing true makes the check skip the retail-price sum. If the bill does not
                // qualify, ds goes back with its rows untouched, apart from a TokenCoilDetail
                // table that may just have been added.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, true)) return ds;

                // 优惠验证通过后,调用扩展DLL
                object isExec = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                // The plugin receives the live Detail table, and this happens before any amount is
                // summed, so whatever it changes in the rows feeds the calculation below.
                if (isExec != null)
                {
                    Dictionary<string,object> args = new Dictionary<string,object>();
                    args.Add("Detail", dt);
                    ICheckSPromoEx plugin = (ICheckSPromoEx)isExec;
                    plugin.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail, vip, args);
                }
                DataTable dtRule = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Sorting tiers from the highest ConditionAmount down means the single-tier
                    // branch stops at the largest tier reached, and the looping branch uses larger
                    // tiers first.
                    string sqlRule = @"SELECT * FROM SPromoExSpType4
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

                    // No tiers for this promotion means nothing to apply.
                    if (dtRule.Rows.Count <= 0) return ds;
                }

                // 计算优惠后金额
                bool priceTypeIsUnitPrice = "1" == SPromoEx.GetPropValue(spromoID, "PriceType");
                bool priceWayIsNormal = "1" == SPromoEx.GetPropValue(spromoID, "PriceWay");

                decimal amount = 0.0M;
                if (priceTypeIsUnitPrice)
                {
                    amount = ConvertService.ConvertToDecimal(dt.Compute("SUM(UnitPrice)", "_IsCondition=1"));
                }
                else
                {
                    amount = ConvertService.ConvertToDecimal(dt.Compute("SUM(Amount)", "_IsCondition=1"));
                }
                decimal newOriginalAmount = 0.0M;
                decimal coilAmount = 0.0M;
                decimal surchargeAmount = 0.0M;
                if (loopExec)
                {
                    foreach (DataRow dr in dtRule.Rows)
                    {
                        decimal conditionAmount = ConvertService.ConvertToDecimal(dr["ConditionAmount"]);
                        decimal surcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                        decimal spromoAmount = ConvertService.ConvertToDecimal(dr["SPromoAmount"]);
                        // Example: amount 250 with one tier of 100 → 20 adds 200 to
                        // newOriginalAmount, 40 to coilAmount, and leaves 50. A ConditionAmount of
                        // zero or less is taken once, so the loop always ends.
                        while (amount >= conditionAmount)
                        {
                            newOriginalAmount += conditionAmount;
                            coilAmount += spromoAmount;
                            surchargeAmount += surcharge;
                            amount = amount - conditionAmount;
                            if (conditionAmount <= .0m)
                                break;
                        }
                    }
                }
                else
                {
                    // Only the first tier reached counts, and amount is left unchanged. Example:
                    // tiers 300→60 and 100→20 with amount 250 skip 300 and set newOriginalAmount
                    // 100 and coilAmount 20.
                    foreach (DataRow dr in dtRule.Rows)
                    {
                        decimal conditionAmount = ConvertService.ConvertToDecimal(dr["ConditionAmount"]);
                        decimal surcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                        decimal spromoAmount = ConvertService.ConvertToDecimal(dr["SPromoAmount"]);
                        if (amount >= conditionAmount)
                        {
                            newOriginalAmount = conditionAmount;
                            coilAmount = spromoAmount;
                            surchargeAmount = surcharge;
                            break;
                        }
                    }
                }

                // When no tier was reached, or the tier reached has a zero rebate, the rows stay
                // as they are.
                if (coilAmount == 0) return ds;

                bool coilOnBill = ("1" == SPromoEx.GetPropValue(spromoID, "ReturnTicketType"));//否，则返利券填到优惠券明细里并返到小票。是，为另一张小票。

                //更新内容品金额至符合条件值
                decimal contentAmount = 0.0M;
                // Content rows are marked by UpdateSaleStatus, repriced to one unit when using
                // unit pricing, and totalled into contentAmount. That total is the denominator for
                // the proportional splits below.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow dr = dt.Rows[i];
                    if (ConvertService.ConvertToBool(dr["_IsContent"]))
                    {
                        SPromoEx.UpdateSaleStatus(spromoID, dr);
                        if (priceTypeIsUnitPrice)
                        {
                            dr["Amount"] = dr["UnitPrice"];
                        }
                        contentAmount += ConvertService.ConvertToDecimal(dr["Amount"]);
                    }
                }
                if (priceWayIsNormal)
                {
                    // In normal price mode the base is whatever amount was left over, and the
                    // rebate and the base are both reduced to the smaller of the two. Example: a
                    // single-tier amount of 250 with tier 100→20 leaves 150, so both become 20; a
                    // leftover of 10 would cut the rebate to 10.
                    contentAmount = loopExec ? amount : amount - newOriginalAmount;
                    if (contentAmount> coilAmount)
                    {
                        contentAmount = coilAmount;
                    }
                    else
                    {
                        coilAmount = contentAmount;
                    }
                }

                if (priceTypeIsUnitPrice)
                {
                    //促销金额大于3000时 内容品大于3000  主要 是在内容品全部是零售价时出现这个bug
                    //去拆零售价>0的数量进行处理，直到大于3000
                    DataRow[] dr2 = dt.Select("(NOT lSale LIKE '促销%') AND _IsCondition=1");
                    decimal skuAmountTemp = 0;
                    foreach (DataRow dr in dr2)
                    {
                        SPromoEx.UpdateSaleStatus(spromoID, dr);
                        dr["Amount"] = dr["UnitPrice"];
                        SPromoEx.CalByAmount(dr, discountDigit, discountPriceType);
                        skuAmountTemp += ConvertService.ConvertToDecimal(dr["Amount"]);
                        if (skuAmountTemp >= newOriginalAmount)
                        {
                            break;
                        }
                    }
                }

                if (coilOnBill)//否，则返利券填到优惠券明细里并返到小票。是，为另一张小票。
                {
                    DataRow drTokenCoil = null;
                    // Every promotion adds into one shared TokenCoil row, created if the table is
                    // empty, while each promotion also gets a TokenCoilDetail row of its own.
                    if (dtTC.Rows.Count < 1)
                    {
                        drTokenCoil = dtTC.NewRow();
                        dtTC.Rows.Add(drTokenCoil);
                    }
                    else
                    {
                        drTokenCoil = dtTC.Rows[0];
                    }
                    drTokenCoil["SpromoID"] = spromoID;
                    drTokenCoil["Amount"] = ConvertService.ConvertToDecimal(drTokenCoil["Amount"]) + coilAmount;

                    DataRow drTCDetail = dtTCDetail.NewRow();
                    drTCDetail["SpromoID"] = spromoID;
                    drTCDetail["Amount"] = coilAmount;
                    dtTCDetail.Rows.Add(drTCDetail);

                    // The surcharge is spread over the promoted content rows in proportion to
                    // Amount / contentAmount, and the last row takes the remainder so the total
                    // added equals the surcharge exactly. Example: surcharge 10, contentAmount
                    // 300, rows 100 and 200 with two digits: the first row gets 3.33 and the last
                    // gets 6.67.
                    decimal allCoilAmount = surchargeAmount;
                    //平摊到促销品里的总和,用于最后纠正尾差
                    decimal spomoContentAmount = 0.0M;

                    DataView dv = dt.DefaultView;
                    // The filter is set on the table's DefaultView itself, so it remains in place
                    // on dt after this method returns.
                    dv.RowFilter = "lSale LIKE '促销%' AND _IsContent=1";
                    for (int j = 0; j < dv.Count; j++)
                    {
                        //Calc discount conver
                        DataRowView drv = dv[j];
                        decimal a = ConvertService.ConvertToDecimal(drv["Amount"]);

                        // With a single matching row, j is already the last index, and that row
                        // takes the whole surcharge.
                        if (j == dv.Count - 1)
                        {
                            drv["Amount"] = a + (allCoilAmount - spomoContentAmount);
                        }
                        else
                        {
                            // Decimal division throws DivideByZeroException when contentAmount is
                            // zero; this line runs only for rows before the last one.
                            decimal rate = a / contentAmount;
                            decimal dc = Common.ConvertToDecimal(discountPriceType, rate * surchargeAmount);

                            // A discountDigit of -1 leaves the share unrounded; otherwise
                            // midpoints round away from zero.
                            if (discountDigit != -1)
                                dc = Math.Round(dc, discountDigit, MidpointRounding.AwayFromZero);

                            spomoContentAmount += dc;

                            drv["Amount"] = a + dc;
                        }
                        // The row's new Amount goes to SPromoEx.CalByAmount with the same digit
                        // and price-type settings, and EndEdit commits the view edit.
                        SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                        drv.EndEdit();
                    }
                }
                else//小票上减
                {
                    // The price cut on the bill is the rebate minus the surcharge; when that is
                    // zero or less, no row is changed.
                    decimal productAmount = coilAmount - surchargeAmount;//减价金额
                    if (productAmount > 0)
                    {
                        decimal allPDiscountAmount = 0.0M;

                        DataView dv = dt.DefaultView;
                        dv.RowFilter = "lSale LIKE '促销%' AND _IsContent=1";

                        if (priceWayIsNormal) // 左右打折平拆时需要排序，对于多行记录算出来的均摊金额时，防止出现折扣超过开始的折扣总额而导致抵消
                        {
                            // Ascending order puts the largest row last, so that row absorbs the
                            // rounding remainder.
                            dv.Sort = "Amount ASC ";
                        }

                        for (int j = 0; j < dv.Count; j++)
                        {
                            DataRowView drv = dv[j];
                            decimal d = ConvertService.ConvertToDecimal(drv["Amount"]);
                            //如果平拆后，产生小于0的情况，由于平拆后总和一定为正，所以，要去平拆中小于0的，
                            //将小于0的再平拆到到其它项里面。再平拆，再清0，直到最后一个单据确定单品小于0为止
                            if (j == dv.Count - 1)
                            {
                                // The last row takes whatever reduction is still owed. Example:
                                // productAmount 20 with rows 30 and 70 (contentAmount 100): the
                                // first row loses 6, and the last loses 14, leaving 56.
                                d -= (productAmount - allPDiscountAmount);
                                // When the last row would go below zero, the shortfall d is handed
                                // to SPromoEx.SetDividedPrice together with the view and the
                                // running totals (only if earlier rows exist), and the row itself
                                // is clamped to 0.
                                if (d < 0)
                                {
                                    // 1.成交价小于等于0时，重新对所有折扣小于原售价0的单据进行平摊
                                    if (j > 0)
                                    {
                                        SPromoEx.SetDividedPrice(d, dv, productAmount, allPDiscountAmount, j, discountDigit, discountPriceType);
                                    }
                                    d = 0.0M;
                                }
                            }
                            else
                            {
                                //Calc discount conver
                                decimal rate = d / contentAmount;
                                decimal dsc = Common.ConvertToDecimal(discountPriceType, rate * productAmount);

                                if (discountDigit != -1)
                                    dsc = Math.Round(dsc, discountDigit, MidpointRounding.AwayFromZero);

                                // A row's share is limited to its own amount, so no earlier row
                                // becomes negative.
                                if (d - dsc < 0)                           
                                    dsc = d;                                

                                if (priceWayIsNormal)
                                {
                                    //3、在左右打折拆分方式中，实际己拆出的减价后所占总和与要拆总额之间有差额. 
                                    if (allPDiscountAmount + dsc > contentAmount)
                                    {
                                        dsc = contentAmount - allPDiscountAmount;
                                    }
                                }
                                allPDiscountAmount += dsc;
                                d -= dsc;
                            }
                            // The reduced amount is written back before CalByAmount recalculates
                            // the row.
                            drv["Amount"] = d;
                            SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                            drv.EndEdit();                            
                        }
                    }
                }

                return ds;
            }
        }

        /// <summary>
        /// Uses the default useDiscountPrice of false, which lets the member retail-price sum below
        /// apply.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            return CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, false);
        }
        /// <summary>
        /// Returns false as soon as a member fails the birthday or bill-limit rules. Otherwise it
        /// returns whether the bill's condition total reaches the lowest ConditionAmount of the
        /// promotion. tbDetail must name a table already written on the same connection.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip, bool useDiscountPrice)
        {
            #region 本单累计
            bool isVip = !String.IsNullOrEmpty(vip);
            DateTime today = DateTime.Today;

            // 会员生日折扣
            if (isVip)
            {
                bool bMonth = false;
                bool bDay = false;
                // BirthdayType is trimmed and compared without case; values other than "day" or
                // "month" skip the birthday window entirely.
                string birthDayType = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();
                switch (birthDayType)
                {
                    case "day":
                        bDay = true;
                        break;
                    case "month":
                        bMonth = true;
                        break;
                }

                if (bMonth || bDay)// 以日期查询
                {
                    DateTime birthday;
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // Only birth dates after 1900 count. When the scalar converts to
                        // DateTime.MinValue, as checked below, the member is rejected.
                        string sql = "SELECT BirthDate FROM CustomerVip WHERE Vip=? AND BirthDate >'1900-01-01 00:00:00'";
                        DbParameter p0 = fact.CreateParameter();
                        p0.Value = vip;
                        cmd.Parameters.Add(p0);
                        cmd.CommandText = sql;
                        object tmpBirthday = cmd.ExecuteScalar();
                        birthday = ConvertService.ConvertToDateTime(tmpBirthday);
                        if (birthday == DateTime.MinValue)
                        {
                            return false;
                        }
                    }
                    // Month mode needs only the month to match, so a birthday in month 3 passes on
                    // any day of month 3. Day mode needs both month and day to match.
                    if (bMonth && today.Month != birthday.Month) return false;
                    if (bDay && (today.Month != birthday.Month || today.Day != birthday.Day)) return false;
                }

                // BillCount takes precedence, with BirthDayBillCount used only when BillCount is
                // 0. A limit of 0 or less means no limit.
                int spromoBillCount = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BillCount"));
                if (spromoBillCount == 0)
                {
                    spromoBillCount = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BirthDayBillCount"));
                }
                if (spromoBillCount > 0 && !String.IsNullOrEmpty(vip))
                {
                    // Day mode counts today's local bills for this member under this promotion;
                    // the date is written into the SQL as a literal, while the promotion and card
                    // are parameters. Example: a limit of 2 with 2 bills already counted rejects
                    // the bill.
                    if (bDay)
                    {
                        using (DbCommand cmd = cnn.CreateCommand())
                        {
                            string sql = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck b
                                                            WHERE b.CheckID=A.CheckID AND b.CheckDate='{0}' AND b.Vip_Card=?)
                        ", today.ToString("yyyy-MM-dd 00:00:00"));
                            DbParameter pID = fact.CreateParameter();
                            pID.Value = spromoID;
                            cmd.Parameters.Add(pID);
                            DbParameter p0 = fact.CreateParameter();
                            p0.Value = vip;
                            cmd.Parameters.Add(p0);
                            cmd.CommandText = sql;
                            int billCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                            if (spromoBillCount <= billCount) return false;
                        }
                    }
                    else
                    {
                        // Outside day mode the count comes from Dorvitec.LocalBusiness.Online
                        // through reflection, and the bill is rejected if that type cannot be
                        // loaded. Unprocessed local bills for the month are added on top before
                        // comparing with the limit.
                        Type loadType = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
                        if (loadType == null)
                        {
                            return false;
                        }
                        object o =   Activator.CreateInstance(loadType);
                        if (o == null)
                        {
                            return false;
                        }
                        MethodInfo method = loadType.GetMethod("GetCheckCount");
                        object[] args = new object[] { spromoID, vip, today, true, false };
                        int billCount = ConvertService.ConvertToInt(method.Invoke(o, args));
                        billCount += GetNotDealedCheckCount(fact, cnn, spromoID, vip, today, true, false);
                        if (spromoBillCount <= billCount) return false; //超累计单数
                    }
                }
            }

            #endregion

            /*是否允许 会员 使用店内适销售价 再进行促销条件验证：1.要验证VIP 2.要是第四类促销方式
             */
            bool useRetailPriceWhenVipNotDiscount = isVip && SPromoEx.GetPropValue(spromoID, "UseRetailPriceWhenVipNotDiscount") == "1";

            // The condition total is summed over _IsCondition rows of the temporary table. Unit
            // pricing uses UnitPrice*Quantity here, while the member retail-price path uses
            // RetailPrice*Quantity.
            decimal curAmount = 0;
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
                // This branch runs only through the five-argument overload, since ExecSPromoEx
                // passes true for useDiscountPrice.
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
                // Only the lowest tier matters for qualifying; ExecSPromoEx later picks the tier
                // that actually applies.
                string sql = @"SELECT MIN(ConditionAmount) FROM SPromoExSpType4 WHERE SPromoID=?";
                cmd.CommandText = sql;
                DbParameter p0 = fact.CreateParameter();
                p0.Value = spromoID;
                cmd.Parameters.Add(p0);
                sumProAmmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            }
            return sumProAmmount <= curAmount;
        }

        /// <summary>
        /// Counts CheckSPromoEx rows for the promotion whose LocalCheck bill belongs to the card
        /// and has Dealed null or 0. With bDay set the count covers the exact date; otherwise it
        /// covers that month.
        /// </summary>
        public static int GetNotDealedCheckCount(DbProviderFactory fact, DbConnection cnn, string spromoID,
        string vip, DateTime date, bool bMonth, bool bDay)
        {
            if (bDay)
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate='{0}' AND Vip_Card=?)
                        ", date.ToString("yyyy-MM-dd 00:00:00"));
                    DbParameter pID = fact.CreateParameter();
                    pID.Value = spromoID;
                    cmd.Parameters.Add(pID);
                    DbParameter p0 = fact.CreateParameter();
                    p0.Value = vip;
                    cmd.Parameters.Add(p0);
                    cmd.CommandText = sql;
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
            }
            else
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // The month is matched as a text prefix of CheckDate, built from the
                    // "yyyy-MM-" format followed by the LIKE wildcard.
                    string sql = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate LIKE '{0}%' AND Vip_Card=?)
                        ", date.ToString("yyyy-MM-"));
                    DbParameter pID = fact.CreateParameter();
                    pID.Value = spromoID;
                    cmd.Parameters.Add(pID);
                    DbParameter p0 = fact.CreateParameter();
                    p0.Value = vip;
                    cmd.Parameters.Add(p0);
                    cmd.CommandText = sql;
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
            }
        }
    }
}
