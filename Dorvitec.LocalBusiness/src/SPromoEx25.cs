/*
 * Applies a bundle promotion to the sale lines in a DataSet's "Detail" table. It rewrites prices
 * and amounts on qualifying lines in place and returns the same DataSet. ExecSPromoEx first copies
 * the lines into a temporary database table so CheckSPromoEx can count condition and content lines
 * with SQL and apply member birthday limits, then lets an optional plugin run before any price
 * changes. Tiers come from SPromoExSpType25, largest ConditionQuantity first. With SuitType "1"
 * the first tier the cart meets discounts every content line and spreads its surcharge by amount;
 * otherwise every tier the cart meets discounts whole groups of content lines. A temporary
 * _OriDiscount column holds each line's starting Discount and is removed on every return after the
 * plugin step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using PluginManager;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 折扣下，最先匹配的规则是商品数量最多的
    /// 折扣内，数量适用相同时，优先匹配特价商品较多/价格较低的
    /// redmine 4532
    /// </summary>
    public class SPromoEx25
    {
        /// <summary>
        /// 套装25
        /// 折扣下，最先匹配的规则是商品数量最多的
        /// 折扣内，数量适用相同时，优先匹配特价商品较多/价格较低的
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="ds"></param>
        /// <param name="vip"></param>
        /// <param name="loopExec"></param>
        /// <param name="discountDigit"></param>
        /// <param name="discountPriceType"></param>
        /// <param name="discountAmount"></param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx
        (string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            DataTable dtDetail = ds.Tables["Detail"];
            // The out value is assigned before any return, as C# requires on every exit path.
            discountAmount = 0.0m;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // The ## prefix follows SQL Server's naming for a global temporary table, and the
                // GUID in "N" form (32 hex digits, no dashes) gives each call its own table name.
                string tbDetail = "##" + Guid.NewGuid().ToString("N");
                // The line copy written here is what CheckSPromoEx counts with SQL; the in-memory
                // dtDetail stays the table that gets priced.
                new GenericBusiness().WriteTableToDB(fact, cnn, null, dtDetail, tbDetail, true, true);
                // A failed check returns before _OriDiscount is added, so there is nothing to
                // clean up on this path.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip))
                    return ds;
                // 执行基础检查方法之后的插件
                object objPluginFunc = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                if (objPluginFunc != null)
                {
                    Dictionary<string, object> dicParam = new Dictionary<string, object>();
                    // The plugin gets the live Detail table object, so any edits it makes are seen
                    // by all pricing below.
                    dicParam.Add("Detail", dtDetail);
                    ICheckSPromoEx pluginFunc = (ICheckSPromoEx)objPluginFunc;
                    pluginFunc.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail, vip, dicParam);
                }
                // Added only after the checks pass; each later return removes it so the caller's
                // table keeps its column set.
                dtDetail.Columns.Add("_OriDiscount", typeof(decimal));
                foreach (DataRow dr in dtDetail.Rows)
                {
                    dr["_OriDiscount"] = dr["Discount"];// 记录原始零售折扣
                }
                DataTable dt = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Largest ConditionQuantity first, so the first-match loop below picks the
                    // biggest tier the cart can meet; the '?' placeholder is bound by position
                    // from p1.
                    string sql = @"SELECT * FROM SPromoExSpType25
                        WHERE SPromoID=? 
                        ORDER BY ConditionQuantity DESC
                    ";

                    DbParameter p1 = fact.CreateParameter();
                    p1.Value = spromoID;
                    cmd.Parameters.Add(p1);


                    cmd.CommandText = sql;
                    DbDataAdapter dad = fact.CreateDataAdapter();
                    dad.SelectCommand = cmd;

                    DataSet ds1 = new DataSet();
                    dad.Fill(ds1);
                    dt = ds1.Tables[0];
                    // No tiers for this promotion: drop the helper column and hand back the lines
                    // unchanged.
                    if (!(dt.Rows.Count > 0))
                    {
                        DataTable dtDetailContent = ds.Tables["Detail"];
                        if (dtDetailContent.Columns.Contains("_OriDiscount"))
                            dtDetailContent.Columns.Remove("_OriDiscount");

                        return ds;
                    }
                }

                // These are row counts, not sums of Quantity: a line with Quantity 3 counts once,
                // and a line flagged both ways counts in both totals.
                int conditionQuantity = dtDetail.Select("_IsCondition=1").Length;
                int contentQuantity = dtDetail.Select("_IsContent=1").Length;
                decimal discount = 0.0M;
                decimal surcharge = 0.0M;
                bool executable = false;
                foreach (DataRow dr in dt.Rows)
                {
                    int ruleConditionNum = ConvertService.ConvertToInt(dr["ConditionQuantity"]);
                    int ruleContentNum = ConvertService.ConvertToInt(dr["ContentQuantity"]);
                    decimal ruleSurcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                    decimal ruleDiscount = ConvertService.ConvertToDecimal(dr["Discount"]);
                    // Example: tiers 3+1 and 2+1 with 2 condition and 2 content lines; 3+1 fails,
                    // 2+1 matches, and its Discount and Surcharge are kept. Only the SuitType
                    // branch uses these two values.
                    if (conditionQuantity >= ruleConditionNum && contentQuantity >= ruleContentNum)
                    {
                        executable = true;
                        discount = ruleDiscount;
                        surcharge = ruleSurcharge;
                        break;
                    }
                }
                // No tier fits the cart, so the lines are returned unchanged apart from removing
                // the helper column.
                if (!executable)
                {
                    DataTable dtDetailContent = ds.Tables["Detail"];
                    if (dtDetailContent.Columns.Contains("_OriDiscount"))
                        dtDetailContent.Columns.Remove("_OriDiscount");
                    return ds;
                }

                // With PriceType "1" every condition line is repriced from UnitPrice instead of
                // its current RetailPriceUP before CalByDiscountPrice recomputes the row.
                bool priceType = "1" == SPromoEx.GetPropValue(spromoID, "PriceType");
                if (priceType)
                {// 特价，按零售价计算折扣
                    DataView dvCondition = new DataView(dtDetail);
                    dvCondition.RowFilter = "_IsCondition = 1";
                    for (int rowIndex = 0; rowIndex < dvCondition.Count; rowIndex++)
                    {
                        DataRow dr = dvCondition[rowIndex].Row;
                        dr["RetailPriceUP"] = dr["UnitPrice"];// 特价按原始零售价计算
                        SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                    }
                }

                // 2007-01-11 加赠可不为0
                // 套装方式，加赠：加赠优先，先按加赠分配到满足最小组合条件数的所有符合条件的商品上，最后将剩余的加赠折扣按销售金额分摊
                // 其他方式，按零售价优先算出折扣，另外次序按规则的折扣从小到大
                if ("1" == SPromoEx.GetPropValue(spromoID, "SuitType"))
                {
                    // This branch filters the table's shared DefaultView, not a private view, so
                    // the RowFilter set here applies to dtDetail.DefaultView.
                    DataView dvContent = dtDetail.DefaultView;
                    dvContent.RowFilter = "_IsContent=1";
                    decimal amountCondition = 0.0m;
                    for (int rowIndex = 0; rowIndex < dvContent.Count; rowIndex++)
                    {
                        DataRow dr = dvContent[rowIndex].Row;
                        SPromoEx.UpdateSaleStatus(spromoID, dr);
                        if (priceType)
                        {// 特价，按零售价计算折扣
                            // Example: discount 0.8 and UnitPrice 50 give RetailPriceUp 40 before
                            // CalByDiscountPrice recomputes the row.
                            dr["RetailPriceUp"] = discount * ConvertService.ConvertToDecimal(dr["UnitPrice"]);
                        }
                        else
                        {
                            dr["RetailPriceUp"] = discount * ConvertService.ConvertToDecimal(dr["RetailPriceUp"]);
                        }
                        SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                        // The total covers every content line after discounting, including lines
                        // the lSale filter below leaves out.
                        amountCondition += ConvertService.ConvertToDecimal(dr["Amount"]);
                    }
                    if (surcharge != 0)
                    {
                        decimal totalSurcharge = 0.0m;
                        // Only content lines whose lSale starts with 促销 take a share of the
                        // surcharge.
                        dvContent.RowFilter = "lSale LIKE '促销%' AND _IsContent=1";
                        //通过金额计算加赠！
                        for (int rowIndex = 0; rowIndex < dvContent.Count; rowIndex++)
                        {
                            DataRowView drv = dvContent[rowIndex];
                            decimal amount = ConvertService.ConvertToDecimal(drv["Amount"]);
                            // The last line absorbs what is left, so the rounded shares always add
                            // up to exactly the surcharge.
                            if (rowIndex == dvContent.Count - 1)
                            {
                                drv["Amount"] = amount + (surcharge - totalSurcharge);
                            }
                            else
                            {
                                // Each share is weighted by the line's amount against the content
                                // amount total computed above. If that total is 0, the surcharge
                                // is split evenly.
                                decimal per = amountCondition != 0m ? amount / amountCondition : 1m / dvContent.Count;
                                // Example: amounts 30 and 70 with total 100 and surcharge 10; the
                                // first line gets 0.3 × 10 = 3 and the last gets 10 − 3 = 7.
                                decimal s = Common.ConvertToDecimal(discountPriceType, per * surcharge);
                                // A discountDigit of -1 skips rounding; AwayFromZero turns 2.345
                                // at 2 digits into 2.35.
                                if (discountDigit != -1)
                                    s = Math.Round(s, discountDigit, MidpointRounding.AwayFromZero);
                                totalSurcharge += s;
                                drv["Amount"] = amount + s;
                            }
                            // The row is recomputed from its new Amount, and EndEdit commits the
                            // edit made through the view.
                            SPromoEx.CalByAmount(drv.Row, discountDigit, discountPriceType);
                            drv.EndEdit();
                        }
                    }
                }
                else
                {
                    DataTable dtContent = null;
                    // A separate DataView over dtDetail, so sorting it leaves the DefaultView
                    // alone; its rows are the caller's real lines.
                    DataView dvContent = new DataView(dtDetail);
                    dvContent.RowFilter = "_IsContent=1";
                    bool orderByPrice = false;
                    if (1 == ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "DiscountOrder")))
                    {
                        orderByPrice = true;
                        // With DiscountOrder 1 the cheapest content lines are picked first.
                        dvContent.Sort = "UnitPrice ASC";
                    }

                    // 从数量最多的规则开始对商品进行匹配
                    DataView dvRule = dt.DefaultView;
                    dvRule.Sort = "ConditionQuantity DESC";
                    int valContentCount = dvContent.Count;
                    int valConditionCount = ConvertService.ConvertToInt(dtDetail.Compute("Count(_IsCondition)", "_IsCondition=1"));
                    int valBothCount = ConvertService.ConvertToInt(dtDetail.Compute("Count(_IsCondition)", "_IsCondition=1 AND _IsContent=1"));

                    // Unlike the SuitType branch there is no break: every tier the cart meets
                    // runs, largest first, against the same dvContent lines.
                    for (int rowIndex = 0; rowIndex < dvRule.Count; rowIndex++)
                    {
                        // A fresh copy per tier lets _Flag and GroupID be added again without a
                        // duplicate-column error, and keeps the trial grouping off dtDetail.
                        dtContent = dtDetail.Copy();//dtContext用来取消被选中的
                        DataRow dr = dvRule[rowIndex].Row;
                        int conConditionQty = ConvertService.ConvertToInt(dr["ConditionQuantity"]);
                        int conContentQty = ConvertService.ConvertToInt(dr["ContentQuantity"]);
                        decimal conSurcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                        decimal conDiscount = ConvertService.ConvertToDecimal(dr["Discount"]);

                        // 满足规则的必选和可选数量 否则跳过该规则
                        if (valConditionCount >= conConditionQty && valContentCount >= conContentQty)
                        {
                            dtContent.Columns.Add("_Flag", typeof(int));// 用于标记满足各规则的商品,发生变化时清除以便重用
                            dtContent.Columns.Add("GroupID", typeof(int));

                            foreach (DataRow tmpDr in dtContent.Rows)
                            {
                                tmpDr["_Flag"] = -1;
                                tmpDr["GroupID"] = 0;
                            }

                            int maxNecessaryGroups = 0;// 可执行最大的必选组数
                            // valConditionCount / conConditionQty is already integer division, so
                            // Floor does not change it; 7 lines and a tier of 3 give 2 groups.
                            if (conConditionQty != 0) maxNecessaryGroups = ConvertService.ConvertToInt(Math.Floor(ConvertService.ConvertToDecimal(valConditionCount / conConditionQty)));

                            int maxContextGroups = 0; // 可执行最大的加赠组数
                            if (conContentQty != 0) maxContextGroups = ConvertService.ConvertToInt(Math.Floor(ConvertService.ConvertToDecimal(valContentCount / conContentQty)));

                            // 分配给商品能实际执行的最大组数
                            int maxGroups = maxNecessaryGroups;
                            // maxGroups is the smaller count, so a zero ContentQuantity or
                            // ConditionQuantity yields no groups.
                            if (maxNecessaryGroups > maxContextGroups) maxGroups = maxContextGroups;

                            // A trial grouping that gives each line ID to at most one group; it
                            // reveals when lines carrying both flags cannot fill as many groups as
                            // the simple division suggests.
                            DataTable dtGroup = new DataTable("Group");
                            dtGroup.Columns.Add("GroupID", typeof(int));
                            dtGroup.Columns.Add("ID", typeof(int));
                            dtGroup.Columns.Add("Type", typeof(string));

                            int pressingGroupID = 0;
                            int pressingGroupCount = 0;

                            for (int groupID = 1; groupID <= maxGroups; groupID++)
                            {
                                int tmpConNecessaryQty = 0;
                                // Condition lines that are not also content lines sort first
                                // (_IsContent ASC), so dual-role lines stay free for the content
                                // pass below.
                                DataRow[] crrows = dtContent.Select("_IsCondition = 1 ", "_IsContent ASC ");
                                foreach (DataRow crrow in crrows)
                                {
                                    int tmpID = ConvertService.ConvertToInt(crrow["ID"]);

                                    // The ID check across all groups keeps a dual-role line from
                                    // serving as both condition and content, or from joining two
                                    // groups.
                                    if (dtGroup.Select(string.Format("ID = {0}", tmpID)).Length == 0)
                                    {
                                        AddGroupItem(dtGroup, groupID, tmpID, "C");
                                        tmpConNecessaryQty++;
                                    }
                                    // If the candidates run out before the count is met, the group
                                    // is left short; that shortfall is measured below.
                                    if (tmpConNecessaryQty == conConditionQty) break;
                                }

                                int tmpConSelectiveQty = 0;
                                // Content-only lines come first here, so dual-role lines are used
                                // only when needed.
                                DataRow[] crrows1 = dtContent.Select("_IsContent = 1 ", "_IsCondition ASC ");
                                foreach (DataRow crrow in crrows1)
                                {
                                    int tmpID = ConvertService.ConvertToInt(crrow["ID"]);

                                    if (dtGroup.Select(string.Format("ID = {0}", tmpID)).Length == 0)
                                    {
                                        AddGroupItem(dtGroup, groupID, tmpID, "T");
                                        tmpConSelectiveQty++;
                                    }
                                    if (tmpConSelectiveQty == conContentQty) break;
                                }
                            }

                            if (dtGroup.Rows.Count > 0)
                            {
                                pressingGroupID = ConvertService.ConvertToInt(dtGroup.Compute("MAX(GroupID)", ""));
                                pressingGroupCount = ConvertService.ConvertToInt(dtGroup.Compute("COUNT(ID)", string.Format("GroupID = {0}", pressingGroupID)));

                                // Example: 3 dual-role lines with tier 1+1 start at maxGroups 3;
                                // group 1 takes A and B, group 2 only C, group 3 nothing, so the
                                // last group has 1 < 2 members and maxGroups becomes 1.
                                if (pressingGroupCount < conConditionQty + conContentQty)
                                    maxGroups = pressingGroupID - 1;
                                else
                                    maxGroups = pressingGroupID;
                            }

                            // When the condition and content lines are exactly the same dual-role
                            // rows, each group uses condition plus content lines; 5 such lines
                            // with tier 2+1 give 5 / 3 = 1 group, replacing the trial result.
                            int either_qty = ConvertService.ConvertToInt(dtDetail.Compute("Count(_IsCondition)", "_IsCondition=1 AND _IsContent=1"));
                            if (either_qty > 0 && either_qty == valConditionCount && valConditionCount == valContentCount)
                            {
                                maxNecessaryGroups = 0;
                                maxContextGroups = 0;
                                if (conConditionQty != 0) maxNecessaryGroups = ConvertService.ConvertToInt(Math.Floor(ConvertService.ConvertToDecimal(valConditionCount / (conConditionQty + conContentQty))));

                                if (conContentQty != 0) maxContextGroups = ConvertService.ConvertToInt(Math.Floor(ConvertService.ConvertToDecimal(valContentCount / (conConditionQty + conContentQty))));

                                maxGroups = maxNecessaryGroups;
                                if (maxNecessaryGroups > maxContextGroups) maxGroups = maxContextGroups;
                            }

                            if (orderByPrice)
                            {
                                // _IsCondition ASC puts content-only lines ahead of dual-role
                                // ones; ID is the final key so equal rows keep a fixed order.
                                dvContent.Sort = "_IsCondition ASC,_IsContent DESC,UnitPrice ASC,ID ASC";//将满足条件的排在前面
                            }
                            else
                            {
                                dvContent.Sort = "_IsCondition ASC,_IsContent DESC,ID ASC";//将满足条件的排在前面
                            }

                            // Group g covers view positions (g−1)×ContentQuantity up to
                            // g×ContentQuantity−1; with ContentQuantity 2, group 2 takes positions
                            // 2 and 3. maxGroups never exceeds valContentCount / conContentQty, so
                            // these indexes stay inside the view.
                            for (int groupID = 1; groupID <= maxGroups; groupID++)
                            {
                                for (int conindex = 0; conindex < conContentQty; conindex++)
                                {
                                    int rowindex = conindex + (groupID - 1) * conContentQty;
                                    DataRow dr_content = dvContent[rowindex].Row;

                                    // 商品是否已满足过其他规则,且优先级比较高
                                    if (ConvertService.ConvertToString(dr_content["Spromoinfo"]).Trim() != "")
                                        continue;		// 是则不处理

                                    // A line with non-blank Spromoinfo is skipped above without
                                    // moving the slice, so that group ends up with fewer
                                    // discounted lines.
                                    SPromoEx.UpdateSaleStatus(spromoID, dr_content);
                                    if (priceType)
                                    {// 特价，按零售价计算折扣
                                        // In PriceType "1" mode the tier discount is applied to
                                        // UnitPrice; otherwise it multiplies the line's current
                                        // RetailPriceUp.
                                        dr_content["RetailPriceUp"] = conDiscount * ConvertService.ConvertToDecimal(dr_content["UnitPrice"]);
                                    }
                                    else
                                    {
                                        dr_content["RetailPriceUp"] = conDiscount * ConvertService.ConvertToDecimal(dr_content["RetailPriceUp"]);
                                    }

                                    // 此处零售价(RetailPrice)不一定指的是实际零售的价格. 当特价使用UnitPrice将该特价变量
                                    SPromoEx.CalByDiscountPrice(dr_content, discountDigit, discountPriceType);

                                    decimal retailPrice = ConvertService.ConvertToDecimal(dr_content["RetailPriceUP"]);
                                    // The surcharge is added per unit after discounting: UnitPrice
                                    // 100, discount 0.9 and surcharge 5 give 90, then 95, before
                                    // the second recalculation.
                                    dr_content["RetailPriceUP"] = retailPrice + conSurcharge;
                                    SPromoEx.CalByDiscountPrice(dr_content, discountDigit, discountPriceType);
                                    // EndEdit commits the change on dtDetail through the view.
                                    dvContent[rowindex].EndEdit();
                                }
                            }
                        }
                    }
                }

                // Final cleanup so the returned Detail table has the same columns it came in with.
                DataTable dtDetailContent1 = ds.Tables["Detail"];
                if (dtDetailContent1.Columns.Contains("_OriDiscount"))
                    dtDetailContent1.Columns.Remove("_OriDiscount");
                return ds;

            }
        }

        /// <summary>
        /// Returns false when the cart cannot meet the smallest tier, when shared condition and
        /// content lines cannot cover both minimums, or when a member's birthday rule excludes
        /// today; otherwise it returns true.
        /// </summary>
        public static bool CheckSPromoEx
        (DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            int valCondition = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // COUNT(Quantity) counts lines with a non-null Quantity, not the total quantity;
                // the table name is the GUID-based one from the caller.
                const string sqlCondition = @"SELECT COUNT(Quantity) FROM [{0}] WHERE _IsCondition=1";
                cmd.CommandText = string.Format(sqlCondition, tbDetail);
                valCondition = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            int needConditionCount = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Only the smallest tier matters here; which tier actually applies is decided by
                // the caller.
                const string sql = @"SELECT MIN(ConditionQuantity) FROM SPromoExSpType25 WHERE SPromoID=? ";
                cmd.CommandText = sql;
                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);
                needConditionCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            int valContent1 = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                const string sqlContent1 = @"SELECT COUNT(Quantity) FROM [{0}] WHERE _IsContent=1";
                cmd.CommandText = string.Format(sqlContent1, tbDetail);
                valContent1 = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            int valBoth = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                const string sqlBoth = @"SELECT COUNT(Quantity) FROM [{0}] WHERE _IsCondition=1 AND _IsContent=1";
                cmd.CommandText = string.Format(sqlBoth, tbDetail);
                valBoth = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            int needContentCount = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                const string sql = @"SELECT MIN(ContentQuantity) FROM SPromoExSpType25 WHERE SPromoID=? ";
                cmd.CommandText = sql;
                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);
                needContentCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            // Example: 1 condition line against a smallest ConditionQuantity of 2 fails at once.
            if (needConditionCount > valCondition || needContentCount > valContent1) return false;

            // both_qty=condition=content1 情况下特殊处理
            if (valBoth == valCondition && valCondition == valContent1)
            {
                // Example: 3 lines, all flagged both ways, against minimums 2 and 2 need 4
                // distinct lines, so the check fails.
                if (needContentCount + needConditionCount > valBoth)
                {
                    return false;
                }
            }

            // 团购特殊商品集合
            bool bHasThisContentGoods = false;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                const string sql = "SELECT COUNT(*) FROM [SPromoExGoodsContent] WHERE SpromoID=?";
                cmd.CommandText = sql;
                DbParameter p1 = fact.CreateParameter();
                p1.Value = spromoID;
                cmd.Parameters.Add(p1);
                bHasThisContentGoods = (ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0);
            }

            // 会员生日检查
            vip = (vip ?? string.Empty).Trim().ToUpper();
            // An empty or blank vip skips all birthday checks and reaches the final true.
            if (!string.IsNullOrEmpty(vip))
            {
                int iComare = -1;
                // BirthdayType is read as "day", "month", or a number of days around the birthday.
                string birthdayType = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();
                //判断会员生日
                DateTime birthDate = GetBirthDate(fact, cnn, vip);
                // GetBirthDate's result is compared against DateTime.MinValue to decide
                // membership.
                if (birthDate == DateTime.MinValue)
                    // 不是会员，则不享受优惠！
                    return false;
                DateTime now = DateTime.Today;
                if (!string.IsNullOrEmpty(birthdayType))
                {
                    string tmp = birthDate.ToString("yyyy-MM-dd");
                    // A stored date of 1900-01-01 is treated as no known birthday, so date-limited
                    // offers are refused.
                    if (tmp == "1900-01-01")
                        return false;

                    switch (birthdayType)
                    {
                        case "day":
                            // 按会员生日
                            if (now.Month != birthDate.Month || now.Day != birthDate.Day)
                                return false;
                            break;
                        case "month":
                            // 按会员月
                            if (now.Month != birthDate.Month)
                                return false;
                            break;
                        default:
                            // 输入具体天数 前后n天，偏移量由此计算，如果遇到了2月29日这种情况自动偏移2月28日
                            iComare = ConvertService.ConvertToInt(birthdayType);
                            // A value of 0 sets no date window, so any member passes.
                            if (iComare != 0)
                            {
                                // A February 29 birthday in a non-leap year is anchored on
                                // February 28 and widened by a day on each side; with n = 3 the
                                // window runs February 24 to March 4.
                                if (birthDate.Month == 2 && birthDate.Day == 29 && !DateTime.IsLeapYear(now.Year))
                                {
                                    var temp = new DateTime(now.Year, birthDate.Month, 28);
                                    var from = temp.AddDays(-iComare - 1);
                                    var to = temp.AddDays(iComare + 1);
                                    if (now < from || now > to)
                                        return false;
                                }
                                else
                                {
                                    // Example: birthday May 10 and n = 2 give May 8 to May 12 of
                                    // the current year, inclusive, since now is today at midnight.
                                    var temp = new DateTime(now.Year, birthDate.Month, birthDate.Day);
                                    var from = temp.AddDays(-iComare);
                                    var to = temp.AddDays(iComare);
                                    if (now < from || now > to)
                                        return false;
                                }
                            }
                            break;
                    }

                }
            }

            return true;
        }
        /// <summary>
        /// 获取会员出生日期
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static DateTime GetBirthDate(DbProviderFactory fact, DbConnection cnn, string vip)
        {
            // Reads BirthDate for the given Vip code; only the first row's first column is
            // returned.
            using (DbCommand cmd = cnn.CreateCommand())
            {
                const string sql = @"SELECT BirthDate FROM CustomerVip WHERE [CustomerVip].Vip=? ";
                DbParameter p1 = fact.CreateParameter();
                p1.Value = vip;
                cmd.Parameters.Add(p1);
                cmd.CommandText = sql;
                return ConvertService.ConvertToDateTime(cmd.ExecuteScalar());
            }
        }


        /// <summary>
        /// 设置商品分组
        /// </summary>
        /// <param name="dtGroup"></param>
        /// <param name="GroupID"></param>
        /// <param name="AutoID"></param>
        /// <param name="ItemType"></param>
        private static void AddGroupItem
        (DataTable dtGroup, int GroupID, int AutoID, string ItemType)
        {
            // Records one line's membership in a trial group; the caller passes "C" for a
            // condition line and "T" for a content line, and AutoID is the line's ID value.
            DataRow row = dtGroup.NewRow();
            row["GroupID"] = GroupID;
            row["ID"] = AutoID;
            row["Type"] = ItemType;
            dtGroup.Rows.Add(row);
        }
    }
}
