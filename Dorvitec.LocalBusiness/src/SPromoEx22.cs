/*
 * Applies a "several items for one price" promotion to a sale held in a DataSet, changing the
 * caller's tables in place and returning the same DataSet. ExecSPromoEx writes the Detail rows to
 * a temporary database table and calls CheckSPromoEx, which runs the VIP birthday and bill-limit
 * checks and compares the qualifying quantity with the smallest tier. An optional ICheckSPromoEx
 * plugin then runs, and ExecSPromoEx picks the matching tiers from SPromoExSpType22. The resulting
 * amount is either added as a coupon to TokenCoil and TokenCoilDetail or spread over the promoted
 * rows' Amount, with SetDividedPrice pushing any shortfall back onto earlier rows.
 * GetBirthDateList and GetNotDealedCheckCount supply the birthdays and local unprocessed bill
 * counts that the checks use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
using System.Data.SqlClient;
using System.Reflection;
using PluginManager;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 主题秀类型：多件一价
    /// </summary>
    public class SPromoEx22
    {
        /// <summary>
        /// 拼返回明细
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="ds"></param>
        /// <param name="vip"></param>
        /// <param name="loopExec">循环执行(若条件满足多次,则多次执行)</param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(
            string spromoID
            , DataSet ds
            , string vip
            , bool loopExec
            , int discountDigit
            , int discountPriceType
            , out decimal discountAmount)
        {
            // ds must already hold Detail and TokenCoil; later steps read Quantity, Amount,
            // UnitPrice, lSale, _IsCondition and _IsContent from Detail.
            DataTable dtTbDetail = ds.Tables["Detail"];
            DataTable dtTokenCoil = ds.Tables["TokenCoil"];
            DataTable dtTokenDetail = null;
            // TokenCoilDetail is created once per DataSet, with TokenCoil's columns and no rows.
            // Copy adds a separate instance, so the next statement re-reads the table that
            // actually sits in ds.
            if (!ds.Tables.Contains("TokenCoilDetail"))
            {
                dtTokenDetail = dtTokenCoil.Clone();
                dtTokenDetail.TableName = "TokenCoilDetail";
                ds.Tables.Add(dtTokenDetail.Copy());
            }
            dtTokenDetail = ds.Tables["TokenCoilDetail"];
            // No statement in this method changes this value; the promotion result is written into
            // ds instead.
            discountAmount = 0.0M;

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                //先把Detail保存为##Detail表
                string tbDetail = "##" + Guid.NewGuid().ToString("N");

                GenericBusiness gb = new GenericBusiness();
                // Copies the in-memory Detail rows into the table named by tbDetail, so that
                // CheckSPromoEx can sum quantities in SQL. The "##" prefix plus a fresh GUID gives
                // each call its own table name.
                gb.WriteTableToDB(fact, cnn, null, dtTbDetail, tbDetail, true, true);

                // If the rules fail, ds comes back without price changes; only the TokenCoilDetail
                // table may have been added.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, true)) return ds;

                #region 扩展验证
                //扩展插件
                Object o222 = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                // The hook runs only when a plugin is registered under the ICheckSPromoEx name.
                // Its outcome is not examined here, but it receives the live Detail table in
                // dicPara and can change its rows.
                if (o222 != null)
                {
                    Dictionary<string, object> dicPara = new Dictionary<string, object>();
                    dicPara.Add("Detail", dtTbDetail);
                    ICheckSPromoEx tt = (ICheckSPromoEx)o222;
                    tt.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail, vip, dicPara);
                }
                #endregion

                DataTable dt = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Tiers are sorted by ConditionQuantity descending, so both selection loops
                    // below try the largest tier first. The "?" marker is positional and is bound
                    // to the single parameter added next.
                    string sSql = @"SELECT * FROM SPromoExSpType22
                        WHERE SPromoID=?
                        ORDER BY ConditionQuantity DESC
                    ";
                    DbParameter dbparam1 = fact.CreateParameter();
                    dbparam1.Value = spromoID;
                    cmd.Parameters.Add(dbparam1);

                    cmd.CommandText = sSql;

                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;

                    DataSet dset = new DataSet();
                    da.Fill(dset);
                    dt = dset.Tables[0];

                    if (dt.Rows.Count <= 0) return ds;
                }

                // PriceType "1" makes the steps below reset row amounts to UnitPrice before any
                // discount is worked out.
                bool bPriceType = "1" == SPromoEx.GetPropValue(spromoID, "PriceType");
                int iQty = 0;


                // 计算满足条件数量
                iQty = ConvertService.ConvertToInt(dtTbDetail.Compute("SUM(Quantity)", "_IsCondition=1"));

                int iCondition = 0;
                decimal dPromoAmount = 0.0M;
                // 取条件并计算
                if (loopExec)
                {
                    foreach (DataRow rw in dt.Rows)
                    {
                        int qty = ConvertService.ConvertToInt(rw["ConditionQuantity"]);
                        decimal amount = ConvertService.ConvertToDecimal(rw["SPromoAmount"]);
                        // Greedy reuse of tiers: with tiers 5→30 and 2→10 and 9 qualifying items,
                        // 5 gives 30, then 2 twice gives 20, total 50 over 9 items. A tier with
                        // ConditionQuantity 0 or less is taken once, so the loop always ends.
                        while (iQty >= qty)
                        {
                            iCondition += qty;
                            dPromoAmount += amount;
                            iQty -= qty;
                            if (qty <= 0)
                                break;
                        }
                    }
                }
                else
                {
                    // Without loopExec only the first tier, in descending order, that fits is
                    // applied, and only once. With tiers 5→30 and 2→10 and 4 items, 5 is skipped
                    // and 2 applies, giving 10 for 2 items.
                    foreach (DataRow rw in dt.Rows)
                    {
                        int qty = ConvertService.ConvertToInt(rw["ConditionQuantity"]);
                        decimal amount = ConvertService.ConvertToDecimal(rw["SPromoAmount"]);
                        if (iQty >= qty)
                        {
                            iCondition = qty;
                            dPromoAmount = amount;
                            break;
                        }
                    }
                }
                // A zero total means no tier fitted or the matched tiers carry no amount, so the
                // sale is left as it was.
                if (dPromoAmount == 0.0M) return ds;

                // ReturnTicketType "1" returns the amount as a coupon; any other value spreads it
                // over the rows as a price reduction.
                bool bpromoType = "1" == SPromoEx.GetPropValue(spromoID, "ReturnTicketType");

                decimal totalPromoAmount = 0.0M;
                #region 清空所有返回

                // Every content row has its promotion marking cleared, and with PriceType it is
                // reset to UnitPrice. totalPromoAmount sums these amounts and becomes the
                // denominator of the proportional split further down.
                for (int i = 0; i < dtTbDetail.Rows.Count; i++)
                {
                    DataRow rw = dtTbDetail.Rows[i];
                    if (ConvertService.ConvertToBool(rw["_IsContent"]))
                    {
                        //去除行的促销信息
                        SPromoEx.UpdateSaleStatus(spromoID, rw);

                        if (bPriceType)
                        {
                            rw["Amount"] = rw["UnitPrice"];
                        }
                        totalPromoAmount += ConvertService.ConvertToDecimal(rw["Amount"]);
                    }
                }
                #endregion

                #region 打折所有满足条件的商品
                // Condition rows whose lSale does not start with '促销' are reset and recalculated
                // in table order until their quantities reach iCondition. Whole rows are taken, so
                // the last one can push sum past iCondition.
                if (bPriceType)
                {
                    DataRow[] rows = dtTbDetail.Select("(NOT lSale LIKE '促销%') AND _IsCondition=1");

                    int sum = 0;
                    foreach (DataRow rw in rows)
                    {
                        //去除行的促销信息
                        SPromoEx.UpdateSaleStatus(spromoID, rw);

                        rw["Amount"] = rw["UnitPrice"];
                        SPromoEx.CalByAmount(rw, discountDigit, discountPriceType);
                        sum += ConvertService.ConvertToInt(rw["Quantity"]);

                        if (sum >= iCondition)
                        {
                            break;
                        }
                    }
                }
                #endregion

                #region 返券
                // The coupon amount accumulates on the first TokenCoil row, which is created when
                // the table is empty, so repeated promotions add to one total. TokenCoilDetail
                // gets one row per call holding this promotion's share.
                if (bpromoType)
                {
                    DataRow rwToken = null;
                    if (dtTokenCoil.Rows.Count >= 1)
                        rwToken = dtTokenCoil.Rows[0];
                    else
                    {
                        rwToken = dtTokenCoil.NewRow();
                        dtTokenCoil.Rows.Add(rwToken);
                    }
                    rwToken["SpromoID"] = spromoID;
                    rwToken["Amount"] = ConvertService.ConvertToDecimal(rwToken["Amount"]) + dPromoAmount;

                    DataRow rwTokenDetail = dtTokenDetail.NewRow();
                    rwTokenDetail["SpromoID"] = spromoID;
                    rwTokenDetail["Amount"] = dPromoAmount;

                    dtTokenDetail.Rows.Add(rwTokenDetail);
                }
                #endregion
                else
                {// 折让
                    decimal remain = dPromoAmount;

                    if (remain > 0)
                    {
                        decimal dividedAmount = 0.0M;
                        DataView dv = dtTbDetail.DefaultView;
                        // Only content rows whose lSale starts with '促销' receive a share of the
                        // reduction, in the view's row order.
                        dv.RowFilter = "lSale LIKE '促销%' AND _IsContent=1";
                        // Each row but the last is reduced by its Amount's fraction of
                        // totalPromoAmount, and the last row takes whatever is still owed. With
                        // amounts 60 and 40, a total of 100 and a promotion of 30, the first row
                        // loses 18 and ends at 42, and the last loses 12 and ends at 28.
                        for (int i = 0; i < dv.Count; i++)
                        {
                            DataRowView rwv = dv[i];
                            decimal a = ConvertService.ConvertToDecimal(rwv["Amount"]);

                            if (i == dv.Count - 1)
                            {
                                // remain minus dividedAmount is what the earlier rows did not
                                // absorb, so the shares always add up to dPromoAmount before the
                                // clamp below.
                                a = a - remain + dividedAmount;

                                // If the last row cannot absorb the rest, it is set to 0 and the
                                // negative excess is handed to earlier rows. For example, a last
                                // row of 5 with 8 still owed gives -3, and the previous row loses
                                // 3. When the view holds one row, i is 0 and the amount stays
                                // negative.
                                if (a < 0)
                                {
                                    if (i > 0)
                                    {
                                        SetDividedPrice(a, dv, remain, dividedAmount, i, discountDigit, discountPriceType);
                                        a = 0M;
                                    }
                                }
                            }
                            else
                            {
                                decimal tmp = a / totalPromoAmount;
                                // The share is first passed through Common.ConvertToDecimal with
                                // discountPriceType, then rounded to discountDigit places half
                                // away from zero; -1 skips the rounding. At 2 digits, 2.345
                                // becomes 2.35.
                                decimal da = Common.ConvertToDecimal(discountPriceType, tmp * remain);
                                if (discountDigit != -1)
                                    da = Math.Round(da, discountDigit, MidpointRounding.AwayFromZero);

                                dividedAmount += da;
                                a -= da;
                            }
                            // CalByAmount recomputes the row's other values from the new Amount,
                            // and EndEdit commits the DataRowView edit.
                            rwv["Amount"] = a;
                            SPromoEx.CalByAmount(rwv.Row, discountDigit, discountPriceType);
                            rwv.EndEdit();
                        }
                    }
                }

                return ds;
            }
        }

        /// <summary>
        /// 设置拆分折扣价格
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="dvDetail"></param>
        /// <param name="dAmount"></param>
        /// <param name="dividedAmount"></param>
        /// <param name="i"></param>
        private static void SetDividedPrice(decimal amount, DataView dvDetail, decimal dAmount, decimal dividedAmount, int i, int discountDigit, int discountPriceType)
        {
            // Walks backwards from row i, adding the negative excess to row i-1. If that row would
            // drop below zero, it is set to 0 and the remaining deficit moves on to the row before
            // it. For example, an excess of -10 against a row of 6 sets that row to 0 and carries
            // -4 further back. At row 0 any leftover is dropped. dAmount and dividedAmount are
            // only passed along.
            decimal a = amount;
            if (a < 0)
            {
                if (i > 0)
                {
                    DataRowView rwv = dvDetail[i - 1];
                    decimal tmp = ConvertService.ConvertToDecimal(rwv["Amount"]) + a;
                    if (tmp >= 0)
                    {
                        rwv["Amount"] = ConvertService.ConvertToDecimal(rwv["Amount"]) + a;
                        SPromoEx.CalByAmount(rwv.Row, discountDigit, discountPriceType);
                        rwv.EndEdit();
                    }
                    else
                    {
                        rwv["Amount"] = 0;
                        SPromoEx.CalByAmount(rwv.Row, discountDigit, discountPriceType);
                        rwv.EndEdit();

                        SetDividedPrice(tmp, dvDetail, dAmount, dividedAmount, i - 1, discountDigit, discountPriceType);
                    }
                }
            }
        }
       /// <summary>
       /// Delegates with useDiscountPrice set to false; the longer overload never reads that flag.
       /// </summary>
       public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            return CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, false);
        }
        /// <summary>
        /// Returns false when a VIP birthday or bill-limit rule fails. Otherwise it returns whether
        /// the qualifying quantity in tbDetail reaches the smallest tier. A null or empty vip skips
        /// all VIP rules.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip, bool useDiscountPrice)
        {
            bool bVip = !string.IsNullOrEmpty(vip);
            DateTime dtNow = DateTime.Today;
            #region 促销规则验证
            if (bVip)
            {
                // ----生日验证

                bool bCheckMonth = false;
                bool bCheckDay = false;
                // Only "day" or "month", trimmed and case-insensitive, switches the birthday rule
                // on; any other value skips it.
                string birthdayType = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();
                switch (birthdayType)
                {
                    case "day":
                        bCheckDay = true;
                        break;
                    case "month":
                        bCheckMonth = true;
                        break;
                }

                if (bCheckMonth || bCheckDay)
                {
                    DateTime dtNow1 = DateTime.Today;

                    DateTime dt3, dt4;
                    // Both the member's birth date and the children's dates count, and the first
                    // one that matches passes the rule.
                    DataTable dt = GetBirthDateList(fact, cnn, vip);
                    DateTime birth;
                    bool bBirth = false; ;
                    foreach (DataRow rw in dt.Rows)
                    {
                        birth = ConvertService.ConvertToDateTime(rw[0]);
                        switch (birthdayType)
                        {
                            case "day":
                                // "day" needs today's month and day to equal the birth date, while
                                // "month" needs only the month. A birth date in March passes
                                // "month" on any day of March but "day" only on that one day.
                                if (dtNow1.Month != birth.Month || dtNow1.Day != birth.Day) continue;

                                dt3 = new DateTime(dtNow1.Year, birth.Month, birth.Day);
                                dt4 = dt3;

                                bBirth = true;
                                break;
                            case "month":
                                if (dtNow1.Month != birth.Month) continue;

                                dt3 = new DateTime(dtNow1.Year, birth.Month, 1);
                                dt4 = dt3.AddMonths(1).AddDays(-1);
                                bBirth = true;
                                break;
                            default:

                                bBirth = true;
                                break;
                        }
                        if (bBirth) break;
                    }
                    // With no matching birthday, including when no birth dates are recorded, the
                    // promotion does not apply.
                    if (!bBirth)
                        return false;
                }

                // ---限额验证
                int CheckCount = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BillCount"));
                // BillCount above zero caps how many bills may use the promotion. Under the "day"
                // rule the count covers today's bills for this card in the local database, and
                // reaching the cap rejects the sale.
                if (CheckCount > 0 && !string.IsNullOrEmpty(vip))
                {
                    if (bCheckDay)
                    {
                        using (DbCommand cmd = cnn.CreateCommand())
                        {
                            // Today's date is put into the text as 'yyyy-MM-dd 00:00:00', so
                            // CheckDate must hold that exact value to match. spromoID and vip are
                            // bound to the two "?" markers in the order they are added.
                            string sSql = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=? 
                                                AND EXISTS(SELECT 1 FROM LocalCheck b
                                                            WHERE b.CheckID=A.CheckID AND b.CheckDate='{0}' AND b.Vip_Card=? )
                        ",
       dtNow.ToString("yyyy-MM-dd 00:00:00"));

                            DbParameter dbparam0 = fact.CreateParameter();
                            dbparam0.Value = spromoID;
                            cmd.Parameters.Add(dbparam0);

                            DbParameter dbparam1 = fact.CreateParameter();
                            dbparam1.Value = vip;
                            cmd.Parameters.Add(dbparam1);

                            cmd.CommandText = sSql;

                            int ckCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());

                            if (CheckCount <= ckCount) return false;

                        }
                    }
                    else
                    {
                        #region 提取线上未提交验证
                        // For the "month" rule, or no birthday rule, the count comes from a
                        // separate online assembly that is loaded by name. If that type cannot be
                        // loaded or created, the check fails.
                        Type t = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
                        if (t == null)
                        {
                            return false;
                        }
                        object o = Activator.CreateInstance(t);
                        if (o == null)
                        {
                            return false;
                        }
                        MethodInfo mi = t.GetMethod("GetCheckCount");
                        #region 线上已提验证
                        // GetCheckCount is called by reflection with the arguments spromoID, vip,
                        // today, true and false, and its result is converted to an int.
                        int ckCount = ConvertService.ConvertToInt(mi.Invoke(o, new object[]
                        {
                            spromoID
                            ,vip
                            ,dtNow
                            ,true
                            ,false
                        }));
                        #endregion

                        #region 线上未提验证
                        // Adds the local bills not yet processed in the current month, because
                        // bDay is false.
                        ckCount += GetNotDealedCheckCount(fact, cnn, spromoID, vip, dtNow, true, false);
                        #endregion

                  
                        if (CheckCount <= ckCount) return false;
                        #endregion                    
                    }
                }
            }
            #endregion


            #region 满足数量统计

            // tbDetail must already exist on this connection, as ExecSPromoEx ensures by writing
            // it first. The name is placed inside brackets in the SQL text.
            int iQty = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sSql = "SELECT SUM(Quantity) FROM [{0}] WHERE _IsCondition=1";

                cmd.CommandText = string.Format(sSql, tbDetail);
                iQty = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            #endregion


            int iMinCondition = 0;
            #region 提最小的数量条件

            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sSql = @"SELECT MIN(ConditionQuantity) FROM SPromoExSpType22 WHERE SPromoID=?";
                cmd.CommandText = sSql;

                DbParameter dbparam1 = fact.CreateParameter();
                dbparam1.Value = spromoID;
                cmd.Parameters.Add(dbparam1);

                iMinCondition = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            #endregion

            // With tiers of 2 and 5 and 3 qualifying items, the minimum is 2, so the check passes.
            return iMinCondition <= iQty;
        }

        /// <summary>
        /// 查找所有会员生日记录
        /// </summary>
        /// <param name="cnn"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static DataTable GetBirthDateList(DbProviderFactory fact, DbConnection cnn, string vip)
        {
            // Returns one column of birth dates: the member's own from CustomerVip and the
            // children's from CustomerVipChildRen, skipping dates not after 1900-01-01. Each "?"
            // is positional, so vip is bound twice.
            DataTable dt;
            StringBuilder tableInfo = new StringBuilder();
            using (DbCommand cmd = cnn.CreateCommand())
            {
                #region SQLCMD
                tableInfo.Clear();
                tableInfo.AppendLine("SELECT BirthDate FROM CustomerVip ");
                tableInfo.AppendLine("WHERE Vip=?");
                tableInfo.AppendLine("AND BirthDate >'1900-01-01 00:00:00' ");

                tableInfo.AppendLine("UNION ALL ");
                tableInfo.AppendLine("SELECT BirthDay FROM CustomerVipChildRen WHERE Vip=?");
                tableInfo.AppendLine("AND BirthDay >'1900-01-01 00:00:00' ");
                #endregion

                DbParameter dbparam1 = fact.CreateParameter();
                dbparam1.Value = vip;
                cmd.Parameters.Add(dbparam1);
                DbParameter dbparam2 = fact.CreateParameter();
                dbparam2.Value = vip;
                cmd.Parameters.Add(dbparam2);

                cmd.CommandText = tableInfo.ToString();

                DbDataAdapter da = fact.CreateDataAdapter();
                da.SelectCommand = cmd;

                DataSet dset = new DataSet();
                da.Fill(dset);
                dt = dset.Tables[0];

            }
            return dt;
        }


        /// <summary>
        /// 取未提交列表
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="vip"></param>
        /// <param name="date"></param>
        /// <param name="bMonth"></param>
        /// <param name="bDay"></param>
        /// <returns></returns>
        public static int GetNotDealedCheckCount(DbProviderFactory fact, DbConnection cnn, string spromoID, string vip, DateTime date, bool bMonth, bool bDay)
        {
            // Counts the promotion's bills for this card that are marked Dealed NULL or 0. bDay
            // matches one exact date; otherwise CheckDate is prefix-matched against the 'yyyy-MM-'
            // text, which covers the whole month of date. bMonth is not read.
            if (bDay)
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sSql = string.Format(
                        @"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate='{0}' AND Vip_Card=? )
                        "
                        , date.ToString("yyyy-MM-dd 00:00:00"));

                    DbParameter dbparam0 = fact.CreateParameter();
                    dbparam0.Value = spromoID;
                    cmd.Parameters.Add(dbparam0);

                    DbParameter dbparam1 = fact.CreateParameter();
                    dbparam1.Value = vip;
                    cmd.Parameters.Add(dbparam1);

                    cmd.CommandText = sSql;

                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }

            }
            else
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sSql = string.Format(
                                    @"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate LIKE '{0}%' AND Vip_Card=? )
                        "
                        , date.ToString("yyyy-MM-"));

                    DbParameter dbparam0 = fact.CreateParameter();
                    dbparam0.Value = spromoID;
                    cmd.Parameters.Add(dbparam0);

                    DbParameter dbparam1 = fact.CreateParameter();
                    dbparam1.Value = vip;
                    cmd.Parameters.Add(dbparam1);

                    cmd.CommandText = sSql;

                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
            }
        }
    }
}
