/*
 * Applies member promotion schemes to a sales detail table and keeps each row's unit price,
 * discount and amount consistent. Exec copies the caller's rows and adds working columns, then
 * processes one scheme at a time. For each scheme it writes the rows to a GUID-named table, has
 * PrepareExecSPromoEx flag condition and content rows in SQL, reads the rows back, and passes a
 * DataSet to a handler chosen by scheme type or to a plugin method found by reflection. After each
 * handler, every row is recalculated with CalByDiscountPrice and written to a fresh table for the
 * next scheme. CheckSPromoEx repeats the flagging for a single scheme and asks a type-specific
 * checker for the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 会员促销方案
    /// </summary>
    public partial class SPromoEx
    {
        /// <summary>
        /// 为「会员促销方案」执行前的准备工作
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="tbDetail"></param>
        /// <param name="vip"></param>
        /// <param name="allConditionGoods"></param>
        /// <param name="allContentGoods"></param>
        /// <param name="conditionGroupType"></param>
        /// <param name="contentGroupType"></param>
        /// <param name="lstConditionSubWhere"></param>
        /// <param name="lstContentSubWhere"></param>
        public static void PrepareExecSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip, bool allConditionGoods, bool allContentGoods, int conditionGroupType, int contentGroupType, List<string> lstConditionSubWhere, List<string> lstContentSubWhere)
        {
            #region 初始化必须匹配的条件
            {
                //初始化，重置
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Clears both flags on every row first. In Exec the table is written from rows
                    // that still carry the flags set for the previous scheme, so without this
                    // reset those marks would leak into the current scheme.
                    const string sql =
@"UPDATE [{0}] SET _IsContent=0,_IsCondition=0";
                    // The table name is formatted into the text because an identifier cannot be
                    // passed as a command parameter.
                    cmd.CommandText = String.Format(sql, tbDetail);
                    cmd.ExecuteNonQuery();
                }

                //指定所有商品作为「必须匹配条件」适用商品
                if (allConditionGoods)
                {
                    // Only rows whose lSale starts with '销售' or equals '换货', and whose SpecPrice
                    // is 0, are flagged. Every other row keeps the 0 set by the reset.
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        const string sql =
@"UPDATE [{0}] SET _IsCondition=1 WHERE (lSale LIKE '销售%' OR lSale = '换货')  AND SpecPrice = 0";
                        cmd.CommandText = String.Format(sql, tbDetail);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    //多组“或”关系，不在同一个条件中
                    if (conditionGroupType == 1)
                    {
                        // Builds "OR (p)" plus a line break for each fragment. With fragments p
                        // and q this gives "OR (p)\r\nOR (q)\r\n", and the leading "OR " is
                        // stripped when the text is formatted into the statement.
                        StringBuilder sb = new StringBuilder();
                        foreach (string subWhere in lstConditionSubWhere)
                        {
                            sb.AppendFormat("OR ({0})", subWhere);
                            sb.AppendLine();
                        }
                        // An empty fragment list leaves the builder empty, so no statement runs
                        // and no row becomes a condition row.
                        if (sb.Length >= 1)
                        {
                            using (DbCommand cmd = cnn.CreateCommand())
                            {
                                const string sql =
@"UPDATE [{0}] SET _IsCondition=1
                                WHERE (lSale LIKE '销售%' OR lSale = '换货') AND EXISTS(SELECT 0 FROM Goods g WHERE Goods_No=[{0}].GoodsID AND ({1}))
                                 AND SpecPrice = 0
                            ";
                                // Remove(0, 3) cuts the first "OR " so the combined text starts
                                // with "(p)". The fragments go into the EXISTS subquery against
                                // Goods, which is matched on GoodsID.
                                cmd.CommandText = String.Format(sql, tbDetail, sb.Remove(0, 3));
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    //多组“且”关系
                    else
                    {
                        // Runs one UPDATE per fragment. Each statement only ever sets the flag to
                        // 1, so a row flagged by an earlier fragment stays flagged when a later
                        // fragment does not match it.
                        foreach (string subWhere in lstConditionSubWhere)
                        {
                            using (DbCommand cmd = cnn.CreateCommand())
                            {
                                const string sql =
@"UPDATE [{0}] SET _IsCondition=1
                                WHERE (lSale LIKE '销售%' OR lSale = '换货') AND EXISTS(SELECT 0 FROM Goods g WHERE Goods_No=[{0}].GoodsID AND ({1}))
                                AND SpecPrice = 0
                            ";
                                // Each statement uses a single fragment, so nothing needs to be
                                // trimmed here.
                                cmd.CommandText = String.Format(sql, tbDetail, subWhere);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                //指定所有商品作为「促销包含内容」适用商品
                if (allContentGoods)
                {
                    // Mirrors the condition block above for _IsContent, with the same sale-type
                    // and SpecPrice filter. A row can end up with both flags set.
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        const string sql =
@"UPDATE [{0}] SET _IsContent=1 WHERE (lSale LIKE '销售%' OR lSale = '换货') AND SpecPrice = 0";
                        cmd.CommandText = String.Format(sql, tbDetail);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    //多组“或”关系，不在同一个条件中
                    if (contentGroupType == 1)
                    {
                        // Same OR-joining as for conditions. An empty content fragment list leaves
                        // _IsContent at 0 on every row.
                        StringBuilder sb = new StringBuilder();
                        foreach (string subWhere in lstContentSubWhere)
                        {
                            sb.AppendFormat("OR ({0})", subWhere);
                            sb.AppendLine();
                        }
                        if (sb.Length >= 1)
                        {
                            using (DbCommand cmd = cnn.CreateCommand())
                            {
                                const string sql =
@"UPDATE [{0}] SET _IsContent=1
                                WHERE (lSale LIKE '销售%' OR lSale = '换货') AND EXISTS(SELECT 0 FROM Goods g WHERE Goods_No=[{0}].GoodsID AND ({1}))
                                AND SpecPrice = 0
                            ";
                                // The leading "OR " is stripped from the first content fragment,
                                // as in the condition branch.
                                cmd.CommandText = String.Format(sql, tbDetail, sb.Remove(0, 3));
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    //多组“且”关系
                    else
                    {
                        // One UPDATE per content fragment. The flag only accumulates to 1 and is
                        // never cleared here.
                        foreach (string subWhere in lstContentSubWhere)
                        {
                            using (DbCommand cmd = cnn.CreateCommand())
                            {
                                const string sql =
@"UPDATE [{0}] SET _IsContent=1
                                WHERE (lSale LIKE '销售%' OR lSale = '换货') AND EXISTS(SELECT 0 FROM Goods g WHERE Goods_No=[{0}].GoodsID AND ({1}))
                                AND SpecPrice = 0
                            ";
                                cmd.CommandText = String.Format(sql, tbDetail, subWhere);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// 以金额计算折扣数与单价
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="discountDigit"></param>
        /// <param name="discountPriceType"></param>
        /// <returns></returns>
        public static DataRow CalByAmount(DataRow dr, int discountDigit, int discountPriceType)
        {
            // Derives the unit price from the line total. Example: Amount 90, Quantity 3,
            // RetailPrice 40 and discountDigit 2 give a unit price of 30 before
            // Common.ConvertToDecimal, a Discount of 0.75 and an Amount of 90.
            decimal amount = dr["Amount"].ConvertToDecimal();
            // Quantity is read as an int, so the division below uses whole units.
            int qty = dr["Quantity"].ConvertToInt();
            decimal retailPriceUP;
            // A zero quantity would divide by zero, so the unit price is forced to 0 and the
            // rewritten Amount becomes 0.
            if (qty == 0)
                retailPriceUP = 0M;
            else
            {
                // The raw quotient is passed through Common.ConvertToDecimal with
                // discountPriceType before it is stored.
                retailPriceUP = Common.ConvertToDecimal(discountPriceType, amount / qty);
            }
            dr["RetailPriceUP"] = retailPriceUP;
            decimal retailPrice = dr["RetailPrice"].ConvertToDecimal();
            // A zero RetailPrice would make the ratio undefined, so Discount is set to 0 instead.
            if (retailPrice == 0)
                dr["Discount"] = 0;
            else
            {
                // A discountDigit of -1 stores the unrounded ratio. Any other value rounds it half
                // away from zero to that many decimals.
                if (discountDigit == -1)
                    dr["Discount"] = retailPriceUP / retailPrice;
                else
                    dr["Discount"] = Math.Round(retailPriceUP / retailPrice, discountDigit, MidpointRounding.AwayFromZero);
            }
            // Amount is rebuilt from the stored unit price, so it differs from the input whenever
            // Common.ConvertToDecimal changed the quotient. It is rounded to 2 decimals half away
            // from zero.
            dr["Amount"] = Math.Round(retailPriceUP * qty, 2, MidpointRounding.AwayFromZero);
            return dr;
        }

        /// <summary>
        /// 以单价计算折扣数与金额
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="discountDigit"></param>
        /// <param name="discountPriceType"></param>
        /// <returns></returns>
        public static DataRow CalByDiscountPrice(DataRow dr, int discountDigit, int discountPriceType)
        {
            // Treats RetailPriceUP as the source value. Example: RetailPriceUP 25, Quantity 2 and
            // RetailPrice 50 give an Amount of 50 and a Discount of 0.5.
            decimal retailPriceUP = dr["RetailPriceUP"].ConvertToDecimal();
            // The incoming unit price is normalised by discountPriceType and written back before
            // Amount is derived from it, so both fields agree.
            retailPriceUP = Common.ConvertToDecimal(discountPriceType, retailPriceUP);
            dr["RetailPriceUP"] = retailPriceUP;
            int qty = dr["Quantity"].ConvertToInt();
            dr["Amount"] = Math.Round(retailPriceUP * qty, 2, MidpointRounding.AwayFromZero);
            decimal retailPrice = dr["RetailPrice"].ConvertToDecimal();
            // With a zero RetailPrice, Discount is set to 0 while the unit price and Amount are
            // kept.
            if (retailPrice == 0)
                dr["Discount"] = 0;
            else
            {
                // The -1 convention for discountDigit matches CalByAmount.
                if (discountDigit == -1)
                    dr["Discount"] = retailPriceUP / retailPrice;
                else
                    dr["Discount"] = Math.Round(retailPriceUP / retailPrice, discountDigit, MidpointRounding.AwayFromZero);
            }
            return dr;
        }

        /// <summary>
        /// 以折扣数计算单价与金额
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="discountDigit"></param>
        /// <param name="discountPriceType"></param>
        /// <returns></returns>
        public static DataRow CalByDiscount(DataRow dr, int discountDigit, int discountPriceType)
        {
            // Treats Discount as the source value. Example: Discount 0.855 with discountDigit 2
            // rounds to 0.86; with RetailPrice 100 the unit price is 86 before
            // Common.ConvertToDecimal, and Quantity 2 gives an Amount of 172.
            decimal discount = dr["Discount"].ConvertToDecimal();
            // The rounded discount is written back, so the row's Discount matches the value
            // actually used below.
            if (discountDigit != -1)
            {
                discount = Math.Round(discount, discountDigit, MidpointRounding.AwayFromZero);
                dr["Discount"] = discount;
            }
            decimal retailPrice = dr["RetailPrice"].ConvertToDecimal();
            decimal retailPriceUP;
            // With a zero RetailPrice the unit price and Amount both become 0 whatever the
            // discount is.
            if (retailPrice == 0)
            {
                retailPriceUP = 0;
                dr["RetailPriceUP"] = 0;
            }
            else
            {
                // Multiplies the discount ratio by the retail price, then normalises the result
                // with discountPriceType.
                retailPriceUP = Common.ConvertToDecimal(discountPriceType, discount * retailPrice);
                dr["RetailPriceUP"] = retailPriceUP;
            }
            int qty = dr["Quantity"].ConvertToInt();
            // Amount is rounded to 2 decimals half away from zero from the stored unit price and
            // the integer quantity.
            dr["Amount"] = Math.Round(retailPriceUP * qty, 2, MidpointRounding.AwayFromZero);
            return dr;
        }

        #region Step1 会员促销
        /// <summary>
        /// Step1 会员促销
        /// </summary>
        /// <param name="dtSPromo"></param>
        /// <param name="dtDetail"></param>
        /// <param name="vip"></param>
        /// <param name="discountDigit"></param>
        /// <param name="discountPriceType"></param>
        /// <param name="discountAmount"></param>
        /// <returns></returns>
        public static DataSet Exec(DataTable dtSPromo, DataTable dtDetail, string vip, int discountDigit, int discountPriceType, ref decimal discountAmount)
        {
            // discountAmount is reset on entry and replaced near the end of the method by the
            // before-minus-after total.
            discountAmount = 0.00M;

            // Working columns are added to a copy so the caller's dtDetail keeps its schema and
            // values.
            DataTable tempDetail = dtDetail.Copy();
            tempDetail.Columns.Add("_IsSPromoExSpType3", typeof(int));
            // The loop below fills _Amount1 with UnitPrice×Quantity, _Amount2 with the incoming
            // Amount and _Amount3 with RetailPrice×Quantity. These are snapshots taken before any
            // scheme runs, and handlers see them in the Detail table.
            tempDetail.Columns.Add("_Amount1", typeof(decimal));
            tempDetail.Columns.Add("_Amount2", typeof(decimal));
            tempDetail.Columns.Add("_Amount3", typeof(decimal));
            // _AutoID gives each row a numeric key that travels with it through the table
            // round-trips.
            DataColumn priColDetail = tempDetail.Columns.Add("_AutoID", typeof(int));
            long maxPriColValue = 0;
            foreach (DataRow dr in tempDetail.Rows)
            {
                maxPriColValue = tempDetail.Rows.IndexOf(dr) + 1;
                dr["_AutoID"] = maxPriColValue + 1;
                dr["_Amount1"] = dr["UnitPrice"].ConvertToDecimal() * dr["Quantity"].ConvertToInt();
                dr["_Amount2"] = dr["Amount"];
                dr["_Amount3"] = dr["RetailPrice"].ConvertToDecimal() * dr["Quantity"].ConvertToInt();
            }
            // Auto-increment is switched on only after the existing rows are numbered, so rows
            // added later get IDs automatically.
            priColDetail.AutoIncrement = true;
            priColDetail.AutoIncrementSeed = maxPriColValue + 1;
            priColDetail.AutoIncrementStep = 1;

            // Added only when the caller's table lacks the column. Every row is set to false in
            // the loop below.
            if (!tempDetail.Columns.Contains("__NotOverlayCalculate"))
            {
                tempDetail.Columns.Add("__NotOverlayCalculate", typeof(bool));
            }

            // __VipNotDiscount exists only when a vip is given. It is set later under the same
            // non-empty vip condition.
            if (!String.IsNullOrEmpty(vip))
            {
                if (!tempDetail.Columns.Contains("__VipNotDiscount"))
                {
                    tempDetail.Columns.Add("__VipNotDiscount", typeof(bool));
                }
            }

            // Handlers and the code below look this table up by the name "Detail".
            tempDetail.TableName = "Detail";
            //结账平衡折扣
            if (!tempDetail.Columns.Contains("BalanceDiscount"))
            {
                tempDetail.Columns.Add("BalanceDiscount", typeof(decimal));
            }
            // A BalanceDiscount of 1 marks a row that no scheme has touched yet. The per-scheme
            // filter only assigns a scheme's value to rows still at 1, so the first scheme to flag
            // a row as content sets it and later schemes leave it.
            foreach (DataRow tempdr in tempDetail.Rows)
            {
                tempdr["BalanceDiscount"] = 1;
                tempdr["__NotOverlayCalculate"] = false;
            }


            // SPromoInfo is added untyped, which makes it a string column.
            if (!tempDetail.Columns.Contains("SPromoInfo"))
            {
                tempDetail.Columns.Add("SPromoInfo");
            }

            // The DataSet given to every handler holds Detail, TokenCoil and TokenCoilDetail, plus
            // any tables a handler adds.
            DataSet ds = new DataSet();
            ds.Tables.Add(tempDetail);

            // TokenCoil starts empty with TokenNo, Amount and SpromoID columns.
            DataTable tbTokenCoil = new DataTable("TokenCoil");
            tbTokenCoil.Columns.Add("TokenNo");
            tbTokenCoil.Columns.Add("Amount", typeof(decimal));
            tbTokenCoil.Columns.Add("SpromoID", typeof(string));
            ds.Tables.Add(tbTokenCoil);
            // Clone copies only the schema, so TokenCoilDetail starts empty with the same three
            // columns.
            DataTable tbTokenCoilDetail = tbTokenCoil.Clone();
            tbTokenCoilDetail.TableName = "TokenCoilDetail";
            ds.Tables.Add(tbTokenCoilDetail.Copy());


            // One open connection serves every scheme, so the GUID-named tables are all created
            // and read on it.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                #region step1.0 创建明细表副本，以便供SPromoEx处理程序与运算


                // certainAmount is the total before any scheme. The final discount is this value
                // minus the total after all schemes.
                decimal certainAmount = tempDetail.Compute("SUM(Amount)", "").ConvertToDecimal();

                // The flag columns are added before the first write, so the database table has the
                // columns that PrepareExecSPromoEx updates.
                tempDetail.Columns.Add("_IsSPromo", typeof(int));//是否促销
                tempDetail.Columns.Add("_IsCondition", typeof(int));//是否是条件
                tempDetail.Columns.Add("_IsContent", typeof(int));//是否是内容
                // ToString("N") gives 32 hex digits with no dashes, which makes the table name
                // unique for each run.
                string tbDetail = "##" + System.Guid.NewGuid().ToString("N");

                new GenericBusiness().WriteTableToDB(fact, cnn, null, tempDetail, tbDetail, true, true);
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // The index is on GoodsID, the column the EXISTS subqueries in
                    // PrepareExecSPromoEx match against Goods_No.
                    cmd.CommandText = String.Format("CREATE INDEX [IX_{0}_GoodsID] ON [{0}](GoodsID)", tbDetail);
                    cmd.ExecuteNonQuery();
                }

                #endregion

                #region step1.1 将满足促销方案的明细行检出来
                /**
                 * 
                 * 满足条件是指明细行的商品属性必须符合该促销方案的指定属性
                 * 
                 * **/
                for (int index = 0; index < dtSPromo.Rows.Count; index++)
                {
                    // Schemes run in the row order of dtSPromo, and each one sees the rows as the
                    // previous scheme left them.
                    DataRow drSPromo = dtSPromo.Rows[index];
                    string spromoID = drSPromo["SPromoID"].ConvertToString();
                    int spromoTypeID = drSPromo["SPromoTypeID"].ConvertToInt();

                    /**
                     * 检出满足【必须匹配的条件】的「销售」明细行
                     * 
                     * 这些明细行可能同时满足【促销包含的内容】
                     **/
                    bool allConditionGoods = false; //所有商品都满足条件
                    int conditionGroupType = 0;
                    List<string> lstConditionSubWhere = new List<string>();
                    // The outputs of CheckConditionGoods feed PrepareExecSPromoEx. When it returns
                    // false, the scheme's row is marked deleted in the caller's dtSPromo and the
                    // scheme is skipped.
                    if (!CheckConditionGoods(fact, cnn, spromoID, tbDetail, ref lstConditionSubWhere, out conditionGroupType, out allConditionGoods))
                    {
                        drSPromo.Delete();
                        continue;
                    }

                    bool allConetntGoods = false; //所有商品都满足条件
                    int contentGroupType = 0;
                    List<string> lstContentSubWhere = new List<string>();
                    // The content check works the same way. A scheme reaches the handler only if
                    // both checks pass.
                    if (!CheckContentGoods(fact, cnn, spromoID, tbDetail, ref lstContentSubWhere, out contentGroupType, out allConetntGoods))
                    {
                        drSPromo.Delete();
                        continue;
                    }

                    //准备工作
                    PrepareExecSPromoEx(fact, cnn, spromoID, tbDetail, vip
                        , allConditionGoods, allConetntGoods
                        , conditionGroupType, contentGroupType
                        , lstConditionSubWhere, lstContentSubWhere);

                    // Reads the flagged rows back from the database, and the result replaces the
                    // in-memory tempDetail.
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sql = String.Format("SELECT * FROM [{0}]", tbDetail);
                        cmd.CommandText = sql;
                        DbDataAdapter da = fact.CreateDataAdapter();
                        da.SelectCommand = cmd;
                        DataSet ds2 = new DataSet();
                        da.Fill(ds2);
                        tempDetail = ds2.Tables[0];
                        tempDetail.TableName = "Detail";
                    }

                    // The loop below drops every table except TokenCoil, TokenCoilDetail and
                    // ExchangeIntegral, including this Detail copy, so only the copy added after
                    // the balance discounts reaches the handler.
                    ds.Tables.Remove("Detail");
                    ds.Tables.Add(tempDetail.Copy());

                    // The scheme's LoopCalculate property must be exactly "1" for loopExec to be
                    // true.
                    bool loopExec = GetPropValue(spromoID, "LoopCalculate") == "1";

                    #region 计算重叠折扣
                    //用于反复计算,统一结账折扣
                    decimal balanceDiscount = GetBalanceDiscount(fact, cnn, spromoID);
                    // Rows that are content for this scheme and still at 1 receive the scheme's
                    // BalanceDiscount from the SPromoEx table.
                    DataView dv = new DataView(tempDetail);
                    dv.RowFilter = "_IsContent=1 AND BalanceDiscount=1";
                    foreach (DataRowView drv in dv)
                    {
                        drv["BalanceDiscount"] = balanceDiscount;
                    }
                    #endregion

                    tempDetail.TableName = "Detail";
                    // Walks backwards so that removing a table does not shift the ones still to be
                    // visited. ExchangeIntegral is kept only if a handler added it earlier.
                    for (int i = ds.Tables.Count - 1; i >= 0; i--)
                    {
                        DataTable dtTemp = ds.Tables[i];
                        if (dtTemp.TableName.Equals("TokenCoil"))
                            continue;
                        else if (dtTemp.TableName.Equals("TokenCoilDetail"))
                            continue;
                        else if (dtTemp.TableName.Equals("ExchangeIntegral"))
                            continue;
                        ds.Tables.Remove(dtTemp);
                    }
                    ds.AcceptChanges();
                    // Adds a fresh copy of Detail that carries the BalanceDiscount values just
                    // assigned.
                    ds.Tables.Add(tempDetail.Copy());

                    // Removing and re-adding TokenCoil and TokenCoilDetail as copies puts them
                    // after Detail in ds.Tables, with their data unchanged.
                    DataTable theTokenCoilData = ds.Tables["TokenCoil"].Copy();
                    ds.Tables.Remove("TokenCoil");
                    ds.Tables.Add(theTokenCoilData);

                    DataTable theTokenCoilDetailData = ds.Tables["TokenCoilDetail"].Copy();
                    ds.Tables.Remove("TokenCoilDetail");
                    ds.Tables.Add(theTokenCoilDetailData);



                    decimal theDiscount = 0.0M;
                    // Each known type maps to one handler class with the same signature. The
                    // handler returns the DataSet that replaces ds and reports its discount
                    // through theDiscount.
                    switch (spromoTypeID)
                    {
                        case (int)enumSPromoTabType.每满X送Y:
                            ds = SPromoEx1.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.每件优惠Y:
                            ds = SPromoEx2.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买X送Y:
                            ds = SPromoEx3.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买X赠送Y第二件X折:
                            ds = SPromoEx4.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.每满X送Y红点积分:
                            ds = SPromoEx5.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.每满X现金支付奖励红点积分:
                            ds = SPromoEx6.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.每件优惠Y限定额X:
                            ds = SPromoEx8.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买X次送Y件:
                            ds = SPromoEx9.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买X送Y积分  :
                            ds = SPromoEx10.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买满X加Y元换购Z:
                            ds = SPromoEx11.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买X送红点积分:
                            ds = SPromoEx12.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.满X元送小票兑换券:
                            ds = SPromoEx13.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.使用大票兑换小票:
                            ds = SPromoEx14.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.设置比例折扣:
                            ds = SPromoEx15.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买X系列Y项指定特价:
                            ds = SPromoEx16.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买指定商品送券:
                            ds = SPromoEx17.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.两件以上指定价:
                            ds = SPromoEx19.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.每件加Y元换购Z:
                            ds = SPromoEx20.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.满X元每Y元送红点积分:
                            ds = SPromoEx22.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.指定X商品加Y元换购Z:
                            ds = SPromoEx23.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.小票兑换大票:
                            ds = SPromoEx24.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        case (int)enumSPromoTabType.买满X元每Y元送Z:
                            ds = SPromoEx25.ExecSPromoEx(spromoID, ds, vip, loopExec, discountDigit, discountPriceType, out theDiscount);
                            break;
                        default://其他情况，检查客户端是否需要执行一些特殊的促销方案
                            // Types with no case are looked up in the plugin assembly by name. If
                            // the type, instance or method is not found, ds passes through
                            // unchanged.
                            Type type = Type.GetType("Dorvitec.LocalBusiness.Plugin.SPromoEx,Dorvitec.LocalBusiness.Plugin");
                            if (type != null)
                            {
                                object obj = Activator.CreateInstance(type);
                                if (obj != null)
                                {
                                    // The method name is "ExecSPromoEx" followed by the type id,
                                    // so type 30 would need a public method named ExecSPromoEx30.
                                    System.Reflection.MethodInfo methodinfo = type.GetMethod(String.Format("ExecSPromoEx{0}", spromoTypeID));
                                    if (methodinfo != null)
                                    {
                                        object[] arg = new object[] { spromoID, ds, vip, loopExec, discountDigit, discountPriceType, theDiscount };
                                        try
                                        {
                                            ds = (DataSet)methodinfo.Invoke(obj, arg);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A method called through Invoke has its own exception
                                            // wrapped in TargetInvocationException, so the new
                                            // exception takes the inner message. Other failures
                                            // are rethrown as caught.
                                            if (ex.InnerException != null)
                                                throw new Exception(ex.InnerException.Message);
                                            else
                                                throw ex;
                                        }
                                    }
                                }
                            }
                            break;
                    }

                    // This running sum is replaced after the loop by the before-minus-after total.
                    discountAmount += theDiscount;

                    // Takes the Detail table returned by the handler and removes it from ds; a new
                    // Detail is added back after the rows are normalised.
                    tempDetail = ds.Tables["Detail"].Copy();
                    ds.Tables.Remove("Detail");
                    bool isSPromo = false;
                    foreach (DataRow dr in tempDetail.Rows)
                    {
                        // Every row, promoted or not, has Amount and Discount recomputed from its
                        // RetailPriceUP.
                        CalByDiscountPrice(dr, discountDigit, discountPriceType);
                        // Rows whose lSale starts with '促销' are turned back into '销售' and flagged
                        // _IsSPromo. The filters in PrepareExecSPromoEx accept only '销售%' or '换货',
                        // so without this a later scheme could never match them.
                        if (dr["lSale"].ConvertToString().StartsWith("促销"))
                        {
                            isSPromo = true;
                            string temp = dr["lSale"].ConvertToString();
                            if (dr["RetailPriceUP"].ConvertToDecimal() == 0M)
                            {
                                dr["lSale"] = temp + "0";
                            }
                            dr["lSale"] = temp.Replace("促销", "销售");
                            dr["_IsSPromo"] = 1;
                        }
                    }
                    // Runs only when this scheme promoted at least one row, a vip is given and the
                    // scheme's VipNotDiscount property converts to true.
                    if (isSPromo && (!String.IsNullOrEmpty(vip)) && GetPropValue(spromoID, "VipNotDiscount").ConvertToBool())
                    {
                        // Only rows that were condition or content rows and were promoted get
                        // __VipNotDiscount set to true.
                        DataRow[] drs = tempDetail.Select("(_IsCondition=1 or _IsContent=1) and _IsSPromo = 1");
                        foreach (DataRow dr in drs)
                        {
                            dr["__VipNotDiscount"] = true;
                        }
                    }
                    tempDetail.AcceptChanges();
                    ds.Tables.Add(tempDetail);
                    ds.AcceptChanges();

                    // Each scheme gets a new table holding the rows after that scheme, flags
                    // included. The reset in PrepareExecSPromoEx clears those flags before the
                    // next scheme marks its own.
                    tbDetail = "##" + System.Guid.NewGuid().ToString("N");
                    new GenericBusiness().WriteTableToDB(fact, cnn, null, tempDetail, tbDetail, true, true);
                }

                tempDetail.AcceptChanges();
                // Clears any filter or sort on the default view before the final pass.
                tempDetail.DefaultView.RowFilter = "";
                tempDetail.DefaultView.Sort = "";
                foreach (DataRow dr in tempDetail.Rows)
                {
                    // A final recalculation from RetailPriceUP, then promoted rows get their lSale
                    // changed back to a '促销' form.
                    CalByDiscountPrice(dr, discountDigit, discountPriceType);
                    if (dr["_IsSPromo"].ConvertToInt() == 1)
                    {
                        // Strips every '0' and '1' character from lSale first. For example '销售0'
                        // becomes '销售' and then '促销'.
                        string saleType = dr["lSale"].ConvertToString().Replace("0", "").Replace("1", "");
                        string defaultSaleType = "促销";
                        if (saleType.StartsWith("销售"))
                        {
                            // Only the '销售' part changes, so any suffix is kept, and '换货' or any
                            // other value not starting with '促销' is set to exactly '促销'. After
                            // this pass every promoted row's lSale starts with '促销'.
                            dr["lSale"] = saleType.Replace("销售", defaultSaleType);
                        }
                        else if (saleType.Equals("换货"))
                        {
                            dr["lSale"] = defaultSaleType;
                        }
                        else if (!saleType.StartsWith(defaultSaleType))
                        {
                            dr["lSale"] = defaultSaleType;
                        }
                        // StatusDesc repeats the final lSale value.
                        dr["StatusDesc"] = dr["lSale"];
                    }
                }

                ds.AcceptChanges();

                //删除不必要的属性列
                if (tempDetail.Columns.Contains("_IsCondition")) tempDetail.Columns.Remove("_IsCondition");
                // Strips the single-underscore working columns. BalanceDiscount, SPromoInfo and
                // the double-underscore flags stay in the returned Detail.
                if (tempDetail.Columns.Contains("_IsContent")) tempDetail.Columns.Remove("_IsContent");
                if (tempDetail.Columns.Contains("_IsSPromo")) tempDetail.Columns.Remove("_IsSPromo");
                if (tempDetail.Columns.Contains("_IsSPromoExSpType3")) tempDetail.Columns.Remove("_IsSPromoExSpType3");
                if (tempDetail.Columns.Contains("_AutoID")) tempDetail.Columns.Remove("_AutoID");
                if (tempDetail.Columns.Contains("_Amount1")) tempDetail.Columns.Remove("_Amount1");
                if (tempDetail.Columns.Contains("_Amount2")) tempDetail.Columns.Remove("_Amount2");
                if (tempDetail.Columns.Contains("_Amount3")) tempDetail.Columns.Remove("_Amount3");

                // The after-promotion total is taken from the Detail table now held in ds.
                decimal aftAmount = ds.Tables["Detail"].Compute("SUM(Amount)", "").ConvertToDecimal();

                // Example: a total of 500 before and 430 after gives 70, normalised by
                // discountPriceType and rounded to 2 decimals. This value replaces the sum of the
                // handler discounts.
                discountAmount = Math.Round(Common.ConvertToDecimal(discountPriceType, certainAmount - aftAmount), 2, MidpointRounding.AwayFromZero);
                #endregion

                // The price columns are retyped on an empty clone because a column's DataType can
                // only be changed while the table holds no rows.
                DataTable newDetail = tempDetail.Clone();
                newDetail.Columns["UnitPrice"].DataType = typeof(decimal);
                newDetail.Columns["RetailPrice"].DataType = typeof(decimal);
                newDetail.Columns["RetailPriceUP"].DataType = typeof(decimal);
                newDetail.Columns["BalancePrice"].DataType = typeof(decimal);
                newDetail.Columns["Discount"].DataType = typeof(decimal);
                newDetail.Columns["MarketPlaceDiscount"].DataType = typeof(decimal);
                // Integral and PurchasePrice are retyped only when present, while the other named
                // columns must exist or the indexer throws.
                if (newDetail.Columns.Contains("Integral"))
                    newDetail.Columns["Integral"].DataType = typeof(decimal);
                newDetail.Columns["Amount"].DataType = typeof(decimal);
                if (newDetail.Columns.Contains("PurchasePrice"))
                    newDetail.Columns["PurchasePrice"].DataType = typeof(decimal);
                foreach (DataRow dr in tempDetail.Rows)
                {
                    DataRow newDR = newDetail.NewRow();
                    foreach (DataColumn col in newDetail.Columns)
                    {
                        object val;

                        // Columns that are still typed double in the clone get ConvertToDecimal
                        // applied. All other values are assigned as they are.
                        if (col.DataType == typeof(double))
                            val = dr[col.ColumnName].ConvertToDecimal();
                        else
                            val = dr[col.ColumnName];

                        newDR[col] = val;
                    }
                    newDetail.Rows.Add(newDR);
                }
                // The retyped table replaces tempDetail in ds, so the returned Detail has decimal
                // price columns.
                ds.Tables.Remove(tempDetail);
                ds.Tables.Add(newDetail);

            }
            return ds;
        }
        #endregion

        /// <summary>
        /// 取得「会员促销方案」的「购买达到金额后，将自动结账平衡为指定金额-为总价折扣优惠」属性值
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <returns></returns>
        public static decimal GetBalanceDiscount(DbProviderFactory fact, DbConnection cnn, string spromoID)
        {
            // Uses a positional '?' placeholder with one unnamed parameter bound to spromoID.
            // ExecuteScalar takes the first column of the first row returned.
            using (DbCommand cmd = cnn.CreateCommand())
            {
                const string sql =
@"SELECT BalanceDiscount FROM SPromoEx WHERE SPromoID=?";
                cmd.CommandText = sql;

                DbParameter para_spromoID = fact.CreateParameter();
                para_spromoID.Value = spromoID;
                cmd.Parameters.Add(para_spromoID);

                return cmd.ExecuteScalar().ConvertToDecimal();
            }
        }

        /// <summary>
        /// 取得指定的一组「会员促销方案」的属性。属性是以“属性名=属性值”的形式以逗号分割组合在同一个字段内的
        /// 返回的数据表包括以下几列，依次为：
        /// SPromoID 促销方案ID 
        /// OpTime 最后操作时间 
        /// OpUserID 最后操作员ID 
        /// MoveFlag 转移标识 
        /// ModifyID 修改记录ID
        /// PropName 属性名
        /// PropValue 属性值
        /// </summary>
        /// <param name="dtSPromo">要求至少包含SPromoID列，并且不允许为空！</param>
        /// <returns></returns>
        public static DataTable GetSPromoExProp(DataTable dtSPromo)
        {
            // Writes the requested IDs to a GUID-named table and inner-joins it with SPromoExProp.
            // Duplicate SPromoIDs in dtSPromo therefore return each property row once per
            // duplicate.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                string strTableName = "##" + Guid.NewGuid().ToString("N");
                new GenericBusiness().WriteTableToDB(fact, cnn, null, dtSPromo, strTableName, true, true);

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    const string sql =
@"SELECT a.* FROM SPromoExProp a
                                INNER JOIN [{0}] b ON a.SPromoID=b.SPromoID
                            ";
                    cmd.CommandText = String.Format(sql, strTableName);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    // Returns the first table filled by the adapter, which holds the joined
                    // property rows for every ID that matched.
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Check指定的CRM促销方案的合法性
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="dtDetail"></param>
        /// <param name="vip"></param>
        /// <returns></returns>
        public static bool CheckSPromoEx(string spromoID, DataTable dtDetail, string vip)
        {
            int spromoTypeID = 0;
            // Single quotes in spromoID are doubled so they stay inside the string literal. The
            // type is read only when exactly one row matches; otherwise it stays 0.
            DataTable dtSPromo = GenericBusiness.GetTableData("SPromoEx", "*", "AND SpromoID = '" + (spromoID ?? "").Replace("'", "''") + "'");
            if (dtSPromo.Rows.Count == 1)
            {
                spromoTypeID = dtSPromo.Rows[0]["SPromoTypeID"].ConvertToInt();
            }

            // The result stays true for any type without a checker below, including 0 when the
            // scheme was not found.
            bool result = true;

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                #region step1.0 创建明细表副本，以便供SPromoEx处理程序与运算

                string tbDetail = "##" + System.Guid.NewGuid().ToString("N");
                // The caller's table is written as given, without the flag columns Exec adds, so
                // the ALTER statements below create them in the database copy.
                new GenericBusiness().WriteTableToDB(fact, cnn, null, dtDetail, tbDetail, true, true);

                #region 创建扩展属性列
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Both ALTER statements run as one command, and the new columns start out NULL
                    // before PrepareExecSPromoEx resets them.
                    const string sql = @"
                        ALTER TABLE [{0}] ADD _IsCondition INTEGER;
                        ALTER TABLE [{0}] ADD _IsContent INTEGER;
                    ";
                    cmd.CommandText = String.Format(sql, tbDetail);
                    cmd.ExecuteNonQuery();

                    // Rows whose lSale is exactly '促销' are set back to '销售' so that the sale
                    // filters in PrepareExecSPromoEx can flag them.
                    string sql2 = "UPDATE [" + tbDetail + "] SET lSale = '销售' WHERE lSale = '促销'";
                    cmd.CommandText = String.Format(sql2, tbDetail);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region step1.1 将满足促销方案的明细行检出来
                /**
                 * 
                 * 满足条件是指明细行的商品属性必须符合该促销方案的指定属性
                 * 
                 * **/
                /**
                 * 不在前期检查！
                 * 而检测条件商品与内容商品之后
                 */

                bool allConditionGoods = false; //所有商品都满足条件
                int conditionGroupType = 0;
                List<string> lstConditionSubWhere = new List<string>();
                // Unlike Exec, a false return here does not stop the run, and the flagging below
                // proceeds with whatever outputs the check set.
                if (!CheckConditionGoods(fact, cnn, spromoID, tbDetail, ref lstConditionSubWhere, out conditionGroupType, out allConditionGoods))
                {
                }

                bool allConetntGoods = false; //所有商品都满足条件
                int contentGroupType = 0;
                List<string> lstContentSubWhere = new List<string>();
                if (!CheckContentGoods(fact, cnn, spromoID, tbDetail, ref lstContentSubWhere, out contentGroupType, out allConetntGoods))
                {
                }
                //准备工作
                PrepareExecSPromoEx(fact, cnn, spromoID, tbDetail, vip
                    , allConditionGoods, allConetntGoods
                    , conditionGroupType, contentGroupType
                    , lstConditionSubWhere, lstContentSubWhere);

                DataTable tempDetail = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string sql = String.Format("SELECT * FROM [" + tbDetail + "]", tbDetail);
                    cmd.CommandText = sql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet ds2 = new DataSet();
                    da.Fill(ds2);
                    tempDetail = ds2.Tables[0];
                }
                #endregion
                #endregion

                // Only three scheme types have a checker, and each one receives the name of the
                // flagged database table.
                switch (spromoTypeID)
                {
                    case (int)enumSPromoTabType.买X赠送Y第二件X折:
                        result = SPromoEx4.CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip);
                        break;
                    case (int)enumSPromoTabType.每满X现金支付奖励红点积分:
                        result = SPromoEx6.CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip);
                        break;
                    case (int)enumSPromoTabType.满X元每Y元送红点积分:
                        result = SPromoEx22.CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip);
                        break;
                }
            }

            return result;
        }
    }
}
