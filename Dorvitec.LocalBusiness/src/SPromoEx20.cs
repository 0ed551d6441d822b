/*
 * Applies a VIP-grade, tiered discount promotion to a sale's Detail table when the member
 * qualifies around a birthday. ExecSPromoEx copies the detail rows into a temporary database
 * table. It then asks CheckSPromoEx for eligibility: grade, minimum tier quantity, birthday
 * window, usage limit fetched by reflection, and condition goods. After an optional ICheckSPromoEx
 * plugin, it picks the highest ConditionQuantity tier the condition rows reach and discounts that
 * many content rows. With PriceType "1" it also re-prices up to that many condition rows at unit
 * price. Every query runs on the one connection opened in ExecSPromoEx.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.LocalBusiness;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 满赠
    /// </summary>
    public class SPromoEx20
    {
        /// <summary>
        /// Edits the Detail table of ds in place and returns ds itself on every path, including
        /// each early exit. discountAmount is set to zero and not changed afterwards.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            discountAmount = 0.0M;
            // The trimmed, upper-cased card number is the form passed to the grade lookup,
            // CheckSPromoEx and the plugin.
            vip = vip.Trim().ToUpper();

            // 取得折扣
            if (string.IsNullOrEmpty(vip)) return ds;

            // Single quotes are doubled so the card number stays inside the SQL literal, e.g. O'K
            // becomes O''K. Without a CustomerVip row there is no grade, so there are no tiers.
            DataTable dt = GenericBusiness.GetTableData("CustomerVip", "VipGrade", string.Format("AND Vip='{0}' ", vip.Replace("'", "''")));
            if (dt.Rows.Count == 0)
                return ds;

            string vipGrade = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["VipGrade"]);
            DataTable dtDetail = ds.Tables["Detail"];

            var fact = Common.NewDbProviderFactory();
            using (var cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // A fresh name per call, "##" plus 32 hex digits, keeps concurrent calls apart.
                // The copied rows let CheckSPromoEx and the plugin query the detail with SQL.
                var tbDetail = "##" + Guid.NewGuid().ToString("N");
                new GenericBusiness().WriteTableToDB(fact, cnn, null, dtDetail, tbDetail, true, true);

                // Any failed eligibility rule leaves the sale untouched.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip)) return ds;


                // The plugin gets the same in-memory Detail table that the tier logic reads next.
                // Any change it makes to _IsCondition or _IsContent therefore changes which rows
                // count and which are discounted.
                object obj = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                if (obj != null)
                {
                    var dic = new Dictionary<string, object>();
                    dic.Add("Detail", dtDetail);
                    var icheck = (ICheckSPromoEx)obj;
                    icheck.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail, vip, dic);
                }


                DataTable dtSpromo = null;
                using (var cmd = cnn.CreateCommand())
                {

                    // Tiers come back largest ConditionQuantity first, so the first tier reached
                    // in the loop below is the highest one.
                    string sSQL = @"SELECT ConditionQuantity,Surcharge,Discount
                            FROM SPromoExSpType20 a
                            WHERE a.SPromoID=?  AND a.VipGrade=? 
                            ORDER BY ConditionQuantity DESC
                        ";

                    // 参数1
                    System.Data.Common.DbParameter par1 = fact.CreateParameter();
                    // The "?" placeholders are positional, so spromoID must be added before
                    // vipGrade.
                    par1.Value = spromoID;
                    cmd.Parameters.Add(par1);

                    // 参数2
                    System.Data.Common.DbParameter par2 = fact.CreateParameter();
                    par2.Value = vipGrade;
                    cmd.Parameters.Add(par2);


                    cmd.CommandText = sSQL;


                    var da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    var resultdata = new System.Data.DataSet();
                    da.Fill(resultdata);
                    dtSpromo = resultdata.Tables[0];
                    // A grade with no tier rows for this promotion gets no discount.
                    if (!(dtSpromo.Rows.Count > 0))
                    {
                        var dtMemory = ds.Tables["Detail"];
                        return ds;
                    }
                }


                // Tier choice example: tiers 5, 3 and 2 with four condition rows skip 5 and stop
                // at 3. That sets conditionCnt to 3 and takes that tier's Discount and Surcharge.
                int detailCnt = dtDetail.Select("_IsCondition=1").Length;

                decimal discount = 0.0M;
                decimal surcharge = 0.0M;
                bool hasCondition = false;
                int conditionCnt = 0;

                foreach (DataRow dr in dtSpromo.Rows)
                {
                    int cnt = Torvoza.Core.ConvertService.ConvertToInt(dr["ConditionQuantity"]);
                    decimal sur = Torvoza.Core.ConvertService.ConvertToDecimal(dr["Surcharge"]);
                    decimal dis = Torvoza.Core.ConvertService.ConvertToDecimal(dr["Discount"]);

                    if (detailCnt >= cnt)
                    {
                        hasCondition = true;
                        discount = dis;
                        surcharge = sur;
                        conditionCnt = cnt;
                        break;
                    }
                }

                // Fewer condition rows than the smallest tier means no tier applies.
                if (!hasCondition)
                {
                    var dtMemory1 = ds.Tables["Detail"];
                    return ds;
                }

                bool isPriceType = (SPromoEx.GetPropValue(spromoID, "PriceType") == "1");
                bool isSuitType = (SPromoEx.GetPropValue(spromoID, "SuitType") == "1");

                //找内容项，并打折
                dtDetail.DefaultView.RowFilter = "_IsContent=1";

                // The default view is filtered to content rows (_IsContent=1). The first
                // conditionCnt of them, in view order, are discounted. With conditionCnt 3 but
                // only two content rows, the loop stops after two.
                for (var c = 0; c < conditionCnt; c++)
                {
                    if ((c + 1) > dtDetail.DefaultView.Count)
                    {
                        break;
                    }
                    DataRowView drv = dtDetail.DefaultView[c];
                    DataRow dr2 = drv.Row;

                    SPromoEx.UpdateSaleStatus(spromoID, dr2);

                    // When SuitType is not "1", the row at position c+1 takes the Discount of the
                    // tier whose ConditionQuantity equals that position. Example: tiers 1→0.9 and
                    // 2→0.8 give 0.9 then 0.8, and a third row, with no tier 3, keeps its own
                    // Discount.
                    if (!isSuitType)
                        discount = GetNotSuitTypeDiscount(dtSpromo, dr2, c + 1);

                    if (isPriceType)
                    {
                        // PriceType "1" sets a price instead of a rate, e.g. UnitPrice 50 ×
                        // discount 0.8 gives RetailPriceUP 40. CalByDiscountPrice then works from
                        // that price, while the other branch writes the rate and uses
                        // CalByDiscount.
                        dr2["RetailPriceUP"] = Torvoza.Core.ConvertService.ConvertToDecimal(dr2["UnitPrice"]) * discount;
                        SPromoEx.CalByDiscountPrice(dr2, discountDigit, discountPriceType);
                    }
                    else
                    {
                        dr2["Discount"] = discount;
                        SPromoEx.CalByDiscount(dr2, discountDigit, discountPriceType);
                    }

                    // Commits the edits made through this row view.
                    drv.EndEdit();
                }

                DataRow[] drsSale;
                int no;

                //满赠如果用原价卖，那么须把此单内的内容商品拆开另外结算
                if (isPriceType)
                {
                    //把内容项的原价加上
                    drsSale = dtDetail.Select("(NOT lSale LIKE '促销%') AND _IsCondition=1");
                    // Only condition rows whose lSale does not begin with 促销 are taken. Each gets
                    // Amount = UnitPrice, and the loop stops once conditionCnt rows are done;
                    // conditionCnt is at least 1 because CheckSPromoEx required a positive minimum
                    // tier.
                    no = 0;
                    foreach (DataRow dr in drsSale)
                    {
                        SPromoEx.UpdateSaleStatus(spromoID, dr);

                        dr["Amount"] = dr["UnitPrice"];
                        SPromoEx.CalByAmount(dr, discountDigit, discountPriceType);

                        no++;
                        if (no >= conditionCnt)
                        {
                            break;
                        }
                    }

                }

                var dtMemory2 = ds.Tables["Detail"];

                // The _OriDiscount column is dropped, if present, before ds goes back to the
                // caller.
                if (dtMemory2.Columns.Contains("_OriDiscount")) dtMemory2.Columns.Remove("_OriDiscount");
                return ds;
            }
        }

        /// <summary>
        /// i is the 1-based position of the content row. The tier whose ConditionQuantity equals i
        /// supplies the Discount, and the first match wins. With no such tier, the row's current
        /// Discount is returned unchanged.
        /// </summary>
        private static decimal GetNotSuitTypeDiscount(DataTable dtSpromo, DataRow drDetail, int i)
        {
            decimal discount = Torvoza.Core.ConvertService.ConvertToDecimal(drDetail["Discount"]);

            var dr = dtSpromo.Select(string.Format(@"ConditionQuantity = {0}", i));

            if (dr.Length != 0)
                discount = Torvoza.Core.ConvertService.ConvertToDecimal(dr[0]["Discount"]);

            return discount;
        }

        /// <summary>
        /// Checks, in order: card number present, VIP grade found, a positive smallest tier
        /// quantity, a birth date in range, the usage limit, then the condition goods in tbDetail.
        /// The first failing rule returns false.
        /// </summary>
        public static bool CheckSPromoEx(System.Data.Common.DbProviderFactory fact, System.Data.Common.DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            vip = (vip ?? string.Empty).Trim().ToUpper();
            if (string.IsNullOrEmpty(vip)) return false;

            DataTable dt = GenericBusiness.GetTableData("CustomerVip", "VipGrade", string.Format("AND Vip='{0}' ", vip.Replace("'", "''")));
            if (dt.Rows.Count == 0)
                return false;

            string vipGrade = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["VipGrade"]);

            int maxConditionQuantity = 0;
            //从设置中取出满赠的条件的最小值
            using (var cmd = cnn.CreateCommand())
            {
                // maxConditionQuantity actually holds the smallest tier quantity for this
                // promotion and grade. It must be positive or the promotion does not apply.
                string cmdText = @"SELECT MIN(ConditionQuantity)
                            FROM SPromoExSpType20 a
                            WHERE a.SPromoID=?  AND a.VipGrade=? 
                            ORDER BY ConditionQuantity DESC
                        ";
                cmd.CommandText = cmdText;

                // 参数1
                System.Data.Common.DbParameter par1 = fact.CreateParameter();
                par1.Value = spromoID;
                cmd.Parameters.Add(par1);

                // 参数2
                System.Data.Common.DbParameter par2 = fact.CreateParameter();
                par2.Value = vipGrade;
                cmd.Parameters.Add(par2);

                maxConditionQuantity = Torvoza.Core.ConvertService.ConvertToInt(cmd.ExecuteScalar());

                if (!(maxConditionQuantity > 0))
                    return false;
            }

            // These defaults only survive if no birth date matches, and in that case the method
            // returns false before using them.
            DateTime birthDate = DateTime.Today;
            int lDay = -1;

            DateTime today = DateTime.Today;
            DateTime beginDate = DateTime.Today;
            DateTime endDate = DateTime.Today;

            // 取得会员生日
            DataTable birthDateList = GetBirthDateList(fact, cnn, vip);

            //生日赠送类型如下：
            //1-本天
            //2-本月
            //3-前后N天

            string sBirthdayType = Torvoza.Core.ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();

            bool hasBirthDate = false;

            // BirthdayType is "day", "month" or a number N meaning N days either side. Member and
            // child birth dates are tried in turn; the first to match fixes beginDate and endDate,
            // which later bound the usage count.
            foreach (DataRow dr in birthDateList.Rows)
            {
                birthDate = Torvoza.Core.ConvertService.ConvertToDateTime(dr[0]);

                switch (sBirthdayType)
                {
                    // "day" matches only on the exact month and day, so the window is today alone.
                    case "day":
                        if (today.Month != birthDate.Month || today.Day != birthDate.Day)
                            continue;
                        hasBirthDate = true;
                        beginDate = new DateTime(today.Year, birthDate.Month, birthDate.Day);
                        endDate = beginDate;
                        break;
                    // "month" covers the whole birth month, e.g. an April birthday gives 1 to 30
                    // April.
                    case "month":
                        if (today.Month != birthDate.Month)
                            continue;
                        hasBirthDate = true;
                        beginDate = new DateTime(today.Year, birthDate.Month, 1);
                        endDate = beginDate.AddMonths(1).AddDays(-1);
                        break;
                    default:
                        // A BirthdayType that converts to 0 makes every birth date fail.
                        lDay = Torvoza.Core.ConvertService.ConvertToInt(sBirthdayType);
                        if (lDay == 0) continue;

                        //今年为非闰年
                        if (
                            (birthDate.Month == 2
                                && birthDate.Day == 29
                                && (today.Year % 400 != 0 && (today.Year % 4 != 0 || today.Year % 100 == 0))
                            )
                        )
                        {
                            // A 29 February birthday cannot be built in a non-leap year, so the
                            // window centres on 28 February and widens by one day on each side.
                            // With N = 3 it runs from four days before to four days after 28
                            // February.
                            var stemp = new DateTime(today.Year, birthDate.Month, 28);
                            beginDate = stemp.AddDays(-lDay - 1);
                            endDate = stemp.AddDays(lDay + 1);
                        }
                        else
                        {
                            // Other birthdays give a window of N days either side of this year's
                            // birthday.
                            var stemp2 = new DateTime(today.Year, birthDate.Month, birthDate.Day);
                            beginDate = stemp2.AddDays(-lDay);
                            endDate = stemp2.AddDays(lDay);
                        }

                        // Outside the window, the next birth date is tried.
                        if (today < beginDate || today > endDate)
                            continue;

                        hasBirthDate = true;

                        break;
                }

                if (hasBirthDate)
                    break;
            }

            if (!hasBirthDate)
                return false;


            // BuyTimes sets the limit, with BirthDayBillCount as the fallback when it is 0. A
            // limit of 0 means no limit. With a limit of 2, two earlier uses in the window reject
            // the sale and one allows it.
            int nAllowTimes = Torvoza.Core.ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BuyTimes"));


            if (nAllowTimes == 0)
            {
                nAllowTimes = Torvoza.Core.ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BirthDayBillCount"));
            }

            if (nAllowTimes >= 1)
            {
                int times = GetCheckTimes(fact, cnn, spromoID, vip, beginDate, endDate);

                // -1 means the usage counter could not be loaded, which counts as failure.
                if (times <= -1) return false;

                if (nAllowTimes <= times) return false;
            }

            bool hasChecked = false;
            int num = 0;
            var toCheckConditionIdList = new List<string>();
            // The final answer comes from the condition-goods check against the copied detail
            // table. Its out values are not used here.
            return SPromoEx.CheckConditionGoods(fact, cnn, spromoID, tbDetail, ref toCheckConditionIdList, out num, out hasChecked);
        }

        /// <summary>
        /// Loads the counter type by assembly-qualified name and builds it with its parameterless
        /// constructor. It calls GetCheckCountEx by reflection with the shared connection and the
        /// birthday window, and returns -1 when the type cannot be resolved.
        /// </summary>
        public static int GetCheckTimes(System.Data.Common.DbProviderFactory fact, System.Data.Common.DbConnection cnn, string spromoID, string vip, DateTime beginDate, DateTime endDate)
        {

            var type = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
            if (type == null)
                return -1;

            var obj = Activator.CreateInstance(type);
            if (obj == null)
                return -1;

            var method = type.GetMethod("GetCheckCountEx");

            return Torvoza.Core.ConvertService.ConvertToInt(method.Invoke(obj, new object[] { fact, cnn, spromoID, vip, beginDate, endDate }));
        }


        /// <summary>
        /// 获取会员生日
        /// </summary>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static DateTime GetBirthDate(System.Data.Common.DbProviderFactory fact, System.Data.Common.DbConnection cnn, string vip)
        {
            // Returns the member's own BirthDate as one scalar converted to DateTime; children are
            // not included.
            using (var cmd = cnn.CreateCommand())
            {
                string cmdText = "SELECT BirthDate FROM CustomerVip WHERE [CustomerVip].Vip=?";
                cmd.CommandText = cmdText;

                // 参数1
                System.Data.Common.DbParameter par1 = fact.CreateParameter();
                par1.Value = vip;
                cmd.Parameters.Add(par1);

                return Torvoza.Core.ConvertService.ConvertToDateTime(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// UNION ALL joins the member's BirthDate with each child's BirthDay and keeps duplicates.
        /// Dates not after the fixed cutoff in the query are excluded. The card number is added
        /// twice, once per positional placeholder.
        /// </summary>
        public static DataTable GetBirthDateList(System.Data.Common.DbProviderFactory fact, System.Data.Common.DbConnection cnn, string vip)
        {
            DataTable result;
            var sb = new StringBuilder();

            using (var cmd = cnn.CreateCommand())
            {
                sb.Clear();
                sb.AppendLine("SELECT BirthDate FROM CustomerVip ");
                sb.AppendLine("WHERE Vip=?");
                sb.AppendLine("AND BirthDate >'1900-01-01 00:00:00' ");

                sb.AppendLine("UNION ALL ");

                sb.AppendLine("SELECT BirthDay FROM CustomerVipChildRen WHERE Vip=?");
                sb.AppendLine("AND BirthDay >'1900-01-01 00:00:00' ");


                System.Data.Common.DbParameter par1 = fact.CreateParameter();
                par1.Value = vip;
                cmd.Parameters.Add(par1);

                System.Data.Common.DbParameter par2 = fact.CreateParameter();
                par2.Value = vip;
                cmd.Parameters.Add(par2);

                cmd.CommandText = sb.ToString();
                var da = fact.CreateDataAdapter();
                da.SelectCommand = cmd;
                var ds = new System.Data.DataSet();
                da.Fill(ds);
                result = ds.Tables[0];
            }

            return result;
        }
    }
}
