/*
 * Applies a buy-some-get-gifts promotion to a sale's Detail lines and writes the resulting prices
 * back into the same DataSet. ExecSPromoEx copies Detail into a temporary table, lets
 * CheckSPromoEx reject the sale early, loads the promotion's tiers from SPromoExSpType1, and
 * follows one of four pricing branches chosen by the MinPay, MaxPay and PriceGiftSortType
 * properties. The branches count Detail rows, not quantities, and mark used lines by rewriting
 * _IsCondition or a scratch __Flag column. They then spread a total surcharge over the gift lines
 * so the parts add up exactly, with per-line pricing done by the SPromoEx helpers. CalcTimes
 * counts how many whole applications fit when a line may be both a main item and a gift, and it
 * works on a copy.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text;
using Torvoza.Core;
using Torvoza.Common.GenericCommon;
using System.Collections.Generic;
using PluginManager;
using System.Data.SQLite;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx1
    {
        /// <summary>
        /// Returns the DataSet it was given, edited in place. The method itself leaves it unedited
        /// when CheckSPromoEx fails or the promotion has no tier rows. loopExec lets a tier apply
        /// as many times as the lines allow instead of once. discountDigit is the rounding
        /// precision, where -1 means no Math.Round. discountPriceType is passed on to
        /// Common.ConvertToDecimal and the SPromoEx pricing helpers. discountAmount is set to zero
        /// and not changed afterwards.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            // True only when the property is exactly "1", with no trimming. It selects the third
            // pricing branch, which is tried only after MinPay and MaxPay are both off.
            bool PriceGiftSortType = (SPromoEx.GetPropValue(spromoID, "PriceGiftSortType") == "1");

            DataTable dtDetail = ds.Tables["Detail"];
            discountAmount = 0.0M;
            // MinPay and MaxPay are trimmed before the comparison. When both are "1", MinPay wins
            // because its branch is tested first.
            bool isMinPay = SPromoEx.GetPropValue(spromoID, "MinPay").Trim() == "1";
            bool isMaxPay = SPromoEx.GetPropValue(spromoID, "MaxPay").Trim() == "1";
            // priceType picks the price column used to order and reprice lines. A value of 1 sorts
            // by UnitPrice and copies UnitPrice into RetailPriceUP before repricing. The default
            // branch also treats 2 as RetailPrice. Other values sort by RetailPriceUP, except in
            // the MinPay branch, which always sorts on UnitPrice.
            int priceType = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "PriceType"));

            int ConditionGroupType = 0;
            int.TryParse(SPromoEx.GetPropValue(spromoID, "GoodsConditionGroupType"), out ConditionGroupType);
            ConditionGroupType = 1; //不管怎样，现在强制成1了，去掉多个主商品选择情况下按金额打折的活动

            // The factory creates the connection, parameters and adapters used below, so all SQL
            // here runs through the provider Common.NewDbProviderFactory returns. The CREATE TEMP
            // TABLE and LIMIT syntax in CheckSPromoEx is SQLite's.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                //把临时表放在磁盘上，这样不用指定连接了
                String tbDetail = "##" + Guid.NewGuid().ToString("N");
                // Copies the Detail rows into the table named tbDetail on this open connection,
                // because CheckSPromoEx and the plugin read the sale through SQL rather than
                // through the DataTable.
                GenericBusiness bus = new GenericBusiness();
                bus.WriteTableToDB(fact, cnn, null, dtDetail, tbDetail, true, true);

                // CheckSPromoEx only compares row counts against the smallest tier thresholds. A
                // false result returns before any tier row is loaded.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip))
                {
                    return ds;
                }

                //增加检验
                object plugin = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                // The plugin hook runs only after the built-in check passes. It gets the
                // connection, the temp table name and, in arg, the live Detail table, so any edit
                // it makes to dtDetail is seen by the tier logic below. No result from the plugin
                // is read here.
                if (plugin != null)
                {
                    Dictionary<string, object> arg = new Dictionary<string, object>();
                    arg.Add("Detail", dtDetail);
                    ICheckSPromoEx Iplugin = (ICheckSPromoEx)plugin;
                    Iplugin.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail, vip, arg);
                }

                // Distinct condition groups of the promotion. Their count is used only in the
                // ConditionGroupType test that follows.
                DataTable dtConfigGroup = new DataTable();
                dtConfigGroup.Columns.Add("GroupID", typeof(int));
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sqlGroup = @"SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition] WHERE SPromoID=? ";
                    DbParameter pGroup = fact.CreateParameter(); pGroup.Value = spromoID;
                    cmd.Parameters.Add(pGroup);
                    cmd.CommandText = sqlGroup;
                    DbDataAdapter adapter = fact.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet dsSPromoEx = new DataSet();
                    adapter.Fill(dsSPromoEx);
                    dtConfigGroup = dsSPromoEx.Tables[0];
                }
                // Zero or one condition group means the single-main-item handling.
                if (!(dtConfigGroup.Rows.Count > 1)) ConditionGroupType = 1;

                DataTable dtConfig = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Tiers come back largest ConditionQuantity first. Each loop below that stops
                    // at the first fitting tier therefore picks the biggest threshold the sale
                    // meets, and the MinPay simulation keeps the earlier, larger tier on a tie.
                    string sql = @"SELECT * FROM SPromoExSpType1
                                WHERE SPromoID=? 
                                ORDER BY ConditionQuantity DESC
                            ";
                    DbParameter p0 = fact.CreateParameter(); p0.Value = spromoID;
                    cmd.Parameters.Add(p0);
                    cmd.CommandText = sql;
                    DbDataAdapter adapter = fact.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet dsSPromoEx = new DataSet();
                    adapter.Fill(dsSPromoEx);
                    dtConfig = dsSPromoEx.Tables[0];
                    // With no tier row there is nothing to apply. The using blocks still dispose
                    // the command and connection on this early return.
                    if (!(dtConfig.Rows.Count > 0)) return ds;
                }

                // Commits the incoming rows so that the edits below start from an Unchanged row
                // state.
                ds.AcceptChanges();
                #region 处理1，主商品只有一种
                // Single-main-item handling. The branch is chosen by MinPay, then MaxPay, then
                // PriceGiftSortType, with the combined default branch last.
                if (ConditionGroupType == 1)
                {
                    // Collects the kept tier's surcharge once for each simulated application that
                    // found at least one gift.
                    decimal CoupleTotalPrice = 0.0M;
                    #region 根据金额打折
                    // MinPay branch. It simulates every tier the counts allow and keeps the one
                    // whose gifts have the highest total UnitPrice. In loop mode it then compares
                    // that total against picking times × SPromoQuantity of the cheapest gift
                    // lines, and applies whichever is larger.
                    if (isMinPay)
                    {
                        // __Flag is scratch state for the simulation: 0 means still free, 1 means
                        // counted as a main item or passed over, -1 means a gift that is also a
                        // main item, and -2 means a gift-only line.
                        if (!dtDetail.Columns.Contains("__Flag"))
                            dtDetail.Columns.Add("__Flag", typeof(int));
                        // These are row counts, not Quantity sums, so a line with Quantity 3 still
                        // counts as one unit. Lines flagged both ways are counted once in Both and
                        // added to both totals, so TConditionQuantity and TContentQuantity
                        // overlap.
                        int CurrentConditionQuantity = dtDetail.Select("_IsCondition=1 AND _IsContent=0").Length;
                        int CurrentContentQuantity = dtDetail.Select("_IsContent=1 AND _IsCondition=0").Length;
                        int Both = dtDetail.Select("_IsCondition=1 AND _IsContent=1").Length;

                        int TConditionQuantity = CurrentConditionQuantity + Both;
                        int TContentQuantity = CurrentContentQuantity + Both;

                        int realConditionQuantity = 0;
                        int realSpromoQuantity = 0;
                        decimal conditionSurcharge = 0.0M;
                        decimal TotalPrice0 = 0.0M;
                        // Holds every row's __Flag for the best tier so far, because each later
                        // tier's simulation rewrites all flags.
                        object[] bestFlags = null;
                        int i = 0;
                        while (i < dtConfig.Rows.Count)
                        {
                            decimal couple = 0.0M;
                            DataRow dr = dtConfig.Rows[i];
                            int ConditionQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["ConditionQuantity"]);
                            decimal Surcharge = ConvertService.ConvertToDecimal(dtConfig.Rows[i]["Surcharge"]);
                            int SPromoQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["SPromoQuantity"]);

                            //检查数量
                            if (TConditionQuantity < ConditionQuantity || TContentQuantity < SPromoQuantity)
                            {
                                i++; continue;
                            }

                            // view holds every row, main items first and dearest first. view1 is a
                            // live list of free gift candidates with non-zero RetailPriceUP, again
                            // main items first. Because view1 filters on __Flag=0, flagging a row
                            // removes it from view1 at once.
                            DataView view = new DataView(dtDetail);
                            view.Sort = @"_IsCondition DESC,UnitPrice DESC";
                            DataView view1 = new DataView(dtDetail);
                            view1.RowFilter = "_IsContent=1 AND RetailPriceUP<>0 AND __Flag=0";
                            view1.Sort = @"_IsCondition DESC,UnitPrice DESC";

                            // Clearing every row's flag restarts the simulation for this tier. It
                            // also lets rows whose newly added __Flag is still null enter view1.
                            for (int m = 0; m < view.Count; m++)
                            {
                                view[m]["__Flag"] = 0;
                            }
                            for (int m = 0; m < view1.Count; m++)
                            {
                                view1[m]["__Flag"] = 0;
                            }

                            decimal checkPrice = 0.0M;
                            int ContinueCondition = 0;
                            // Walks the lines dearest main item first. Each time ConditionQuantity
                            // main items have been counted, up to SPromoQuantity gifts are taken
                            // from the top of view1. Example with tier 2 + 1, main-only lines
                            // priced 10, 8, 6 and 4, and gift-only lines priced 5 and 3: after 10
                            // and 8 the gift at 5 is taken, and after 6 and 4 the gift at 3 is
                            // taken. checkPrice is then 8 and couple is twice the surcharge.
                            for (int x = 0; x < view.Count; x++)
                            {
                                int flag = ConvertService.ConvertToInt(view[x]["__Flag"]);
                                // Lines already taken as gifts (flag -1 or -2) are not counted
                                // again as main items.
                                if (flag <= -1) continue;

                                if (1 == ConvertService.ConvertToInt(view[x]["_IsCondition"]))
                                {
                                    ContinueCondition += 1;
                                    view[x]["__Flag"] = 1;
                                }
                                // Only a row that completes a group triggers a gift take. Rows
                                // that do not complete one, including gift-only rows reached after
                                // all main items, get flag 1 in the else branch and drop out of
                                // view1.
                                if (ContinueCondition >= ConditionQuantity)
                                {
                                    // A flagged gift leaves view1, so the next gift is again
                                    // view1[0].
                                    int k = 0;
                                    for (; k < SPromoQuantity && view1.Count > 0; k++)
                                    {
                                        checkPrice += ConvertService.ConvertToDecimal(view1[0]["UnitPrice"]);
                                        if (ConvertService.ConvertToInt(view1[0]["_IsCondition"]) == 1)
                                        {
                                            view1[0]["__Flag"] = -1;
                                        }
                                        else
                                        {
                                            view1[0]["__Flag"] = -2;
                                        }
                                    }
                                    // Adds this tier's surcharge once per application that found
                                    // a gift.
                                    if (k > 0) couple = couple + Surcharge;
                                    //重新统计
                                    ContinueCondition = 0;
                                }
                                else
                                {
                                    view[x]["__Flag"] = 1;
                                }
                            }
                            // Keeps the tier whose gifts are worth most. On equal checkPrice the
                            // earlier, larger tier stays because the test is strict. A tier that
                            // took no gift leaves checkPrice at 0 and is never kept.
                            if (TotalPrice0 < checkPrice)
                            {
                                TotalPrice0 = checkPrice;
                                realConditionQuantity = ConditionQuantity;
                                realSpromoQuantity = SPromoQuantity;
                                conditionSurcharge = Surcharge;
                                CoupleTotalPrice = couple;
                                // The snapshot is taken by row position. That holds because no row
                                // is added or removed between the snapshot and the restore.
                                bestFlags = new object[dtDetail.Rows.Count];
                                for (int r = 0; r < bestFlags.Length; r++) bestFlags[r] = dtDetail.Rows[r]["__Flag"];
                            }
                            i++;
                        }
                        // Puts back the best tier's flags, which a later tier's simulation overwrote.
                        if (bestFlags != null)
                            for (int r = 0; r < bestFlags.Length; r++) dtDetail.Rows[r]["__Flag"] = bestFlags[r];

                        // The match variables end up holding the last tier whose ConditionQuantity
                        // the main items reach. The loop stops at the first such tier that also
                        // has enough lines for one main group plus its gifts, and times is worked
                        // out for that tier only.
                        int matchConditionQuantity = 0;
                        int matchSpromoQuantity = 0;
                        decimal matchSurcharge = 0.0M;
                        int times = 0;
                        bool GetRealCount = false;
                        int pickQuantity = 0;
                        for (int k = 0; k < dtConfig.Rows.Count; k++)
                        {
                            int ConditionQuantity = ConvertService.ConvertToInt(dtConfig.Rows[k]["ConditionQuantity"]);
                            decimal Surcharge = ConvertService.ConvertToDecimal(dtConfig.Rows[k]["Surcharge"]);
                            int SPromoQuantity = ConvertService.ConvertToInt(dtConfig.Rows[k]["SPromoQuantity"]);
                            if (TConditionQuantity < ConditionQuantity)
                                continue;
                            matchConditionQuantity = ConditionQuantity;
                            matchSpromoQuantity = SPromoQuantity;
                            matchSurcharge = Surcharge;
                            // Needs enough lines for one group plus its gifts, with shared lines
                            // counted only on the main side.
                            if (TConditionQuantity + CurrentContentQuantity < ConditionQuantity + SPromoQuantity)
                                continue;
                            if (CurrentContentQuantity == 0)
                            {
                                // Without gift-only lines, the gifts must come from shared lines,
                                // so times is the number of main-plus-gift bundles the lines can
                                // form. For example, 7 lines with tier 2 + 1 give 7 / 3 = 2.
                                times = (TConditionQuantity + CurrentContentQuantity) / (ConditionQuantity + SPromoQuantity);
                            }
                            else
                            {
                                // The division is done on int before widening to decimal, so the
                                // result is already truncated, for example 7 / 3 gives 2. The
                                // smaller of the main and gift multiples limits the applications.
                                decimal conditionTimes = TConditionQuantity / ConditionQuantity;
                                decimal spromoTimes = CurrentContentQuantity / SPromoQuantity;
                                if (conditionTimes <= spromoTimes)
                                    times = (int)conditionTimes;
                                else
                                    times = (int)spromoTimes;
                            }
                            GetRealCount = true;
                            break;
                        }
                        // pickQuantity stays 0 unless loopExec is set and at least two
                        // applications fit. With 0, the pick below takes nothing and the simulated
                        // best tier is applied instead.
                        if (GetRealCount || matchSpromoQuantity >= 1)
                        {
                            if (loopExec && times >= 2)
                                pickQuantity = times * matchSpromoQuantity;
                        }

                        // Loop-mode pick. It takes pickQuantity gift-eligible lines from the end
                        // of the sort, which means lines not marked as main items first and
                        // cheapest first, and totals their UnitPrice. It already rewrites their
                        // _IsCondition to -1 while doing so.
                        decimal pickPrice = 0.0M;
                        DataView checkView = new DataView(dtDetail);
                        checkView.RowFilter = "_IsContent=1 AND RetailPriceUP<>0";
                        checkView.Sort = "_IsCondition DESC,UnitPrice DESC";
                        int count = 0;
                        for (int m = checkView.Count - 1; m >= 0 && count < pickQuantity; m--)
                        {
                            DataRow pickSpromo = checkView[m].Row;
                            pickSpromo["_IsCondition"] = (-1); //用-1做标记
                            pickPrice = pickPrice + ConvertService.ConvertToDecimal(pickSpromo["UnitPrice"]);
                            count++;
                        }

                        // The loop-mode pick wins only if its total beats the best simulated tier.
                        // For example, best-tier gifts worth 8 against four picked lines at 3 each
                        // (12) means the loop pick is applied.
                        if (TotalPrice0 < pickPrice)
                        {
                            TotalPrice0 = pickPrice;
                            realConditionQuantity = matchConditionQuantity;
                            realSpromoQuantity = matchSpromoQuantity;
                            conditionSurcharge = matchSurcharge;

                            // The pick above moved its lines to _IsCondition -1, which sorts last
                            // under _IsCondition DESC. Walking from the end again therefore
                            // reaches those same pickQuantity lines.
                            DataView v11 = new DataView(dtDetail);
                            v11.RowFilter = "_IsContent=1 AND RetailPriceUP<>0";
                            v11.Sort = "_IsCondition DESC,UnitPrice DESC";
                            int count1 = 0;
                            for (int m = v11.Count - 1; m >= 0 && count1 < pickQuantity; m--)
                            {
                                DataRow pickSpromo = v11[m].Row;
                                SPromoEx.UpdateSaleStatus(spromoID, pickSpromo);
                                pickSpromo["_IsCondition"] = (-1); //用-1做标记
                                count1++;
                            }

                            // When GoodsSpromoType is not "1", the main items of the picked
                            // applications are also repriced at their discount price.
                            if (SPromoEx.GetPropValue(spromoID, "GoodsSpromoType") != "1")
                            {
                                DataView viewConditon = new DataView(dtDetail);
                                viewConditon.RowFilter = "_IsCondition = 1";
                                // This view has no sort, so the first times ×
                                // matchConditionQuantity main-item lines in table order are
                                // repriced.
                                for (int m = 1; m <= viewConditon.Count && m <= times * matchConditionQuantity; m++)
                                {
                                    DataRow drCondition = viewConditon[m - 1].Row;
                                    if (priceType == 1 /*原价取价，设置成UnitPrice*/)
                                        drCondition["RetailPriceUP"] = drCondition["UnitPrice"];
                                    SPromoEx.UpdateSaleStatus(spromoID, drCondition);
                                    SPromoEx.CalByDiscountPrice(drCondition, discountDigit, discountPriceType);
                                }
                            }

                            // Counts started applications by rounding up. For example, 5 picked
                            // gifts at 2 per tier gives w = 2, then 2 × 2 < 5 raises it to 3, so
                            // the surcharge is charged three times.
                            int w = count1 / realSpromoQuantity;
                            if (realSpromoQuantity * w < count1) w++;
                            decimal TotalAmount = w * conditionSurcharge;

                            // Splits TotalAmount evenly over the picked lines. Every line but the
                            // last gets the converted and, unless discountDigit is -1, rounded
                            // share. The last line takes what is left, so the parts sum exactly.
                            // If Common.ConvertToDecimal passes the share through, 10.00 over
                            // three lines at two digits gives 3.33, 3.33 and 3.34.
                            decimal aveAmount = 0;
                            v11.RowFilter = "_IsCondition=-1"; //只算参与活动的
                            if (v11.Count >= 1)
                            {
                                decimal allavepre = decimal.One / v11.Count;
                                for (int vi = 0; vi < v11.Count; vi++)
                                {
                                    DataRow dr = v11[vi].Row;
                                    if (vi == v11.Count - 1)
                                    {
                                        dr["Amount"] = TotalAmount - aveAmount;
                                    }
                                    else
                                    {
                                        decimal avePrePrice = Common.ConvertToDecimal(discountPriceType, allavepre * TotalAmount);
                                        if (discountDigit != -1)
                                            avePrePrice = Math.Round(avePrePrice, discountDigit, MidpointRounding.AwayFromZero);
                                        aveAmount = aveAmount + avePrePrice;
                                        dr["Amount"] = avePrePrice;
                                    }
                                    SPromoEx.CalByAmount(dr, discountDigit, discountPriceType);
                                }
                            }
                            // Drops the scratch column and commits all edits before this path
                            // returns.
                            if (dtDetail.Columns.Contains("__Flag"))
                                dtDetail.Columns.Remove("__Flag");
                            ds.AcceptChanges();
                            return ds;
                        }

                        // No tier was kept by the simulation, so only the scratch column is
                        // removed. Unlike the other MinPay exits, this one does not commit the
                        // DataSet.
                        if (realSpromoQuantity == 0) //未达到活动数量
                        {
                            if (dtDetail.Columns.Contains("__Flag"))
                                dtDetail.Columns.Remove("__Flag");
                            return ds;
                        }

                        DataView view12 = new DataView(dtDetail);
                        view12.Sort = "_IsCondition DESC,UnitPrice DESC";

                        DataView view2 = new DataView(dtDetail);
                        view2.RowFilter = "_IsContent=1 AND RetailPriceUP<>0";
                        view2.Sort = "_IsCondition DESC,UnitPrice DESC";

                        decimal total = 0;
                        // Only lines flagged as gifts in the best tier's simulation share
                        // CoupleTotalPrice.
                        view12.RowFilter = "__Flag=-1 OR __Flag=-2"; //只算参与活动的
                        // Splits CoupleTotalPrice the same way as TotalAmount above, with the last
                        // line taking the remainder. Each line's Amount is first zeroed and its
                        // sale status set for this promotion, and CalByAmount then derives the
                        // rest of the line from the new Amount.
                        if (view12.Count >= 1)
                        {
                            decimal allavepre = decimal.One / view12.Count;
                            for (int vi = 0; vi < view12.Count; vi++)
                            {
                                DataRow dr = view12[vi].Row;

                                SPromoEx.UpdateSaleStatus(spromoID, dr);

                                dr["Amount"] = 0;

                                if (vi == view12.Count - 1)
                                {
                                    dr["Amount"] = CoupleTotalPrice - total;
                                }
                                else
                                {
                                    decimal avePrePrice = Common.ConvertToDecimal(discountPriceType, allavepre * CoupleTotalPrice);
                                    if (discountDigit != -1)
                                        avePrePrice = Math.Round(avePrePrice, discountDigit, MidpointRounding.AwayFromZero);
                                    total = total + avePrePrice;
                                    dr["Amount"] = avePrePrice;
                                }
                                SPromoEx.CalByAmount(dr, discountDigit, discountPriceType);
                            }
                        }
                        if (dtDetail.Columns.Contains("__Flag"))
                            dtDetail.Columns.Remove("__Flag");
                        ds.AcceptChanges();
                        return ds;
                    }
                    #endregion
                    #region 根据数量打折
                    else if (isMaxPay)
                    {
                        // MaxPay branch. It uses the first tier the counts fully reach, takes
                        // times from CalcTimes, gives away the cheapest gift lines, and charges
                        // Surcharge once per started application of SPromoQuantity gifts.
                        if (!dtDetail.Columns.Contains("__Flag"))
                            dtDetail.Columns.Add("__Flag", typeof(int));
                        int CurrentConditionQuantity = dtDetail.Select("_IsCondition=1 AND _IsContent=0").Length;
                        int CurrentContentQuantity = dtDetail.Select("_IsContent=1 AND _IsCondition=0").Length;
                        int Both = dtDetail.Select("_IsCondition=1 AND _IsContent=1").Length;
                        int realConditionQuantity = 0;
                        int realSpromoQuantity = 0;
                        int spromoQuantity = 0;
                        decimal TotalPrice = 0.0M;
                        decimal SpecialPrice = 0.0M;
                        decimal Surcharge1 = 0.0M;
                        bool GetRealCount = false;
                        int TConditionQuantity = CurrentConditionQuantity + Both;
                        int TContentQuantity = CurrentContentQuantity + Both;
                        int times = 0;//倍数
                        for (int i = 0; i < dtConfig.Rows.Count; i++)
                        {
                            DataRow tdr = dtConfig.Rows[i];
                            int ConditionQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["ConditionQuantity"]);
                            Surcharge1 = ConvertService.ConvertToDecimal(dtConfig.Rows[i]["Surcharge"]);
                            int SPromoQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["SPromoQuantity"]);
                            if (TConditionQuantity < ConditionQuantity)
                                continue;
                            realConditionQuantity = ConditionQuantity;
                            realSpromoQuantity = SPromoQuantity;
                            // Besides the combined count, a tier here also needs at least
                            // SPromoQuantity gift-eligible lines, shared lines included.
                            if (TConditionQuantity + CurrentContentQuantity < ConditionQuantity + SPromoQuantity || SPromoQuantity > TContentQuantity)
                                continue;
                            // CalcTimes works on a copy, so its Execute marks never reach
                            // dtDetail. It returns how many whole applications fit when each
                            // shared line can play only one role.
                            times = CalcTimes(tdr, dtDetail.Copy());
                            GetRealCount = true;
                            realConditionQuantity = ConditionQuantity;
                            spromoQuantity = SPromoQuantity;
                            SpecialPrice = Surcharge1;
                            break;
                        }
                        // spromoQuantity is set only together with GetRealCount, so this exit is
                        // taken exactly when no tier fully fits. The DataSet is committed and
                        // returned without gift edits.
                        if (!GetRealCount && spromoQuantity == 0)
                        {
                            if (dtDetail.Columns.Contains("__Flag"))
                                dtDetail.Columns.Remove("__Flag");
                            ds.AcceptChanges();
                            return ds;
                        }
                        // In loop mode, two or more applications multiply the gift count;
                        // otherwise the tier's own SPromoQuantity is used. Outside loop mode,
                        // times is capped at 1, so at most one group of main items is repriced
                        // below.
                        if (loopExec)
                        {
                            if (times >= 2)
                            {
                                realSpromoQuantity = times * spromoQuantity;
                            }
                        }
                        else if (times > 0)
                            times = 1;
                        decimal price = 0.0M;
                        // This is the table's shared DefaultView, so the RowFilter and Sort set
                        // here stay on dtDetail.DefaultView after the method returns.
                        DataView vSpromo = dtDetail.DefaultView;
                        vSpromo.RowFilter = "_IsContent=1 AND RetailPriceUP<>0";
                        if (priceType == 1)
                        {
                            vSpromo.Sort = "_IsCondition DESC,UnitPrice DESC";
                        }
                        else
                        {
                            vSpromo.Sort = "_IsCondition DESC,RetailPriceUP DESC";
                        }
                        int count = 0;
                        // Walking from the end takes non-main lines first and cheapest first. Each
                        // taken line's _IsCondition becomes -1, which also keeps it out of the
                        // main-item view below.
                        for (int j = vSpromo.Count - 1; j >= 0 && count < realSpromoQuantity; j--)
                        {
                            DataRow drSpromo = vSpromo[j].Row;
                            SPromoEx.UpdateSaleStatus(spromoID, drSpromo);
                            drSpromo["_IsCondition"] = (-1);
                            price = price + ConvertService.ConvertToDecimal(drSpromo["Amount"]);
                            count++;
                        }

                        int numPrice = realConditionQuantity * times;
                        #region 新方式
                        // When GoodsSpromoType is not "1", the numPrice cheapest main items are
                        // repriced at the discount price. Lines just marked -1 are excluded by the
                        // _IsCondition = 1 filter.
                        DataView vCondition = new DataView(dtDetail);
                        vCondition.RowFilter = "_IsCondition = 1";
                        if (SPromoEx.GetPropValue(spromoID, "GoodsSpromoType") != "1")
                        {
                            if (priceType == 1)
                            {
                                vCondition.Sort = @"UnitPrice ASC";
                            }
                            else
                            {
                                vCondition.Sort = @"RetailPriceUP ASC";
                            }
                            for (int j = 0; j < vCondition.Count && j < numPrice; j++)
                            {
                                DataRow drCondition = vCondition[j].Row;
                                if (priceType == 1/*原价取价，设置成UnitPrice*/)
                                {
                                    drCondition["RetailPriceUP"] = drCondition["UnitPrice"];
                                }
                                SPromoEx.UpdateSaleStatus(spromoID, drCondition);
                                SPromoEx.CalByDiscountPrice(drCondition, discountDigit, discountPriceType);
                            }
                        }
                        #endregion
                        // Started applications, rounded up. For example, 4 gifts taken at 3 per
                        // tier gives 1, then 3 < 4 raises it to 2, so TotalPrice is twice the
                        // tier's Surcharge.
                        int realtimes = count / spromoQuantity;//实际倍数
                        if (spromoQuantity * realtimes < count)
                            realtimes++;
                        TotalPrice = realtimes * SpecialPrice;

                        decimal ttotal = 0.0M;
                        // Gift lines are read in vSpromo's sort order, so the remainder-taking
                        // last share falls on the line that sorts last. The split otherwise
                        // follows the MinPay pattern.
                        DataRow[] rs11 = dtDetail.Select("_IsCondition=-1", vSpromo.Sort);
                        if (rs11.Length >= 1)
                        {
                            decimal allavepre = decimal.One / rs11.Length;
                            for (int vi = 0; vi < rs11.Length; vi++)
                            {
                                DataRow dr = rs11[vi];

                                if (vi == rs11.Length - 1)
                                {
                                    dr["Amount"] = TotalPrice - ttotal;
                                }
                                else
                                {
                                    decimal avePrePrice = Common.ConvertToDecimal(discountPriceType, allavepre * TotalPrice);
                                    if (discountDigit != -1)
                                        avePrePrice = Math.Round(avePrePrice, discountDigit, MidpointRounding.AwayFromZero);
                                    ttotal = ttotal + avePrePrice;
                                    dr["Amount"] = avePrePrice;
                                }
                                SPromoEx.CalByAmount(dr, discountDigit, discountPriceType);
                            }

                        }
                    }
                    #endregion
                    #region 搭赠分金额
                    else if (PriceGiftSortType)
                    {
                        // PriceGiftSortType branch. Each round takes the cheapest
                        // realConditionQuantity main lines and then the cheapest free gift lines,
                        // repricing those gifts at the discount price. At the end, times ×
                        // Surcharge is spread over all gifts taken.
                        if (!dtDetail.Columns.Contains("__Flag"))
                            dtDetail.Columns.Add("__Flag", typeof(int));
                        int CurrentConditionQuantity = dtDetail.Select("_IsCondition=1 AND _IsContent=0").Length;
                        int CurrentContentQuantity = dtDetail.Select("_IsContent=1 AND _IsCondition=0").Length;
                        int Both = dtDetail.Select("_IsCondition=1 AND _IsContent=1").Length;
                        int realConditionQuantity = 0;
                        int realSpromoQuantity = 0;
                        int spromoQuantity = 0;
                        decimal TotalPrice = 0.0M;
                        int times = 0;
                        decimal SpecialPrice = 0.0M;
                        bool GetRealCount = false;
                        int TConditionQuantity = CurrentConditionQuantity + Both;
                        for (int i = 0; i < dtConfig.Rows.Count; i++)
                        {
                            DataRow dr = dtConfig.Rows[i];
                            int ConditionQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["ConditionQuantity"]);
                            realConditionQuantity = ConditionQuantity;
                            decimal surcharge = ConvertService.ConvertToDecimal(dtConfig.Rows[i]["Surcharge"]);
                            int SPromoQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["SPromoQuantity"]);

                            // Unlike MaxPay, this tier test does not require SPromoQuantity
                            // gift-eligible lines on their own. CalcTimes still limits times to
                            // what really fits.
                            if (TConditionQuantity < ConditionQuantity) continue;
                            realSpromoQuantity = SPromoQuantity;
                            if (TConditionQuantity + CurrentContentQuantity < ConditionQuantity + SPromoQuantity)
                                continue;
                            times = CalcTimes(dr, dtDetail.Copy());
                            GetRealCount = true;
                            realConditionQuantity = ConditionQuantity;
                            spromoQuantity = SPromoQuantity;
                            SpecialPrice = surcharge;
                            break;
                        }

                        if (!GetRealCount && spromoQuantity == 0)
                        {
                            if (dtDetail.Columns.Contains("__Flag"))
                                dtDetail.Columns.Remove("__Flag");
                            ds.AcceptChanges();
                            return ds;
                        }
                        if (loopExec)
                        {
                            if (times >= 2)
                            {
                                realSpromoQuantity = times * spromoQuantity;
                            }
                        }
                        else
                        {
                            if (times > 0)
                            {
                                times = 1;
                                realSpromoQuantity = times * spromoQuantity;
                            }
                        }
                        // realSpromoQuantity is reset here, so the rounds below are driven only by
                        // times, realConditionQuantity and spromoQuantity.
                        decimal amount = 0.0M;
                        int count = 0, count1 = 0;
                        realSpromoQuantity = 0;
                        string sort = "";
                        int count44 = 1;
                        #region 倍数方式
                        // Runs one round per application, up to times. The loop ends early when
                        // too few main lines or free gift lines remain for a full round.
                        while (count44 <= times)
                        {
                            // view1 and view2 are both dtDetail.DefaultView, the same object.
                            // Setting view2's filter therefore replaces view1's, and each is used
                            // only before the next reassignment.
                            DataView view1 = dtDetail.DefaultView;
                            view1.RowFilter = "_IsCondition=1 AND RetailPriceUP<>0";
                            if (priceType == 1)
                            {
                                view1.Sort = "UnitPrice ASC";
                            }
                            else
                            {
                                view1.Sort = "RetailPriceUP ASC";
                            }
                            if (view1.Count < realConditionQuantity)
                            {
                                break;
                            }
                            // Walks the indices downward because setting _IsCondition to -1 drops
                            // a row out of the live filtered view. Taking the highest index first
                            // leaves the lower indices pointing at the same rows. The rows taken
                            // are the realConditionQuantity cheapest main lines.
                            for (int j = realConditionQuantity; j >= 1; j--)
                            {
                                DataRow drCondition = view1[j - 1].Row;
                                if (SPromoEx.GetPropValue(spromoID, "GoodsSpromoType") != "1")
                                {
                                    SPromoEx.UpdateSaleStatus(spromoID, drCondition);
                                }
                                if (priceType == 1/*原价取价，设置成UnitPrice*/)
                                {
                                    drCondition["RetailPriceUP"] = drCondition["UnitPrice"];
                                }
                                drCondition["_IsCondition"] = -1;
                                count++;
                            }

                            DataView view2 = dtDetail.DefaultView;
                            // _IsCondition >= 0 excludes main lines used in any round (-1) and
                            // gifts already given (-2), so a shared line serves only one role.
                            view2.RowFilter = "_IsContent=1 AND _IsCondition >=0 AND RetailPriceUP<>0";
                            if (priceType == 1)
                            {
                                view2.Sort = "UnitPrice ASC";
                            }
                            else
                            {
                                view2.Sort = "RetailPriceUP ASC";
                            }
                            if (view2.Count < spromoQuantity)
                            {
                                break;
                            }
                            // Same downward walk as for the main items. The spromoQuantity
                            // cheapest free gift lines are marked -2 and repriced.
                            for (int j = spromoQuantity; j >= 1; j--)
                            {
                                DataRow drSpromo = view2[j - 1].Row;
                                drSpromo["_IsCondition"] = (-2); //发物品的用-2做标记
                                SPromoEx.UpdateSaleStatus(spromoID, drSpromo);
                                SPromoEx.CalByDiscountPrice(drSpromo, discountDigit, discountPriceType);
                                amount = amount + ConvertService.ConvertToDecimal(drSpromo["Amount"]);
                                count1++;
                            }

                            // The last sort is remembered so the final split orders the gifts the
                            // same way. If no round reached this point, sort stays empty and
                            // Select applies no ordering.
                            sort = view2.Sort;
                            count44++;
                        }
                        #endregion


                        // TotalPrice is times × SpecialPrice. With times 2 and a Surcharge of 5,
                        // the gift lines share 10.
                        TotalPrice = times * SpecialPrice;
                        decimal acount = 0;
                        #region 倍数方式
                        // Only -2 rows, the gifts, share TotalPrice. Main lines marked -1 keep
                        // whatever amounts the rounds left them.
                        DataRow[] drs = dtDetail.Select("_IsCondition=-2", sort);
                        if (drs.Length >= 1)
                        {
                            decimal allavepre = decimal.One / drs.Length;
                            for (int vi = 0; vi < drs.Length; vi++)
                            {
                                DataRow dr = drs[vi];
                                if (vi == drs.Length - 1)
                                {
                                    dr["Amount"] = TotalPrice - acount;
                                }
                                else
                                {
                                    decimal avePrePrice = Common.ConvertToDecimal(discountPriceType, allavepre * TotalPrice);
                                    if (discountDigit != -1)
                                        avePrePrice = Math.Round(avePrePrice, discountDigit, MidpointRounding.AwayFromZero);
                                    acount = acount + avePrePrice;
                                    dr["Amount"] = avePrePrice;
                                }
                                SPromoEx.CalByAmount(dr, discountDigit, discountPriceType);
                            }
                        }
                        #endregion

                    }
                    #endregion
                    #region 搭赠与其它两种共存
                    else
                    {
                        // Default branch, used when MinPay, MaxPay and PriceGiftSortType are all
                        // off. times comes from counting rather than from CalcTimes, and no
                        // scratch __Flag column is added.
                        int CurrentConditionQuantity = dtDetail.Select("_IsCondition=1 AND _IsContent=0").Length;
                        int CurrentContentQuantity = dtDetail.Select("_IsContent=1 AND _IsCondition=0").Length;
                        int Both = dtDetail.Select("_IsCondition=1 AND _IsContent=1").Length;
                        int realConditionQuantity = 0;
                        int realSpromoQuantity = 0;
                        int spromoQuantity = 0;
                        decimal TotalPrice = 0.0M;
                        int times = 0;
                        decimal SpecialPrice = 0.0M;
                        bool GetRealCount = false;
                        int TConditionQuantity = CurrentConditionQuantity + Both;
                        int TContentQuantity = CurrentContentQuantity + Both;
                        for (int i = 0; i < dtConfig.Rows.Count; i++)
                        {
                            int ConditionQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["ConditionQuantity"]);
                            decimal surcharge = ConvertService.ConvertToDecimal(dtConfig.Rows[i]["Surcharge"]);
                            int SPromoQuantity = ConvertService.ConvertToInt(dtConfig.Rows[i]["SPromoQuantity"]);

                            if (TConditionQuantity < ConditionQuantity) continue;
                            realConditionQuantity = ConditionQuantity;
                            realSpromoQuantity = SPromoQuantity;
                            if (TConditionQuantity + CurrentContentQuantity < ConditionQuantity + SPromoQuantity || SPromoQuantity > TContentQuantity)
                                continue;
                            // times starts as the number of main-plus-gift bundles all lines can
                            // form. It is replaced by the main-side multiple when gift-only lines
                            // exceed what that multiple needs, or else by the gift-only multiple.
                            // Example with 6 main lines, 3 gift-only lines and tier 2 + 1: it
                            // starts at 9 / 3 = 3, need is 3 × 1 = 3, and 3 is not more than 3, so
                            // times = 3 / 1 = 3.
                            times = (TConditionQuantity + CurrentContentQuantity) / (ConditionQuantity + SPromoQuantity);
                            if (TConditionQuantity / ConditionQuantity > 0)
                            {
                                // When there are no gift-only lines, the starting bundle count
                                // stays and shared lines supply the gifts. For example, 4 shared
                                // lines with tier 2 + 1 give 4 / 3 = 1.
                                int needContentQuantity = TConditionQuantity / ConditionQuantity * SPromoQuantity;
                                if (CurrentContentQuantity > needContentQuantity)
                                {
                                    times = TConditionQuantity / ConditionQuantity;
                                }
                                else if (CurrentContentQuantity > 0)
                                {
                                    times = CurrentContentQuantity / SPromoQuantity;
                                }
                            }
                            GetRealCount = true;
                            realConditionQuantity = ConditionQuantity;
                            spromoQuantity = SPromoQuantity;
                            SpecialPrice = surcharge;
                            break;
                        }

                        // Returns without committing when no tier fits. This branch added no
                        // scratch column, so nothing needs removing.
                        if (!GetRealCount && spromoQuantity == 0)
                        {
                            return ds;
                        }
                        // Only loop mode multiplies the gift count. times itself is not capped to
                        // 1 here outside loop mode, so numPrice below counts every computed
                        // application.
                        if (loopExec)
                        {
                            if (times >= 2)
                            {
                                realSpromoQuantity = times * spromoQuantity;
                            }
                        }

                        decimal price = 0.0M;
                        // The shared DefaultView again. priceType 2 orders gifts by RetailPrice, a
                        // column the other branches do not sort on.
                        DataView vSpromo = dtDetail.DefaultView;
                        vSpromo.RowFilter = "_IsContent=1 AND RetailPriceUP<>0";
                        if (priceType == 1)
                        {
                            vSpromo.Sort = "_IsCondition DESC,UnitPrice DESC";
                        }
                        else if (priceType == 2)
                        {
                            vSpromo.Sort = "_IsCondition DESC,RetailPrice DESC";
                        }
                        else
                        {
                            vSpromo.Sort = "_IsCondition DESC,RetailPriceUP DESC";
                        }
                        int count = 0;
                        int numPrice = realConditionQuantity * times;
                        for (int j = vSpromo.Count - 1; j >= 0 && count < realSpromoQuantity; j--)
                        {
                            DataRow drSpromo = vSpromo[j].Row;
                            SPromoEx.UpdateSaleStatus(spromoID, drSpromo);
                            drSpromo["_IsCondition"] = (-1);
                            price = price + ConvertService.ConvertToDecimal(drSpromo["Amount"]);
                            count++;
                        }

                        if (SPromoEx.GetPropValue(spromoID, "GoodsSpromoType") != "1")
                        {
                            // This main-item view has no sort, so the first numPrice main lines in
                            // table order are repriced.
                            DataView viewCondition = new DataView(dtDetail);
                            viewCondition.RowFilter = "_IsCondition = 1";
                            for (int j = 0; j < viewCondition.Count && j < numPrice; j++)
                            {
                                DataRow drCondition = viewCondition[j].Row;
                                if (priceType == 1/*原价取价，设置成UnitPrice*/)
                                {
                                    drCondition["RetailPriceUP"] = drCondition["UnitPrice"];
                                }
                                SPromoEx.UpdateSaleStatus(spromoID, drCondition);
                                SPromoEx.CalByDiscountPrice(drCondition, discountDigit, discountPriceType);
                            }
                        }

                        // Rounded-up started applications as in MaxPay, multiplied by
                        // SpecialPrice.
                        int realtimes = count / spromoQuantity;
                        if (spromoQuantity * realtimes < count)
                            realtimes++;
                        TotalPrice = realtimes * SpecialPrice;

                        #region 特卖方式新处理

                        string sort = vSpromo.Sort;
                        decimal ttotal = 0.0M;
                        // Sort is cleared before filtering on -1, so the split runs in table order
                        // and the remainder falls on the last such row. The saved sort is put back
                        // when at least one row was split.
                        vSpromo.Sort = "";
                        vSpromo.RowFilter = "_IsCondition=-1";
                        if (vSpromo.Count >= 1)
                        {
                            decimal allavepre = decimal.One / vSpromo.Count;
                            for (int vi = 0; vi < vSpromo.Count; vi++)
                            {
                                DataRow dr = vSpromo[vi].Row;
                                if (vi == vSpromo.Count - 1)
                                {
                                    dr["Amount"] = TotalPrice - ttotal;
                                }
                                else
                                {
                                    decimal avePrePrice = Common.ConvertToDecimal(discountPriceType, allavepre * TotalPrice);
                                    if (discountDigit != -1)
                                        avePrePrice = Math.Round(avePrePrice, discountDigit, MidpointRounding.AwayFromZero);
                                    ttotal = ttotal + avePrePrice;
                                    dr["Amount"] = avePrePrice;
                                }
                                SPromoEx.CalByAmount(dr, discountDigit, discountPriceType);
                            }
                            vSpromo.Sort = sort;
                        }
                        #endregion

                    }
                    #endregion
                }
                #endregion
                #region 处理2,主商品为大小写（对应的分组统一标识）
                else if (ConditionGroupType == 2)
                {
                    bool b = false;
                    int matchCount = 0;
                    List<string> ConditionIdListStr = new List<string>();
                    SPromoEx.CheckConditionGoods(fact, cnn, spromoID, tbDetail, ref ConditionIdListStr, out matchCount, out b);
                    if (!dtDetail.Columns.Contains("__ConditionFlag"))
                        dtDetail.Columns.Add("__ConditionFlag", typeof(int));
                    if (!dtDetail.Columns.Contains("__GroupIDFlag"))
                        dtDetail.Columns.Add("__GroupIDFlag");
                    if (!dtDetail.Columns.Contains("__GroupIDFlagLength"))
                        dtDetail.Columns.Add("__GroupIDFlagLength", typeof(int));
                    
                    foreach (DataRow dr in dtDetail.Rows)
                    {
                        string goodsid = ConvertService.ConvertToString(dr["GoodsID"]).Trim();
                        for (int j = 1; j <= ConditionIdListStr.Count; j++)
                        {
                            string whereLastSql = ConditionIdListStr[j];
                            using (DbCommand cmd = cnn.CreateCommand())
                            {
                                string sqlCheckConditionGoods = string.Format(@"SELECT COUNT(0) FROM Goods g WHERE g.Goods_No=? AND ({0})", whereLastSql);
                                cmd.CommandText = sqlCheckConditionGoods;
                                DbParameter p1 = fact.CreateParameter(); p1.Value = goodsid;
                                cmd.Parameters.Add(p1);
                                if (ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1)
                                {
                                    string m1 = ConvertService.ConvertToString(dr["__GroupIDFlag"]) + "," + j.ToString();
                                    dr["__GroupIDFlag"] = m1;
                                    dr["__GroupIDFlagLength"] = m1.Length;
                                } 
                            }
                        }
                    }
                        
                    if (!loopExec)//获取数量后要做处理。
                    {
                        ArrayList finishData = new ArrayList();
                        DataView checkView1 = new DataView(dtDetail);
                        checkView1.RowFilter = string.Format(@"__GroupIDFlagLength IS NOT NULL");
                        checkView1.Sort = "__GroupIDFlagLength ASC";
                        bool issuccess = false;
                        for (int i = 0; i < checkView1.Count; i++)
                        {
                            DataRow curRow = checkView1[i].Row;
                            string thatgroupid = string.Empty;
                            string whichConditionWeApply = ConvertService.ConvertToString(curRow["__GroupIDFlag"]);
                            if (string.IsNullOrEmpty(whichConditionWeApply))
                                continue;
                            string[] conditionWeApplys = whichConditionWeApply.Remove(0, 1).Split(new char[] { ',' });
                            
                            foreach (string s in conditionWeApplys)
                            {
                                if (finishData.Contains(s))
                                {
                                    continue;
                                }
                                else
                                {
                                    finishData.Add(s);
                                    curRow["__ConditionFlag"] = 1;
                                    break;
                                }
                            }
                            if (finishData.Count >= dtConfigGroup.Rows.Count)
                            {
                                issuccess = true;
                                break;
                            }
                        }
                    }

                    if (dtDetail.Columns.Contains("__Flag"))
                        dtDetail.Columns.Remove("__Flag");
                    if (dtDetail.Columns.Contains("__GroupIDFlag"))
                        dtDetail.Columns.Remove("__GroupIDFlag");
                    if (dtDetail.Columns.Contains("__ConditionFlag"))
                        dtDetail.Columns.Remove("__ConditionFlag");
                    ds.AcceptChanges();
                }
                #endregion
                // The MaxPay, PriceGiftSortType and default branches end here instead of returning
                // on their own. Their edits to dtDetail are therefore still pending changes in the
                // returned DataSet.
                return ds;
            }
        }
        /// <summary>
        /// Counts how many whole applications of one tier fit when each line can be used only once.
        /// ExecTimes is an upper bound, min(main rows / ConditionQuantity, gift rows /
        /// SPromoQuantity), with shared lines counted on both sides. Each simulated round marks
        /// ConditionQuantity unused main rows and SPromoQuantity unused gift rows with Execute = 1,
        /// and stops when either side runs short. Example: two shared lines with tier 1 + 1 give a
        /// bound of 2, but round two finds no unused main row, so 1 is returned.
        /// </summary>
        private static int CalcTimes(DataRow drSpromo, DataTable dtSaleDetail)
        {
            // Works on its own copy, so the Execute column and its marks never reach the caller's
            // table.
            DataTable dtSaleDetail1 = dtSaleDetail.Copy();
            dtSaleDetail1.Columns.Add("Execute", typeof(int));
            int ConditionSum = dtSaleDetail1.Select("_IsCondition=1 ").Length;
            int PromoSum = dtSaleDetail1.Select("_IsContent=1 ").Length;
            int ConditionQuantity = ConvertService.ConvertToInt(drSpromo["ConditionQuantity"]);
            int spromoQuantity = ConvertService.ConvertToInt(drSpromo["SPromoQuantity"]);
            decimal surcharge = ConvertService.ConvertToDecimal(drSpromo["Surcharge"]);

            int ConditionTimes = ConditionSum / ConditionQuantity;//主商品倍数
            int PromoTimes = PromoSum / spromoQuantity;//赠品倍数
            int ExecTimes = 0;
            if (ConditionTimes > PromoTimes)
            {
                ExecTimes = PromoTimes;
            }
            else
            {
                ExecTimes = ConditionTimes;
            }
            int Times = 0;
            for (int i = 1; i <= ExecTimes; i++)
            {
                // In each round, main rows are taken before gifts, so a shared line still unused
                // goes to the main side first and is then excluded from the gift query by its
                // Execute mark.
                DataRow[] rs = dtSaleDetail1.Select("ISNULL(Execute,0) = 0 AND _IsCondition = 1 ");

                if (rs.Length >= ConditionQuantity)
                {
                    for (int j = 0; j < ConditionQuantity; j++)
                    {
                        rs[j]["Execute"] = 1;
                    }
                }
                else
                {
                    break;
                }

                rs = dtSaleDetail1.Select("ISNULL(Execute,0) = 0 AND _IsContent = 1 ");
                if (rs.Length >= spromoQuantity)
                {
                    for (int j = 0; j < spromoQuantity; j++)
                    {
                        rs[j]["Execute"] = 1;
                    }
                }
                else
                {
                    break;
                }
                Times++;
            }

            return Times;
        }
        /// <summary>
        /// Pre-check using the smallest ConditionQuantity and the smallest SPromoQuantity over all
        /// tiers, which may come from different tiers. In a scratch copy, it reserves up to that
        /// many shared main-and-gift lines (lowest ID first) as main items. It then requires either
        /// enough remaining gift lines, or enough gift lines overall plus enough non-reserved main
        /// lines. Finally, the main lines must reach the smallest ConditionQuantity. With tier 2 +
        /// 1, two shared lines fail and three shared lines pass.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            int ConditionSum = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // COUNT(Quantity) counts rows with a non-null Quantity, not the sum of quantities.
                string sql = @"SELECT COUNT(Quantity) FROM [{0}] WHERE _IsCondition=1";
                cmd.CommandText = string.Format(sql, tbDetail);
                ConditionSum = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            int ConditionQuantity = 0;
            using (DbCommand cmd2 = cnn.CreateCommand())
            {
                string sql = @"SELECT MIN(ConditionQuantity) FROM SPromoExSpType1 WHERE SPromoID=? ";
                cmd2.CommandText = sql;
                DbParameter p = fact.CreateParameter(); p.Value = spromoID;
                cmd2.Parameters.Add(p);
                ConditionQuantity = ConvertService.ConvertToInt(cmd2.ExecuteScalar());
            }
            int ExecuteCount = 0;
            int IsContentSum = 0;
            int IsCountContentSum = 0;
            using (DbCommand cmd4 = cnn.CreateCommand())
            {
                string sql = "";
                //先处理临时表
                StringBuilder sb = new StringBuilder();
                // The copy is named after the sale table with Copy appended and is dropped again
                // below, so the original temp table keeps its flags. As a SQLite TEMP table, it is
                // visible only on this connection.
                string tb1 = string.Format("{0}{1}", tbDetail, "Copy");
                sb.Clear();
                sb.AppendLine("CREATE TEMP TABLE [" + tb1 + "] AS ");
                sb.AppendLine("SELECT * FROM [" + tbDetail + "]");
                cmd4.CommandText = sb.ToString();
                cmd4.ExecuteNonQuery();

                // LIMIT takes the smallest ConditionQuantity, formatted into the SQL as an
                // integer. ORDER BY ID makes the lowest IDs the reserved ones.
                sql = string.Format("SELECT * FROM [{0}] WHERE _IsCondition=1 AND _IsContent = 1 ORDER BY ID Limit {1} ", tb1, ConditionQuantity);
                cmd4.CommandText = sql;
                DbDataAdapter adapter01 = fact.CreateDataAdapter();
                adapter01.SelectCommand = cmd4;
                DataSet dsSPromoEx01 = new DataSet();
                adapter01.Fill(dsSPromoEx01);
                DataTable dtConfigGroup01 = dsSPromoEx01.Tables[0];
                foreach (DataRow dr in dtConfigGroup01.Rows)
                {
                    // Clearing both flags on each reserved row removes it from both the gift count
                    // and the main count of the copy, as if it had been spent as a main item.
                    sql = string.Format("UPDATE [{0}] SET _IsContent = 0,_IsCondition=0 WHERE ID = ?", tb1);
                    cmd4.CommandText = sql;
                    cmd4.Parameters.Clear();
                    DbParameter pID = fact.CreateParameter(); pID.Value = dr["ID"];
                    cmd4.Parameters.Add(pID);
                    cmd4.ExecuteNonQuery();
                }
                cmd4.Parameters.Clear();
                sql = @"SELECT COUNT(Quantity) FROM [{0}] WHERE _IsContent=1";
                cmd4.CommandText = string.Format(sql, tb1);
                IsContentSum = ConvertService.ConvertToInt(cmd4.ExecuteScalar());
                sql = @"SELECT COUNT(Quantity) FROM [{0}] WHERE _IsContent=1";
                cmd4.CommandText = string.Format(sql, tbDetail);
                IsCountContentSum = ConvertService.ConvertToInt(cmd4.ExecuteScalar());
                sql = @"SELECT COUNT(Quantity) FROM [{0}] WHERE _IsCondition=1";
                cmd4.CommandText = string.Format(sql, tb1);
                ExecuteCount = ConvertService.ConvertToInt(cmd4.ExecuteScalar());
                sb.Clear();
                sb.AppendLine("DROP TABLE [" + tb1 + "] ");
                cmd4.CommandText = sb.ToString();
                cmd4.ExecuteNonQuery();
            }
            int spromoQuantity = 0;
            using (DbCommand cmd3 = cnn.CreateCommand())
            {
                string sql = @"SELECT MIN(SPromoQuantity) FROM SPromoExSpType1 WHERE SPromoID=? ";
                cmd3.CommandText = sql;
                DbParameter p = fact.CreateParameter(); p.Value = spromoID;
                cmd3.Parameters.Add(p);
                spromoQuantity = ConvertService.ConvertToInt(cmd3.ExecuteScalar());
            }
            // Too few gifts remain once the shared lines are reserved. The sale still passes this
            // test if the original table has enough gift lines and the non-reserved main lines
            // alone reach the smallest ConditionQuantity, so the shared lines can serve as gifts
            // instead. Example with tier 2 + 1 and two shared lines: copy gifts 0, original gifts
            // 2, ExecuteCount 0 < 2, so false.
            if (IsContentSum < spromoQuantity)
            {
                if (IsCountContentSum < spromoQuantity)
                {
                    return false;
                }
                else
                {
                    if (ConditionQuantity > ExecuteCount)
                    {
                        return false;
                    }
                }
            }
            // Last test against all main lines, shared ones included. For example, three shared
            // lines with tier 2 + 1 leave one gift in the copy and give ConditionSum 3 ≥ 2, so
            // true.
            if (ConditionQuantity > ConditionSum)
            {
                return false;
            }
            return true;
        }
    }
}
