/*
 * Applies a spend-threshold promotion to the Detail rows of a sale: when the rows that qualify
 * reach a tier's ConditionAmount, up to SPromoQuantity of the dearest eligible rows are repriced
 * so that together they carry that tier's Surcharge. A registered IExtendSpromoExec plugin can
 * take over first. Otherwise the detail table is copied to a temporary database table, where
 * CheckSPromoEx tests the VIP birthday, monthly bill-count and minimum-amount rules in SQL before
 * any row is changed. Tiers are read from the highest ConditionAmount down, and each one works on
 * the shared DataTable through the _IsCondition and _IsContent flag columns; values of 2 and above
 * are reset after every tier. With loopExec a tier repeats over fresh condition groups and carries
 * each group's excess spend into the next; without it the tier applies once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using PluginManager;
using System.Reflection;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx3    // 满送促销
    {
        /// <summary>
        /// Returns the same DataSet it was given, with Detail rows edited in place. discountAmount
        /// stays 0 unless the plugin path supplies it. The early returns leave every row unchanged
        /// when the checks fail or the promotion has no tiers.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            DataTable dt = ds.Tables["Detail"];
            discountAmount = 0.0M;

            // The extension is looked up by interface name. When its ExtendSpromoExec returns
            // false for type 3, its DataSet and its discountAmount entry replace the built-in
            // calculation; a true return falls through to the code below.
            object plugin = new PluginManager.PluginManager().GetPluginFunction(typeof(IExtendSpromoExec).Name);
            if (plugin != null)
            {
                DataSet returnDs;
                Dictionary<string, object> args = new Dictionary<string, object>();
                args.Add("ds", ds);
                args.Add("vip", vip);
                args.Add("loopExec", loopExec);
                args.Add("discountDigit", discountDigit);
                args.Add("discountPriceType", discountPriceType);

                Dictionary<string, object> returnArgs;
                IExtendSpromoExec obj = (IExtendSpromoExec)plugin;
                if (!obj.ExtendSpromoExec(3, spromoID, args, out returnDs, out returnArgs))
                {
                    discountAmount = ConvertService.ConvertToDecimal(returnArgs["discountAmount"]);
                    return returnDs;
                }
            }


            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                // This connection holds the temporary table and runs every promotion query that
                // follows.
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // The ## prefix plus a GUID in N form (32 hex digits, no hyphens) gives each call
                // its own table name, which CheckSPromoEx splices into its SQL. The table is a
                // snapshot of dt taken before any flag or amount below changes.
                string tbTempDetail = "##" + Guid.NewGuid().ToString("N");
                new GenericBusiness().WriteTableToDB(fact, cnn, null, dt, tbTempDetail, true, true);

                // Passing true for useDiscountPrice keeps the threshold sum on Amount, or on
                // UnitPrice*Quantity under PriceType 1, and never on RetailPrice.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbTempDetail, vip, true))
                {
                    return ds;
                }

                DataTable dtSPromo = null;   //读取详细促销信息
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Descending order makes the largest threshold the first tier tried. The ?
                    // placeholder is positional and is bound by the single parameter added next.
                    string sql = @"SELECT * FROM SPromoExSpType3
                        WHERE SPromoID=?
                        ORDER BY ConditionAmount DESC
                    ";
                    DbParameter para = fact.CreateParameter();
                    para.Value = spromoID;
                    cmd.Parameters.Add(para);

                    cmd.CommandText = sql;
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet dsTemp = new DataSet();
                    adp.Fill(dsTemp);
                    dtSPromo = dsTemp.Tables[0];
                    if (dtSPromo.Rows.Count <= 0)
                    {
                        return ds;
                    }
                }

                // When PriceType is "1", every per-row sum below reads UnitPrice instead of
                // Amount.
                bool bPriceType = ("1" == SPromoEx.GetPropValue(spromoID, "PriceType"));   //是否按手工价计算


                DataView dv = new DataView(dt);
                // Rows with a lower _IsContent come first, so rows that cannot be chosen for
                // repricing are spent toward the threshold before eligible ones. Within that
                // order, dearer rows come first, so fewer rows are needed to reach the threshold.
                dv.Sort = "_IsContent ASC,_IsCondition DESC,RetailPrice DESC";   //按照结算的商品从大到小排序
                // dtCalc keeps, for each condition group number SN, the spend left over after that
                // group met the threshold. It is cleared whenever a tier is met.
                DataTable dtCalc = new DataTable("HasCalc");
                dtCalc.Columns.Add("SN", typeof(int));
                dtCalc.Columns.Add("Amount", typeof(decimal));

                // dtGift records which row IDs were chosen for repricing in each condition group.
                DataTable dtGift = new DataTable("Gift");
                dtGift.Columns.Add("SN", typeof(int));
                dtGift.Columns.Add("ID", typeof(int));

                foreach (DataRow dr in dtSPromo.Rows)
                {
                    decimal conditionAmount = ConvertService.ConvertToDecimal(dr["ConditionAmount"]);
                    decimal surcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                    int spromoQuantity = ConvertService.ConvertToInt(dr["SPromoQuantity"]);

                    decimal total = 0.0M;
                    // Tags rows as group 2 one at a time until the running total reaches the
                    // threshold. Example: with a threshold of 100 and rows of 60, 50 and 30 in
                    // view order, the first two are tagged 2 for a total of 110, and the 30 row
                    // stays at 1.
                    foreach (DataRowView drv in dv)
                    {
                        DataRow r = drv.Row;
                        if (ConvertService.ConvertToInt(r["_IsCondition"]) != 1)
                        {
                            continue;
                        }

                        total += ConvertService.ConvertToDecimal(r[bPriceType ? "UnitPrice" : "Amount"]);

                        r["_IsCondition"] = 2;


                        if (total >= conditionAmount)
                        {
                            break;
                        }
                    }


                    // If the rows run out before the threshold is reached, the tier is skipped,
                    // and the rows just tagged 2 go back to 1 in the reset at the end of the tier.
                    if (total >= conditionAmount) //算出可满送的值
                    {
                        // IsContent is the current condition group number. Groups start at 2
                        // because 1 means a row is still free to count toward a condition.
                        int IsContent = 2;
                        dtCalc.Rows.Clear();
                        dtGift.Rows.Clear();

                        decimal loopCount = 0.0M;   //已分配的条件件数
                        decimal thisCount = 0.0M;  //按照正常规则已分配的条件件数
                        while (true)
                        {
                            // Stops when no row is left that is outside every condition group and
                            // still eligible for repricing.
                            if (dt.Select("_IsCondition<=1 AND _IsContent=1").Length < 1)
                            {
                                break;
                            }
                            if (loopExec)
                            {
                                thisCount = 0.0M;
                                // Sum of the prices of the rows in the current group.
                                thisCount += ConvertService.ConvertToDecimal(dt.Compute(string.Format("SUM({0})", bPriceType ? "UnitPrice" : "Amount"), "_IsCondition=" + IsContent.ToString()));

                                // Carry from the previous group. On the first pass dtCalc has no
                                // SN 1 row.
                                decimal tempLoopCount = ConvertService.ConvertToDecimal(dtCalc.Compute("SUM(Amount)", "SN = " + (IsContent - 1).ToString()));
                                // Excess over the threshold, counting the carried-in spend.
                                // Example: threshold 100 and group 2 summing to 130 stores 30 for
                                // SN 2. Group 3 then needs only 70 more, and if it sums to 75 its
                                // excess is 30+75-100=5.
                                loopCount = tempLoopCount + thisCount - conditionAmount;
                                if (loopCount >= 0)   //已有的分组满足了条件
                                {
                                    AddCalcRow(dtCalc, IsContent, loopCount);
                                }
                                else   //剩余的分组依然无法满足条件
                                {
                                    // The last group fell short, so every remaining eligible row
                                    // is set to -1 and the next pass leaves the loop. The reset at
                                    // the end of the tier only touches 2 and above, so -1 stays
                                    // and these rows are not chosen by later tiers either.
                                    DataRow[] drsRemain = dt.Select("_IsCondition<=1 AND _IsContent=1");
                                    foreach (DataRow dr2 in drsRemain)
                                    {
                                        dr2["_IsContent"] = -1;
                                    }
                                    continue;
                                }

                                dv = new DataView(dt);
                                // Candidates are rows in no condition group that are still
                                // eligible. The sort that applies is RetailPrice ascending, so
                                // walking i down from the end picks the dearest rows first, at
                                // most spromoQuantity of them.
                                dv.RowFilter = "_IsCondition <= 1 AND _IsContent=1";
                                dv.Sort = "_IsContent ASC,_IsCondition DESC,RetailPrice DESC";
                                dv.Sort = "RetailPrice ASC";
                                int i = dv.Count - 1;
                                int j = 1;
                                List<DataRow> lstDr = new List<DataRow>();
                                for (; i >= 0 && j <= spromoQuantity; i--, j++)
                                {
                                    DataRow r = dv[i].Row;
                                    lstDr.Add(r);

                                    AddGiftRow(dtGift, IsContent, ConvertService.ConvertToInt(r["ID"]));
                                }
                                // Each chosen row's share of the surcharge, passed through
                                // Common.ConvertToDecimal with discountPriceType. The last chosen
                                // row takes what is left, so the chosen rows add up to the
                                // surcharge. Example: three candidates, all chosen, a surcharge of
                                // 10 and a share returned as 3.33 give 3.33, 3.33 and 3.34.
                                decimal tempDiscount = Common.ConvertToDecimal(discountPriceType, surcharge / dv.Count);
                                decimal remainDiscount = surcharge;
                                for (i = 0; i < lstDr.Count; i++)
                                {
                                    DataRow r = lstDr[i];
                                    SPromoEx.UpdateSaleStatus(spromoID, r);
                                    // A negative surcharge leaves Amount as it was, but
                                    // CalByAmount still runs on the row.
                                    if (surcharge >= 0)
                                    {
                                        if (i == lstDr.Count - 1)   //最后一行
                                        {
                                            r["Amount"] = remainDiscount;
                                        }
                                        else
                                        {
                                            r["Amount"] = tempDiscount;
                                            remainDiscount -= tempDiscount;
                                        }
                                    }
                                    SPromoEx.CalByAmount(r, discountDigit, discountPriceType);

                                    // Setting 2 takes the row out of the candidate filter, so
                                    // later groups of this tier cannot choose it again.
                                    lstDr[i]["_IsContent"] = 2;
                                }

                                // The rows that formed this group are stamped with the promotion.
                                // Under PriceType 1, UnitPrice is copied into RetailPriceUP before
                                // CalByDiscountPrice runs on the row.
                                dv.RowFilter = "_IsCondition=" + IsContent.ToString();
                                foreach (DataRowView drv in dv)
                                {
                                    DataRow r = drv.Row;
                                    if (bPriceType)
                                        r["RetailPriceUP"] = r["UnitPrice"]; //原价
                                    SPromoEx.UpdateSaleStatus(spromoID, r);
                                    if (bPriceType)
                                        SPromoEx.CalByDiscountPrice(r, discountDigit, discountPriceType);
                                }

                                // Rows outside any group that have not been chosen or excluded may
                                // form the next group. If there are none, the check at the top of
                                // the loop ends the tier on the next pass.
                                DataRow[] drsA = dt.Select("_IsCondition <= 1 AND _IsContent <=1");
                                if (drsA.Length != 0)
                                {
                                    IsContent++;
                                    DataView dv2 = new DataView(dt);
                                    dv2.RowFilter = "_IsCondition <= 1 AND _IsContent <=1 ";
                                    dv2.Sort = "_IsContent ASC,_IsCondition DESC,RetailPrice DESC";
                                    // The new group starts from the previous group's excess, so it
                                    // needs only conditionAmount minus loopCount of fresh spend.
                                    total = loopCount;
                                    foreach (DataRowView drv in dv2)
                                    {
                                        DataRow r = drv.Row;
                                        if (ConvertService.ConvertToInt(r["_IsCondition"]) != 1)
                                        {
                                            continue;
                                        }

                                        if (ConvertService.ConvertToInt(r["_IsContent"]) == 2)
                                        {
                                            continue;
                                        }

                                        total += ConvertService.ConvertToDecimal(r[bPriceType ? "UnitPrice" : "Amount"]);

                                        // The new group number goes into _IsCondition, and the
                                        // next pass sums that group as thisCount.
                                        r["_IsCondition"] = IsContent;


                                        if (total >= conditionAmount)
                                        {
                                            break;
                                        }
                                    }
                                }

                                continue;

                            }
                            else
                            {
                                // Without loopExec the tier runs once. Candidates are eligible
                                // rows not in group 2, taken dearest first up to spromoQuantity,
                                // with the same share-and-remainder split. Chosen rows are not set
                                // to _IsContent 2, because the loop exits straight after.
                                dv.RowFilter = "_IsCondition<>2 and _IsContent=1";
                                dv.Sort = "RetailPrice ASC";
                                int i = dv.Count - 1;
                                int j = 1;
                                List<DataRow> lstDr = new List<DataRow>();
                                for (; i >= 0 && j <= spromoQuantity; i--, j++)
                                {
                                    DataRow r = dv[i].Row;
                                    lstDr.Add(r);
                                }
                                decimal tempDiscount = Common.ConvertToDecimal(discountPriceType, surcharge / dv.Count);
                                decimal remainDiscount = surcharge;
                                for (i = 0; i < lstDr.Count; i++)
                                {
                                    DataRow r = lstDr[i];
                                    SPromoEx.UpdateSaleStatus(spromoID, r);
                                    if (surcharge >= 0)
                                    {
                                        if (i == lstDr.Count - 1)   //最后一行
                                        {
                                            r["Amount"] = remainDiscount;
                                        }
                                        else
                                        {
                                            r["Amount"] = tempDiscount;
                                            remainDiscount -= tempDiscount;
                                        }
                                    }
                                    SPromoEx.CalByAmount(r, discountDigit, discountPriceType);
                                }

                                // Stamps the group-2 rows that met the threshold, handling
                                // PriceType 1 the same way as the looping branch.
                                dv.RowFilter = "_IsCondition=2";
                                foreach (DataRowView drv in dv)
                                {
                                    DataRow r = drv.Row;
                                    if (bPriceType)
                                    {
                                        r["RetailPriceUP"] = r["UnitPrice"];
                                    }
                                    SPromoEx.UpdateSaleStatus(spromoID, r);
                                    if (bPriceType)
                                    {
                                        SPromoEx.CalByDiscountPrice(r, discountDigit, discountPriceType);
                                    }
                                }
                                break;
                            }
                        }
                    }

                    //满足了A的条件则不再考虑其他类型, 并将更高等级的促销条件变成低等级促销
                    DataRow[] drs = dt.Select("_IsCondition>=2");
                    // This reset runs after every tier, met or not. Group numbers and chosen-row
                    // marks go back to 1, so the next lower tier starts from the same flags, apart
                    // from rows set to -1. Amount changes already made stay.
                    foreach (DataRow dr2 in drs)
                    {
                        dr2["_IsCondition"] = 1;
                    }

                    DataRow[] drs2 = dt.Select("_IsContent>=2");
                    foreach (DataRow dr2 in drs2)
                    {
                        dr2["_IsContent"] = 1;
                    }

                }

                return ds;
            }
        }


        /// <summary>
        /// Uses useDiscountPrice false, which lets a VIP promotion with
        /// UseRetailPriceWhenVipNotDiscount set measure the threshold on RetailPrice.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            return CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip, false);
        }

        /// <summary>
        /// Returns true only when every VIP rule that is set passes and the rows with _IsCondition
        /// 1 in tbDetail reach the promotion's smallest ConditionAmount. tbDetail must already
        /// exist on cnn; its name is put into the SQL text rather than bound as a parameter.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip, bool useDiscountPrice)
        {
            DateTime now = DateTime.Today;
            // The birthday and bill-count rules apply only when a VIP is given. With no VIP, only
            // the amount test runs.
            if (!string.IsNullOrWhiteSpace(vip))
            {
                bool bDay = false;
                bool bMonth = false;

                // Any BirthdayType other than day or month, after trimming and lowercasing, turns
                // the birthday rule off.
                string birthday = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();
                switch (birthday)
                {
                    case "day":
                        bDay = true;
                        break;
                    case "month":
                        bMonth = true;
                        break;
                }

                if (bMonth | bDay)
                {
                    DateTime dtBirthDate;
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = @"SELECT BirthDate FROM CustomerVip WHERE Vip=? AND BirthDate >'1900-01-01 00:00:00'";

                        DbParameter para = fact.CreateParameter();
                        para.Value = vip;
                        cmd.Parameters.Add(para);
                        cmd.CommandText = sql;

                        object obj = cmd.ExecuteScalar();

                        dtBirthDate = ConvertService.ConvertToDateTime(obj);
                        // If the query result converts to DateTime.MinValue, the birthday rule
                        // fails.
                        if (dtBirthDate == DateTime.MinValue)
                        {
                            return false;
                        }
                    }

                    if (bMonth && now.Month != dtBirthDate.Month) return false;
                    // A birth date in the current month but on a different day passes the month
                    // rule and fails the day rule.
                    if (bDay && (now.Month != dtBirthDate.Month || now.Day != dtBirthDate.Day)) return false;
                }

                //检查消费次数 开始
                int count = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BillCount"));
                // BillCount caps how many bills this VIP may already have under the promotion. The
                // count is the online figure from GetCheckCount plus the local bills not yet
                // dealed. Example: BillCount 3 with 2 online and 1 local gives 3, so the check
                // fails.
                if (count > 0)
                {
                    // The online type is loaded by name through reflection. If it cannot be found
                    // or created, the promotion is refused rather than the count being skipped.
                    Type t = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
                    if (t == null)
                    {
                        return false;
                    }
                    object obj = Activator.CreateInstance(t);
                    if (obj == null)
                    {
                        return false;
                    }

                    MethodInfo method = t.GetMethod("GetCheckCount");
                    object[] paras = { spromoID, vip, now, true, false };

                    int number = ConvertService.ConvertToInt(method.Invoke(obj, paras));
                    // With bDay false, this counts the local bills of the current month.
                    number += GetNotDealedCheckCount(fact, cnn, spromoID, vip, now, true, false);

                    if (count <= number)
                    {
                        return false;
                    }
                }
                //检查消费次数 结束
            }

            // RetailPrice is used only for a VIP, with UseRetailPriceWhenVipNotDiscount at 1,
            // PriceType other than 1 and useDiscountPrice false.
            bool bUsePrice = !string.IsNullOrEmpty(vip) && "1" == SPromoEx.GetPropValue(spromoID, "UseRetailPriceWhenVipNotDiscount");
            decimal totalAmount;
            if ("1" == SPromoEx.GetPropValue(spromoID, "PriceType"))
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Only rows still at _IsCondition 1 count toward the threshold. Under
                    // PriceType 1 each row counts as UnitPrice times Quantity.
                    string sql = @"SELECT SUM(UnitPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                    cmd.CommandText = string.Format(sql, tbDetail);
                    totalAmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                }
            }
            else
            {
                if (bUsePrice && !useDiscountPrice)
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = @"SELECT SUM(RetailPrice*Quantity) FROM [{0}] WHERE _IsCondition=1";
                        cmd.CommandText = string.Format(sql, tbDetail);
                        totalAmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    }
                }
                else
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = @"SELECT SUM(Amount) FROM [{0}] WHERE _IsCondition=1";
                        cmd.CommandText = string.Format(sql, tbDetail);
                        totalAmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    }
                }
            }

            decimal minAmount;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                // Reaching the smallest tier is enough to qualify; ExecSPromoEx then tries each
                // tier from the largest down.
                string sql = @"SELECT MIN(ConditionAmount) FROM SPromoExSpType3 WHERE SPromoID=?";
                cmd.CommandText = sql;
                DbParameter para = fact.CreateParameter();
                para.Value = spromoID;
                cmd.Parameters.Add(para);

                minAmount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            }

            return minAmount <= totalAmount;
        }

        /// <summary>
        /// Stores the spend left over by condition group SN, which the next group reads as carry.
        /// </summary>
        private static void AddCalcRow(DataTable dtCalc, int SN, decimal Amount)
        {
            DataRow dr = dtCalc.NewRow();
            dr["SN"] = SN;
            dr["Amount"] = Amount;
            dtCalc.Rows.Add(dr);
        }

        /// <summary>
        /// Records that the row with this ID was chosen in condition group SN.
        /// </summary>
        private static void AddGiftRow(DataTable dtGift, int SN, int RowID)
        {
            DataRow dr = dtGift.NewRow();
            dr["SN"] = SN;
            dr["ID"] = RowID;
            dtGift.Rows.Add(dr);
        }

        /// <summary>
        /// Counts bills under spromoID for this VIP whose LocalCheck entry is not yet dealed
        /// (Dealed null or 0), either on the given day or in its month. bDay selects the day form;
        /// otherwise the month form is used.
        /// </summary>
        public static int GetNotDealedCheckCount(DbProviderFactory fact, DbConnection cnn, string spromoID, string vip, DateTime date, bool bMonth, bool bDay)
        {
            if (bDay)
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = @"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate=? AND Vip_Card=?)
                        ";
                    // The parameters are positional, so they must be added in the order of the ?
                    // marks: promotion, date, VIP.
                    DbParameter paraID = fact.CreateParameter();
                    paraID.Value = spromoID;
                    cmd.Parameters.Add(paraID);

                    DbParameter paraDate = fact.CreateParameter();
                    // The date is bound as a string of the form yyyy-MM-dd 00:00:00, so it matches
                    // only CheckDate values equal to that day at midnight.
                    paraDate.Value = date.ToString("yyyy-MM-dd 00:00:00");
                    cmd.Parameters.Add(paraDate);

                    DbParameter para = fact.CreateParameter();
                    para.Value = vip;
                    cmd.Parameters.Add(para);

                    cmd.CommandText = sql;
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
            }
            else
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = @"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate LIKE ? AND Vip_Card=?)
                        ";
                    DbParameter paraID = fact.CreateParameter();
                    paraID.Value = spromoID;
                    cmd.Parameters.Add(paraID);

                    DbParameter paraDate = fact.CreateParameter();
                    // The pattern yyyy-MM- followed by % matches any CheckDate that starts with
                    // that year and month.
                    paraDate.Value = date.ToString("yyyy-MM-") + "%";
                    cmd.Parameters.Add(paraDate);

                    DbParameter para = fact.CreateParameter();
                    para.Value = vip;
                    cmd.Parameters.Add(para);

                    cmd.CommandText = sql;
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
            }
        }
    }
}
