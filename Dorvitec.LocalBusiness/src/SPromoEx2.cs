/*
 * Applies a quantity-tiered discount promotion to the Detail lines of a bill, changing those lines
 * in place. ExecSPromoEx copies Detail into a uniquely named table and asks CheckSPromoEx whether
 * the bill has enough condition lines. For a member, it also asks whether today falls in the
 * configured birthday window, then lets an optional plugin act. It then loads the promotion's
 * SPromoExSpType2 tiers, highest ConditionQuantity first, and rewrites prices either with one rate
 * for all content lines, spreading any surcharge over their amounts, or tier by tier over the
 * sorted lines. GetBirthDate supplies the member's birth date to the check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
using System.Windows.Forms;
using Torvoza.Common.GenericCommon;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// ExecSPromoEx opens its own connection and passes it, with the factory, to the other two
    /// methods, which use it as given without closing it.
    /// </summary>
    public class SPromoEx2
    {
        /// <summary>
        /// 促销计算
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            // Detail must exist in ds. Its rows are edited in place, so every return path hands
            // back the same DataSet object the caller passed in.
            DataTable dt = ds.Tables["Detail"];
            discountAmount = 0.0M;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // A fresh GUID name per call keeps concurrent calculations from writing into each
                // other's copy of Detail.
                string strTempBillExportTable = "##" + Guid.NewGuid().ToString("N");
                GenericBusiness bty = new GenericBusiness();
                // The copy is what CheckSPromoEx counts and what the plugin is told about by name.
                // Later price changes are made on dt only, so the copy keeps the values from
                // before this calculation.
                bty.WriteTableToDB(fact, cnn, null, dt, strTempBillExportTable, true, true);
                //检查是否能进行促销
                if (!CheckSPromoEx(fact, cnn, spromoID, strTempBillExportTable, vip))
                    return ds;
                // The plugin is found by the interface's type name, and the step is skipped when
                // none is returned. It receives the live Detail table under the key Detail, so
                // changes it makes there are seen by the pricing below.
                object Plugin = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                if (Plugin != null)
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    dic.Add("Detail", dt);

                    ICheckSPromoEx chk = (ICheckSPromoEx)Plugin;
                    chk.ExecAfterCheckSpromoEx(fact, cnn, spromoID, strTempBillExportTable, vip, dic);
                }
                DataTable dtSPromoExSpType2 = null;
                string sql = "";
                using (DbCommand command = cnn.CreateCommand())
                {
                    // Descending order puts the highest threshold first, which the tier loop below
                    // relies on to stop at the best tier reached. The ? marker is positional and
                    // is filled by the one parameter added next.
                    sql = @"SELECT * FROM SPromoExSpType2
                        WHERE SPromoID=? 
                        ORDER BY ConditionQuantity DESC
                    ";
                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    command.Parameters.Add(param);
                    command.CommandText = sql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = command;
                    DataSet dsType2 = new DataSet();
                    da.Fill(dsType2);
                    dtSPromoExSpType2 = dsType2.Tables[0];
                    // A promotion with no tiers leaves prices untouched; only the helper
                    // _OriDiscount column is dropped before returning.
                    if (dtSPromoExSpType2.Rows.Count == 0)
                    {
                        DataTable re1 = ds.Tables["Detail"];
                        if (re1.Columns.Contains("_OriDiscount"))
                            re1.Columns.Remove("_OriDiscount");
                        return ds;
                    }
                }
                // This counts condition lines, not units: three lines with quantities 5, 1 and 1
                // give 3.
                int conditionQuantity = dt.Select("_IsCondition=1").Length;
                decimal result = 0.0M, surcharge = 0.0M;

                bool needCalc = false;
                int conQuantity;
                decimal sur;
                decimal disc;
                // The first tier whose threshold the count reaches wins. With tiers 5, 3 and 2 and
                // a count of 4, tier 5 is skipped and tier 3 supplies result and surcharge. Only
                // the SuitType branch uses these two values; the other branch reads the tiers
                // again.
                foreach (DataRow dr in dtSPromoExSpType2.Rows)
                {
                    conQuantity = ConvertService.ConvertToInt(dr["ConditionQuantity"]);
                    sur = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                    disc = ConvertService.ConvertToDecimal(dr["Discount"]);
                    if (conditionQuantity < conQuantity)
                    {
                        continue;
                    }
                    else
                    {
                        needCalc = true;
                        result = disc;
                        surcharge = sur;
                        break;
                    }
                }
                if (!needCalc)
                {
                    DataTable re1 = ds.Tables["Detail"];
                    if (re1.Columns.Contains("_OriDiscount"))
                        re1.Columns.Remove("_OriDiscount");
                    return ds;
                }
                //价格类型 为价格保护时
                bool PriceIsProtect = "1" == SPromoEx.GetPropValue(spromoID, "PriceType");
                if (PriceIsProtect)//价格保护时  将原价字段置于原价字段
                {
                    // Any SPromoExOverlap row for this promotion counts as overlap. The ID is
                    // quoted with its single quotes doubled, and a null ID is treated as empty.
                    DataTable spromoEx = GenericBusiness.GetTableData("SPromoExOverlap", "*", " AND SpromoID = '" + (spromoID ?? "").Replace("'", "''") + "'");
                    bool haveOverspromo = spromoEx.Rows.Count > 0;
                    DataView dv = new DataView(dt);
                    dv.RowFilter = "_IsCondition = 1";
                    // Only condition lines are refreshed here; content lines are priced by the
                    // branches below.
                    for (int i = 0; i < dv.Count; i++)
                    {
                        DataRow dr = dv[i].Row;
                        if (!haveOverspromo)
                        {
                            dr["RetailPriceUP"] = dr["UnitPrice"]; //如果不重叠,则重新初始化零售价
                        }
                        SPromoEx.UpdateSaleStatus(spromoID, dr);

                        SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                    }
                }
                // With SuitType 1, the single tier picked above is applied to every content line,
                // whatever its position.
                if ("1" == SPromoEx.GetPropValue(spromoID, "SuitType"))//满足任意条件时
                {
                    // This uses dt.DefaultView itself, so the RowFilter set here and below stays
                    // on the table's default view after the method returns.
                    DataView dv = dt.DefaultView;
                    dv.RowFilter = "_IsContent=1";
                    decimal totalPriceOfUnits = 0.0M;
                    for (int i = 0; i < dv.Count; i++)
                    {
                        DataRow dr = dv[i].Row;
                        SPromoEx.UpdateSaleStatus(spromoID, dr);
                        decimal retailPriceUp = 0m;
                        if (PriceIsProtect)
                        {
                            // For example, a rate of 0.8 on a UnitPrice of 50 sets RetailPriceUp
                            // to 40, which is then passed to CalByDiscountPrice with the rounding
                            // settings.
                            retailPriceUp = result * ConvertService.ConvertToDecimal(dr["UnitPrice"]);
                        }
                        else
                        {
                            retailPriceUp = result * ConvertService.ConvertToDecimal(dr["RetailPriceUp"]);
                        }
                        dr["RetailPriceUp"] = retailPriceUp;
                        SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                        //every goods is dealed
                        totalPriceOfUnits += ConvertService.ConvertToDecimal(dr["RetailPrice"]);
                    }
                    // The surcharge is a fixed total spread over the promoted lines' Amount
                    // values, not added per unit as in the tiered branch.
                    if (surcharge != 0m) //如果有补差
                    {
                        decimal surchargeRecord = 0.0M;
                        // Only content lines whose lSale starts with the promotion prefix take
                        // part. The total is rebuilt from their Amount values, so the shares below
                        // are measured against that same set of lines.
                        dv.RowFilter = @"lSale LIKE '促销%' AND _IsContent=1";
                        totalPriceOfUnits = 0.0M;
                        for (int i = 0; i < dv.Count; i++)
                            totalPriceOfUnits += ConvertService.ConvertToDecimal(dv[i]["Amount"]);
                        for (int i = 0; i < dv.Count; i++)
                        {
                            DataRowView drv = dv[i];
                            decimal amount = ConvertService.ConvertToDecimal(drv["Amount"]);
                            if (i == dv.Count - 1)
                            {
                                drv["Amount"] = amount + (surcharge - surchargeRecord);
                            }
                            else
                            {
                                // The share is the line amount over the sum of the promoted line
                                // amounts. If that sum is 0, the surcharge is split evenly.
                                decimal deno = totalPriceOfUnits != 0m ? amount / totalPriceOfUnits : 1m / dv.Count;
                                decimal ratio = Common.ConvertToDecimal(discountPriceType, deno * surcharge);

                                // A discountDigit of -1 leaves the share unrounded.
                                if (discountDigit != -1)
                                    ratio = Math.Round(ratio, discountDigit, MidpointRounding.AwayFromZero);
                                surchargeRecord += ratio;
                                drv["Amount"] = amount + ratio;
                            }
                            // The row is recalculated from its new Amount, and then EndEdit
                            // commits the change made through the view.
                            SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                            drv.EndEdit();
                        }
                    }
                }
                else
                {
                    // In tiered mode, each tier discounts a separate slice of the content lines,
                    // taken from the end of the view.
                    DataView dv = new DataView(dt);
                    dv.RowFilter = "_IsContent=1";
                    // DiscountOrder 1 sorts by UnitPrice descending, which puts the cheapest lines
                    // at the end, where the highest tier applies.
                    if (ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "DiscountOrder")) == 1)//折扣排序
                    {
                        dv.Sort = "UnitPrice DESC";
                    }
                    DataView dv1 = dtSPromoExSpType2.DefaultView;
                    dv1.Sort = "ConditionQuantity DESC";
                    // This is the upper bound of the lines still free to discount. It shrinks
                    // after each tier, so no line is discounted twice.
                    int MaxRequirementQty = dv.Count;
                    for (int j = 0; j < dv1.Count; j++)
                    {
                        DataRow drF = dv1[j].Row;
                        int requirementQty = ConvertService.ConvertToInt(drF["ConditionQuantity"]);
                        decimal surcharge1 = ConvertService.ConvertToDecimal(drF["Surcharge"]);
                        decimal discount1 = ConvertService.ConvertToDecimal(drF["Discount"]);
                        // A tier larger than the number of lines still free is skipped, while a
                        // smaller tier later in the order may still apply.
                        if (MaxRequirementQty < requirementQty)
                        {
                            continue;
                        }
                        else
                        {
                            int i = MaxRequirementQty;
                            // The lines from index requirementQty − 1 up to the current bound are
                            // discounted. With 7 lines and tiers 5 then 3, tier 5 takes indices
                            // 4–6 and sets the bound to 4. Tier 3 then takes indices 2–3 and sets
                            // it to 2, and indices 0 and 1 keep their price.
                            for (int m = requirementQty - 1; m < MaxRequirementQty; m++)
                            {
                                DataRow drFlag = dv[m].Row;
                                SPromoEx.UpdateSaleStatus(spromoID, drFlag);
                                if (PriceIsProtect)
                                {
                                    drFlag["RetailPriceUp"] = Convert.ToDecimal(discount1 * ConvertService.ConvertToDecimal(drFlag["UnitPrice"]));
                                }
                                else
                                {
                                    drFlag["RetailPriceUp"] = Convert.ToDecimal(discount1 * ConvertService.ConvertToDecimal(drFlag["RetailPriceUp"]));
                                }
                                SPromoEx.CalByDiscountPrice(drFlag, discountDigit, discountPriceType);

                                decimal retailPriceUp2 = ConvertService.ConvertToDecimal(drFlag["RetailPriceUp"]);
                                // The per-unit surcharge is added after the discount, and the row
                                // is recalculated again. With a rate of 0.5, a RetailPriceUp of 20
                                // and a surcharge of 2, the value set here is 12 if the first
                                // recalculation left 10.
                                drFlag["RetailPriceUp"] = retailPriceUp2 + surcharge1;
                                SPromoEx.CalByDiscountPrice(drFlag, discountDigit, discountPriceType);
                                dv[m].EndEdit();
                                i--;
                            }
                            // After the loop, i equals requirementQty − 1, so the next tier works
                            // only on the lines before this slice.
                            MaxRequirementQty = i;
                        }
                    }
                }
                // The helper _OriDiscount column is removed from Detail before the bill is handed
                // back.
                DataTable re = ds.Tables["Detail"];
                if (re.Columns.Contains("_OriDiscount"))
                    re.Columns.Remove("_OriDiscount");
                return ds;
            }
        }
        /// <summary>
        /// Returns false when the bill has fewer condition lines than the smallest tier, or when a
        /// member's birthday rule rejects today; with no member, the quantity test alone decides.
        /// Both queries use the caller's open connection and tbDetail, the copied Detail table.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID,
            string tbDetail, string vip)
        {
            //检查单据数量是否合格
            int iQuantity = 0;
            using (DbCommand command1 = cnn.CreateCommand())
            {
                // COUNT(Quantity) counts condition rows with a non-null Quantity, not the units
                // they hold.
                string sql = "SELECT COUNT(Quantity) FROM [{0}] WHERE _IsCondition=1";
                command1.CommandText = string.Format(sql, tbDetail);
                iQuantity =
                    ConvertService.ConvertToInt(command1.ExecuteScalar());
            }
            int iRequirementQty = 0;
            using (DbCommand command1 = cnn.CreateCommand())
            {
                // The smallest threshold is enough here, since reaching any tier makes the
                // promotion usable.
                string sql = "SELECT MIN(ConditionQuantity) FROM SPromoExSpType2 WHERE SPromoID=? ";
                command1.CommandText = sql;
                DbParameter param = fact.CreateParameter();
                param.Value = spromoID;
                command1.Parameters.Add(param);
                iRequirementQty =
                    ConvertService.ConvertToInt(command1.ExecuteScalar());
            }
            if (iRequirementQty > iQuantity)
                return false;
            // A null vip counts as no member, the same as an empty one.
            vip = (vip ?? string.Empty).Trim().ToUpper();
            if (!string.IsNullOrEmpty(vip))
            {
                int day = -1;	//纪念日 -1 表示 每日
                // BirthdayType is read as day, month, or a number of days around the birthday; any
                // other value goes to the default branch.
                string limitDay = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();

                //从vip中获得生日
                DateTime dtCheck = GetBirthDate(fact, cnn, vip);
                // A member whose birth date converts to DateTime.MinValue fails the check.
                if (dtCheck == DateTime.MinValue)
                {
                    return false;
                }
                // When any BirthdayType is set, the specific birth date tested here also fails the
                // check.
                if (limitDay != "" && dtCheck.ToString("yyyy-MM-dd") == "1900-01-01")
                {
                    return false;
                }

                switch (limitDay)   //纪念日类型
                {
                    case "day":
                        {
                            // With day, today must fall on the birth month and day.
                            if (DateTime.Today.Month != dtCheck.Month || DateTime.Today.Day != dtCheck.Day)
                                return false;
                            DateTime dtBegin = new DateTime(DateTime.Today.Year, dtCheck.Month,
                                dtCheck.Day);
                            break;
                        }
                    case "month":
                        {
                            // With month, any day in the birth month passes.
                            if (DateTime.Today.Month != dtCheck.Month)
                                return false;
                            DateTime dtBegin = new DateTime(DateTime.Today.Year, dtCheck.Month, 1);
                            DateTime dtEnd = dtBegin.AddMonths(1).AddDays(-1);
                            break;
                        }
                    default:
                        day = ConvertService.ConvertToInt(limitDay); //每日
                        // A window of 0 days means no birthday date limit for this member.
                        if (day == 0)
                        {
                            break;
                        }
                        DateTime dtRangeBegin;
                        DateTime dtRangeEnd;
                        //2012年2月29日例外为平年
                        if (2 == dtCheck.Month && 29 == dtCheck.Day &&
                            (0 != DateTime.Today.Year % 400 &&
                                (0 != DateTime.Today.Year % 4 || 0 == DateTime.Today.Year % 100)))
                        {
                            DateTime dt = new DateTime(DateTime.Today.Year, dtCheck.Month, 28);
                            dtRangeBegin = dt.AddDays(0 - (day + 1));
                            dtRangeEnd = dt.AddDays(day + 1);
                        }
                        else
                        {
                            // Otherwise the window is the birthday in the current year, plus and
                            // minus day days. With day 3 and a birthday on the 10th, the 7th
                            // through the 13th of that month pass.
                            DateTime dt = new DateTime(DateTime.Today.Year, dtCheck.Month, dtCheck.Day);
                            dtRangeBegin = dt.AddDays(0 - day);
                            dtRangeEnd = dt.AddDays(day);
                        }
                        // The bounds are inclusive, since only days strictly outside them fail.
                        if (DateTime.Today < dtRangeBegin || DateTime.Today > dtRangeEnd)
                            return false;
                        break;
                }
            }

            return true;
        }
        /// <summary>
        /// 可以用数据库里查询，如果数据量大，就拉一个类，类里可以存放一个VIP对应生日的对照表，每次执行时先检查一下这个表内容，
        /// 如果需要的VIP不存在，再在数据库里取一次。
        /// </summary>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static DateTime GetBirthDate(DbProviderFactory fact, DbConnection cnn, string vip)
        {

            using (DbCommand command = cnn.CreateCommand())
            {
                string sql = "SELECT BirthDate FROM CustomerVip WHERE [CustomerVip].Vip=? ";
                DbParameter param = fact.CreateParameter();
                param.Value = vip;
                command.Parameters.Add(param);
                command.CommandText = sql;
                return ConvertService.ConvertToDateTime(command.ExecuteScalar());
            }
        }
    }
}
