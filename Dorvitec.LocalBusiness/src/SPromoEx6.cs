/*
 * Applies a tiered spend-threshold promotion to a sale's detail rows. ExecSPromoEx writes the
 * Detail table to a temporary database table, asks CheckSPromoEx whether the promotion applies,
 * and lets an optional plugin run. It then reads the promotion's tiers from SPromoExSpType6 and
 * works out a reward from the qualifying total. The reward is either recorded as a voucher in
 * TokenCoil/TokenCoilDetail, with any surcharge spread onto promotional rows, or taken off those
 * rows as a net discount. GetBirthDateList supplies the VIP birth dates that CheckSPromoEx uses
 * for its birthday rule.
 */
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using PluginManager;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx6
    {
        /// <summary>
        /// Mutates ds in place and returns the same instance, including on every early exit; ds
        /// must contain "Detail" and "TokenCoil" tables. loopExec chooses between applying tiers
        /// repeatedly or only the first tier met, and a discountDigit of -1 disables rounding of
        /// the spread shares.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            DataTable tbDetail = ds.Tables["Detail"];
            DataTable tbTokenCoil = ds.Tables["TokenCoil"];
            DataTable tbTokenCoilDetail = null;
            if (!ds.Tables.Contains("TokenCoilDetail"))
            {
                tbTokenCoilDetail = tbTokenCoil.Clone();
                tbTokenCoilDetail.TableName = "TokenCoilDetail";
                ds.Tables.Add(tbTokenCoilDetail.Copy());
            }
            tbTokenCoilDetail = ds.Tables["TokenCoilDetail"];
            discountAmount = .0m;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // The GUID in "N" format gives a unique hyphen-free name, so concurrent calls
                // write to separate tables; CheckSPromoEx and the plugin query the detail rows
                // under this name.
                string tbname = "##" + System.Guid.NewGuid().ToString("N");
                GenericBusiness biz = new GenericBusiness();
                biz.WriteTableToDB(fact, cnn, null, tbDetail, tbname, true, true);
                // Passes useDiscountPrice as true, so CheckSPromoEx never totals by RetailPrice
                // here; an ineligible promotion leaves ds untouched.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbname, vip, true))
                    return ds;
                // The plugin runs after the eligibility check and before tiers are read, receiving
                // the in-memory Detail table under the "Detail" key, so any row changes it makes
                // feed the total computed below.
                var plugin = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                if (plugin != null)
                {
                    Dictionary<string, object> objs = new Dictionary<string, object>();
                    objs.Add("Detail", tbDetail);
                    ICheckSPromoEx item = (ICheckSPromoEx)plugin;
                    item.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbname, vip, objs);
                }
                DataTable tbSpType = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Tiers come back largest ConditionAmount first, which both loops below rely
                    // on; the positional "?" is bound to spromoID. With no tiers the method
                    // returns before any row is changed.
                    string cmdText = @"SELECT * FROM SPromoExSpType6
                        WHERE SPromoID=? 
                        ORDER BY ConditionAmount DESC
                    ";
                    DbParameter p = fact.CreateParameter();
                    p.Value = spromoID;
                    cmd.Parameters.Add(p);
                    cmd.CommandText = cmdText;
                    DbDataAdapter _da = fact.CreateDataAdapter();
                    _da.SelectCommand = cmd;
                    DataSet _ds = new DataSet();
                    _da.Fill(_ds);
                    tbSpType = _ds.Tables[0];
                    if (tbSpType.Rows.Count <= 0)
                        return ds;
                }
                // PriceType "1" totals UnitPrice, otherwise Amount, in both cases only over rows
                // whose _IsCondition is 1.
                bool rsPriceType = SPromoEx.GetPropValue(spromoID, "PriceType") == "1";
                decimal totalAmount = .0m;
                if (rsPriceType)
                {
                    totalAmount = ConvertService.ConvertToDecimal(tbDetail.Compute("SUM(UnitPrice)", "_IsCondition=1"));
                }
                else
                {
                    totalAmount = ConvertService.ConvertToDecimal(tbDetail.Compute("SUM(Amount)", "_IsCondition=1"));
                }
                decimal qualified = .0m;
                decimal spromoAmount = .0m;
                decimal surchargeAmount = .0m;
                // Repeated mode takes each tier as many times as the remaining total allows.
                // Example: tiers 300 (reward 50) and 100 (reward 10) with a total of 750 apply 300
                // twice and 100 once, giving reward 110 with 50 left over. The break on a
                // non-positive condition stops an endless loop, since subtracting zero or less
                // never lowers the total.
                if (loopExec)
                {
                    foreach (DataRow dr in tbSpType.Rows)
                    {
                        decimal conditionAmount = ConvertService.ConvertToDecimal(dr["ConditionAmount"]);
                        decimal surcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                        decimal spa = ConvertService.ConvertToDecimal(dr["SPromoAmount"]);
                        while (totalAmount >= conditionAmount)
                        {
                            qualified += conditionAmount;
                            spromoAmount += spa;
                            surchargeAmount += surcharge;
                            totalAmount -= conditionAmount;
                            if (conditionAmount <= .0m)
                                break;
                        }
                    }
                }
                else
                {
                    // Single mode keeps only the first tier met, which is the largest because of
                    // the sort order. Example: a total of 250 against tiers 300 and 100 picks the
                    // 100 tier.
                    foreach (DataRow dr in tbSpType.Rows)
                    {
                        decimal conditionAmount = ConvertService.ConvertToDecimal(dr["ConditionAmount"]);
                        decimal surcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                        decimal spa = ConvertService.ConvertToDecimal(dr["SPromoAmount"]);
                        if (totalAmount >= conditionAmount)
                        {
                            qualified = conditionAmount;
                            spromoAmount = spa;
                            surchargeAmount = surcharge;
                            break;
                        }
                    }
                }
                // A zero reward means no tier qualified or the tier grants nothing, so no row is
                // marked or changed.
                if (spromoAmount == .0m)
                    return ds;
                bool rsRetTicket = SPromoEx.GetPropValue(spromoID, "ReturnTicketType") == "1";
                decimal bufSpRate = .0m;
                // Each _IsContent row gets its sale status updated. Under PriceType "1", UnitPrice
                // is first kept in RetailPriceUP before the discount-price recalculation.
                // bufSpRate sums the resulting Amounts and becomes the denominator for the
                // proportional shares below.
                for (int i = 0; i < tbDetail.Rows.Count; i++)
                {
                    DataRow dr = tbDetail.Rows[i];
                    if (ConvertService.ConvertToBool(dr["_IsContent"]))
                    {
                        SPromoEx.UpdateSaleStatus(spromoID, dr);
                        if (rsPriceType)
                        {
                            dr["RetailPriceUP"] = dr["UnitPrice"];
                            SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                        }
                        bufSpRate += ConvertService.ConvertToDecimal(dr["Amount"]);
                    }
                }
                // In voucher mode the reward is not taken off prices. The first TokenCoil row,
                // created if the table is empty, accumulates the Amount across promotions, while
                // one TokenCoilDetail row per call records this promotion's own reward.
                if (rsRetTicket)
                {
                    DataRow tokenCoil = null;
                    if (tbTokenCoil.Rows.Count < 1)
                    {
                        tokenCoil = tbTokenCoil.NewRow();
                        tbTokenCoil.Rows.Add(tokenCoil);
                    }
                    else
                        tokenCoil = tbTokenCoil.Rows[0];
                    tokenCoil["SpromoID"] = spromoID;
                    tokenCoil["Amount"] = ConvertService.ConvertToDecimal(tokenCoil["Amount"]) + spromoAmount;
                    DataRow tokenDetail = tbTokenCoilDetail.NewRow();
                    tokenDetail["SpromoID"] = spromoID;
                    tokenDetail["Amount"] = spromoAmount;
                    tbTokenCoilDetail.Rows.Add(tokenDetail);
                    // The surcharge is added onto the filtered rows in proportion to Amount /
                    // bufSpRate. Each share is rounded away from zero to discountDigit and then
                    // passed through Common.ConvertToDecimal with the price type. The last row
                    // takes whatever remains, so the added amounts sum exactly to surchargeAmount.
                    // Example: a surcharge of 10 with rows of 30, 30 and 40, bufSpRate 100 and
                    // zero digits gives 3, 3, then 10 - 6 = 4.
                    if (surchargeAmount != .0m)
                    {
                        decimal _surchargeSurplus = surchargeAmount;
                        decimal subCharge = decimal.Zero;
                        DataView dv = tbDetail.DefaultView;
                        // The filter selects content rows with a positive Amount whose lSale
                        // begins with the literal prefix. It is set on the table's shared
                        // DefaultView, so other users of that view see the filter too.
                        dv.RowFilter = "lSale LIKE '促销%' AND _IsContent=1 AND Amount >0 ";
                        for (int i = 0; i < dv.Count; i++)
                        {
                            DataRowView drv = dv[i];
                            decimal amount = ConvertService.ConvertToDecimal(drv["Amount"]);
                            if (i == dv.Count - 1)
                            {
                                drv["Amount"] = amount + (_surchargeSurplus - subCharge);
                            }
                            else
                            {
                                decimal rate = amount / bufSpRate;
                                decimal share = rate * surchargeAmount;
                                if (discountDigit != -1)
                                    share = Math.Round(share, discountDigit, MidpointRounding.AwayFromZero);
                                share = Common.ConvertToDecimal(discountPriceType, share);
                                subCharge += share;
                                drv["Amount"] = amount + share;
                            }
                            // CalByAmount recomputes the row's dependent fields from the new
                            // Amount, and EndEdit then commits the edit made through the row view.
                            SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                            drv.EndEdit();
                        }
                    }
                }
                else
                {
                    // Outside voucher mode the surcharge is netted against the reward, and only a
                    // positive balance is spread as a price reduction.
                    decimal amountBalance = spromoAmount - surchargeAmount;
                    if (amountBalance > decimal.Zero)
                    {
                        decimal subAmount = .0m;
                        DataView dv = tbDetail.DefaultView;
                        dv.RowFilter = "lSale LIKE '促销%' AND _IsContent=1 AND Amount >0 ";
                        // Example: a balance of 15 over rows of 60 and 40 with bufSpRate 100 takes
                        // 9 off the first row, and the last row becomes 40 - 15 + 9 = 34. The
                        // total reduction is exactly 15, with rounding drift absorbed by the last
                        // row.
                        for (int i = 0; i < dv.Count; i++)
                        {
                            DataRowView drv = dv[i];
                            decimal amount = ConvertService.ConvertToDecimal(drv["Amount"]);
                            if (i == dv.Count - 1)
                            {
                                amount = amount - amountBalance + subAmount;
                            }
                            else
                            {
                                // A zero bufSpRate gives every non-last row a zero share, so the
                                // whole balance falls on the last row.
                                decimal rate = (bufSpRate == decimal.Zero ? decimal.Zero : amount / bufSpRate);
                                decimal share = ConvertService.ConvertToDecimal(rate * amountBalance);
                                if (discountDigit != -1)
                                    share = Math.Round(share, discountDigit, MidpointRounding.AwayFromZero);
                                share = Common.ConvertToDecimal(discountPriceType, share);
                                subAmount += share;
                                amount -= share;
                            }
                            drv["Amount"] = amount;
                            SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                            drv.EndEdit();
                        }
                    }
                }
            }
            return ds;
        }

        /// <summary>
        /// Convenience overload that passes false for useDiscountPrice, allowing the RetailPrice
        /// total when the VIP flag is set.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            return CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, false);
        }

        /// <summary>
        /// Returns false when a VIP birthday rule is configured and no birth date matches.
        /// Otherwise it returns whether the detail total reaches the smallest tier threshold.
        /// tbDetail is the name of the temporary table written by the caller, not a DataTable.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip, bool useDiscountPrice)
        {
            bool hasVip = !String.IsNullOrEmpty(vip);
            if (hasVip)
            {
                bool isMonth = false;
                bool isDay = false;
                // Only the values "month" and "day", after trimming and lower-casing, trigger the
                // birthday check; any other value lets VIP sales through without it.
                string birthdayType = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();
                switch (birthdayType)
                {
                    case "month":
                        isMonth = true;
                        break;
                    case "day":
                        isDay = true;
                        break;
                }
                if (isMonth || isDay)
                {
                    DateTime now = System.DateTime.Today;
                    DataTable dt = GetBirthDateList(fact, cnn, vip);
                    DateTime _bd;
                    bool _cd = false;
                    // Scans the member's and children's birth dates and stops at the first match;
                    // no match returns false. Example: for a birth date of 15 March, "month"
                    // passes on any day in March, while "day" passes only on 15 March.
                    foreach (DataRow dr in dt.Rows)
                    {
                        _bd = ConvertService.ConvertToDateTime(dr[0]);
                        DateTime dtBegin;
                        DateTime dtEnd;
                        switch (birthdayType)
                        {
                            case "day":
                                if (now.Month == _bd.Month && now.Day == _bd.Day)
                                {
                                    dtBegin = new DateTime(now.Year, _bd.Month, _bd.Day);
                                    dtEnd = dtBegin;
                                    _cd = true;
                                }
                                break;
                            case "month":
                                if (now.Month == _bd.Month)
                                {
                                    dtBegin = new DateTime(now.Year, _bd.Month, 1);
                                    dtEnd = dtBegin.AddMonths(1).AddDays(-1d);
                                    _cd = true;
                                }
                                break;
                            default:
                                _cd = true;
                                break;
                        }
                        if (_cd)
                            break;
                    }
                    if (!_cd)
                        return false;
                }
            }
            // Requires a VIP, so sales without a VIP never total by RetailPrice.
            bool useRetailPriceWhenVipNotDiscount = hasVip && SPromoEx.GetPropValue(spromoID, "UseRetailPriceWhenVipNotDiscount") == "1";
            decimal totalAmoun = .0m;
            // PriceType "1" totals UnitPrice*Quantity. Otherwise the total is RetailPrice*Quantity
            // when the VIP retail flag is set and discount price is not requested, else Amount. In
            // every case only _IsCondition rows count, and the table name is placed into the SQL
            // via string.Format.
            if (SPromoEx.GetPropValue(spromoID, "PriceType") == "1")
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = @"SELECT SUM(UnitPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                    cmd.CommandText = string.Format(sql, tbDetail);
                    totalAmoun = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                }
            }
            else
            {
                if (useRetailPriceWhenVipNotDiscount && !useDiscountPrice)
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = @"SELECT SUM(RetailPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                        cmd.CommandText = string.Format(sql, tbDetail);
                        totalAmoun = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    }
                }
                else
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = @"SELECT SUM(Amount) FROM [{0}] WHERE _IsCondition=1";
                        cmd.CommandText = string.Format(sql, tbDetail);
                        totalAmoun = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    }
                }
            }
            // The smallest ConditionAmount is the entry threshold, so a total equal to the lowest
            // tier counts as eligible.
            decimal bufMin = .0m;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string cmdText = @"SELECT MIN(ConditionAmount) FROM SPromoExSpType6 WHERE SPromoID=? ";
                cmd.CommandText = cmdText;
                DbParameter p = fact.CreateParameter();
                p.Value = spromoID;
                cmd.Parameters.Add(p);
                bufMin = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            }
            return bufMin <= totalAmoun;
        }

        /// <summary>
        /// Returns one column holding the VIP's own BirthDate and every child's BirthDay, keeping
        /// only dates later than 1900-01-01. UNION ALL keeps duplicate dates.
        /// </summary>
        public static DataTable GetBirthDateList(DbProviderFactory fact, DbConnection cnn, string vip)
        {
            DataTable bufAllBirthDate;
            StringBuilder bufSB = new StringBuilder();
            using (DbCommand cmd = cnn.CreateCommand())
            {
                bufSB.Clear();
                bufSB.AppendLine("SELECT BirthDate FROM CustomerVip ");
                bufSB.AppendLine("WHERE Vip=?");
                bufSB.AppendLine("AND BirthDate >'1900-01-01 00:00:00' ");
                bufSB.AppendLine("UNION ALL ");
                bufSB.AppendLine("SELECT BirthDay FROM CustomerVipChildRen WHERE Vip=?");
                bufSB.AppendLine("AND BirthDay >'1900-01-01 00:00:00' ");

                // The two "?" markers are bound by position, so both parameters carry vip and must
                // be added in this order.
                DbParameter p = fact.CreateParameter();
                p.Value = vip;
                cmd.Parameters.Add(p);

                DbParameter p1 = fact.CreateParameter();
                p1.Value = vip;
                cmd.Parameters.Add(p1);

                cmd.CommandText = bufSB.ToString();
                DbDataAdapter _da = fact.CreateDataAdapter();
                _da.SelectCommand = cmd;
                DataSet _ds = new DataSet();
                _da.Fill(_ds);
                bufAllBirthDate = _ds.Tables[0];
            }
            return bufAllBirthDate;
        }
    }
}
