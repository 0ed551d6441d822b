/*
 * Applies a VIP birthday promotion to a sale. CheckSPromoEx decides whether a VIP may use the
 * promotion now, and ExecSPromoEx rewrites the discounted price of each qualifying detail row.
 * Eligibility passes through the VIP's grade, a birthday window built from the VIP's and their
 * children's birth dates, optional limits on earlier bills and quantities inside that window, and
 * a final goods-condition check. ExecSPromoEx works out each row's current discount ratio and
 * passes it to GetIntegralPolicy, which picks a policy row for the VIP's grade by trying
 * discount-limit tiers in a fixed order. Queries use positional '?' placeholders, so parameters
 * must be added in the order the placeholders appear, and counts of earlier use come from an
 * online assembly loaded by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx19
    {
        #region SPromoEx VIP生日促销（打最低折扣）
        /// <summary>
        /// 执行VIP生日促销
        /// </summary>
        /// <param name="spromoID">促销ID</param>
        /// <param name="ds">销售单dataSet</param>
        /// <param name="vip">vip编号</param>
        /// <param name="loopExec">是否循环插入到原销售单中</param>
        /// <param name="discountDigit">保留折扣位数</param>
        /// <param name="discountPriceType">折扣价处理方式</param>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec
            , int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            // Promotion properties are read once per call. A value of "1" switches on
            // replace-instead-of-stack pricing and makes the current discount be measured against
            // RetailPrice instead of UnitPrice.
            bool notOverlayCalculate = SPromoEx.GetPropValue(spromoID, "NotOverlayCalculate").Trim() == "1";
            int  disTicket = SPromoEx.GetPropValue(spromoID, "DiscountPrice").Trim() == "1" ? 1 : 0;
            discountAmount = 0;
            DataTable dtDetail = ds.Tables["Detail"];
            // Rows are changed in place, so the returned DataSet is the same object the caller
            // passed in.
            foreach (DataRow dr in dtDetail.Rows)
            {
                // Rows flagged SpecPrice are left untouched, as are rows whose lSale text doesn't
                // start with one of the three listed prefixes.
                if (ConvertService.ConvertToBool(dr["SpecPrice"])) continue;
                string sale = ConvertService.ConvertToString(dr["lSale"]);
                if (!sale.StartsWith("促销")
                    && !sale.StartsWith("销售")
                    && !sale.StartsWith("换货"))
                    continue;
                decimal unitPrice = ConvertService.ConvertToDecimal(dr["UnitPrice"]);
                decimal retailPrice = ConvertService.ConvertToDecimal(dr["RetailPrice"]);
                decimal discount = 0.00M;
                // Gives the row's current discount ratio: RetailPriceUp 80 over a base of 100
                // gives 0.8. A zero base yields 0 instead of dividing by zero.
                if (disTicket == 1)
                {
                    if (retailPrice != 0) discount = ConvertService.ConvertToDecimal(dr["RetailPriceUp"]) / retailPrice;
                    else discount = 0.00M;
                }
                else
                {
                    if (unitPrice != 0) discount = ConvertService.ConvertToDecimal(dr["RetailPriceUp"]) / unitPrice;
                    else discount = 0.00M;
                }
                string goodsID = ConvertService.ConvertToString(dr["GoodsID"]);

                //获取促销政策
                DataTable dtIntegralPolicy = GetIntegralPolicy(spromoID, vip
                    , goodsID, discount).Tables[0];
                // An empty policy table means the goods or the grade don't qualify, so the row is
                // skipped with no changes.
                if (dtIntegralPolicy.Rows.Count == 0)
                {
                    continue;
                }

                //不参与累计计算，折扣额为政策折扣*当前零售价
                if (notOverlayCalculate)
                {
                    // With a policy Discount of 0.9 and RetailPrice 100, RetailPriceUp becomes 90
                    // whatever earlier promotions set. The __NotOverlayCalculate flag records that
                    // the row was priced this way.
                    dr["__NotOverlayCalculate"] = true;
                    dr["RetailPriceUp"] = ConvertService.ConvertToDecimal(dtIntegralPolicy.Rows[0]["Discount"]) * ConvertService.ConvertToDecimal(dr["RetailPrice"]);
                }
                else//参与累计，折扣额等于按当前折扣额*政策折扣
                {
                    // Stacks on the earlier result: RetailPriceUp 80 with a policy Discount of 0.9
                    // becomes 72.
                    dr["RetailPriceUp"] = ConvertService.ConvertToDecimal(dtIntegralPolicy.Rows[0]["Discount"]) * ConvertService.ConvertToDecimal(dr["RetailPriceUp"]);
                }
                // Price recalculation must run after RetailPriceUp is updated, using the caller's
                // rounding digits and price-handling mode. The sale status is set after that.
                SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                //设置为促销
                SPromoEx.UpdateSaleStatus(spromoID, dr);
            }
            return ds;

        }

       

        /// <summary>
        /// 执行VIP生日促销的门槛检查
        /// </summary>
        /// <param name="fact">数据库提供程序类</param>
        /// <param name="cnn">数据库连接对象</param>
        /// <param name="spromoID">促销ID</param>
        /// <param name="tbDetail">销售单表名</param>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail
                     , string vip)
        {
            // The VIP number is trimmed and upper-cased, and a null or blank value fails at once.
            // Single quotes are doubled below because the VIP lookup filter is built as text.
            vip = (vip ?? string.Empty).Trim().ToUpper();
            if (string.IsNullOrEmpty(vip)) return false;

            //检查vip是否存在
            DataTable dtVip = GenericBusiness.GetTableData("CustomerVip", "VipGrade", string.Format("AND Vip='{0}'", vip.Replace("'", "''")));
            if (dtVip.Rows.Count == 0) return false;

            string vipGrade = ConvertService.ConvertToString(dtVip.Rows[0]["VipGrade"]);

            // The VIP's grade must have at least one row for this promotion in SPromoExSpType19,
            // otherwise the VIP is rejected before any date check runs.
            using (DbCommand cmdExists = cnn.CreateCommand())
            {
                string strSql = @"SELECT COUNT(0)
                            FROM SPromoExSpType19 a
                            WHERE a.SPromoID=? AND a.VipGrade=?
                        ";
                cmdExists.CommandText = strSql;
                DbParameter param = fact.CreateParameter();
                param.Value = spromoID;
                cmdExists.Parameters.Add(param);
                DbParameter param1 = fact.CreateParameter();
                param1.Value = vipGrade;
                cmdExists.Parameters.Add(param1);
                if (ConvertService.ConvertToInt(cmdExists.ExecuteScalar()) == 0) return false;
            }

            #region 检查是否按生日检查
            // beginDate and endDate become the birthday window that the later bill-count and
            // quantity checks are limited to. They hold meaningful values only once a birth date
            // has matched.
            int memoryDays = -1;
            DateTime curDate = DateTime.Today;
            DateTime beginDate = DateTime.Now, endDate = DateTime.Now;
            DataTable dtBirthDate = GetBirthDateList(fact, cnn, vip);
            string birthdayType = ConvertService.ConvertToString(SPromoEx.GetPropValue(spromoID, "BirthdayType")).Trim().ToLower();
            bool isValidBirthDate = false;
            // Each birth date of the VIP and their children is tried in turn. The first one that
            // matches today ends the loop, so the window comes from that date.
            foreach (DataRow dr in dtBirthDate.Rows)
            {
                var birthDate = ConvertService.ConvertToDateTime(dr[0]);
                switch (birthdayType)
                {
                    // Matches only when today is the birthday, and the window is that single day.
                    case "day":
                        if (curDate.Month == birthDate.Month && curDate.Day == birthDate.Day)
                        {
                            beginDate = new DateTime(curDate.Year, birthDate.Month, birthDate.Day);
                            endDate = beginDate;
                            isValidBirthDate = true;
                        }
                        break;
                    // Matches anywhere in the birth month, and the window runs from the month's
                    // first day to its last. For example, February 2024 gives Feb 1 to Feb 29.
                    case "month":
                        if (curDate.Month == birthDate.Month)
                        {
                            beginDate = new DateTime(curDate.Year, birthDate.Month, 1);
                            endDate = beginDate.AddMonths(1).AddDays(-1);
                            isValidBirthDate = true;
                        }
                        break;
                    // Any other BirthdayType is read as a number of days on each side of this
                    // year's birthday. A value that converts to 0 matches nothing.
                    default:
                        memoryDays = ConvertService.ConvertToInt(birthdayType);
                        if (memoryDays == 0) break;

                        DateTime birthDay;
                        // A Feb 29 birthday in a non-leap year is moved to Feb 28, and the window
                        // is widened by one day on each side. For example, 3 days in 2023 gives
                        // Feb 24 to Mar 4.
                        if (birthDate.Month == 2 && birthDate.Day == 29 && (curDate.Year % 400 != 0) && (curDate.Year % 4 != 0 || curDate.Year % 100 == 0))
                        {
                            birthDay = new DateTime(curDate.Year, birthDate.Month, 28);
                            beginDate = birthDay.AddDays(-memoryDays - 1);
                            endDate = birthDay.AddDays(memoryDays + 1);
                        }
                        else
                        {
                            // A Mar 10 birthday with 3 days gives Mar 7 to Mar 13, and the check
                            // below includes both ends.
                            birthDay = new DateTime(curDate.Year, birthDate.Month, birthDate.Day);
                            beginDate = birthDay.AddDays(-memoryDays);
                            endDate = birthDay.AddDays(memoryDays);
                        }

                        if (!(curDate < beginDate || curDate > endDate))
                            isValidBirthDate = true;
                        break;
                }
                if (isValidBirthDate)
                { 
                    break; 
                }
                
            }
            if (!isValidBirthDate)
                return false;
            #endregion 

            #region 检查是否超出消费次数
            // BirthDayBillCount is read only when BuyTimes is 0. A limit below 1 turns the
            // bill-count check off.
            int buyTimes = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BuyTimes"));
            if(buyTimes == 0)
            {
                buyTimes = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BirthDayBillCount"));
            }
            if (buyTimes >= 1)
            {
                int checkTimes = GetCheckTimes(fact, cnn, spromoID, vip, beginDate, endDate);
                // A negative count means the online type couldn't be loaded, and it counts as
                // failure. Otherwise the limit is reached once the number of used bills equals it:
                // a limit of 2 rejects at 2 bills and passes at 1.
                if (checkTimes <= -1) return false;
                if (buyTimes <= checkTimes) return false;
            }
            #endregion

            #region 检查是否超出消费数量控制
            // Quantities are added stage by stage and checked after each stage, so the method
            // returns as soon as the running total exceeds BuyCount. For example, with a limit of
            // 3, a current bill of 2 plus earlier use of 2 gives 4 and fails.
            int buyCount = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BuyCount"));
            if (buyCount >= 1)
            {
                int resultQuantity = 0;
                //累计单张销售单内规定的数量
                int curQuantity = SPromoEx.GetCheckDetailQuantity(fact, cnn, tbDetail, 1);

                resultQuantity += curQuantity;
                if (buyCount < resultQuantity) return false;

                //检查在用过此方法后销售单的数量累计
                int checkQuantity = SPromoEx.GetCheckQuantity(fact, cnn, spromoID
                    , vip, beginDate, endDate, tbDetail, 1, 1);

                resultQuantity += checkQuantity;
                if (buyCount < resultQuantity) return false;

                //检查在活动有效期内所有销售单内的规定数量
                int oldQuantity = GetCheckQuantity(fact, cnn, spromoID
                    , vip, beginDate, endDate, tbDetail);

                resultQuantity += oldQuantity;
                if (buyCount < resultQuantity) return false;

            }
            #endregion
            // The final answer depends on the promotion's goods conditions. The component list and
            // out values this call fills are not used here.
            bool isAllGoods = false;
            int programedCount = 0;
            List<string> checkComponents = new List<string>(); 
            return SPromoEx.CheckConditionGoods(fact, cnn, spromoID, tbDetail, ref checkComponents, out programedCount, out isAllGoods); 
      }
        
        /// <summary>
        /// Calls GetCheckQuantityEx on the online SPromoEx type, which is loaded by name through
        /// reflection. It returns -1 when that type can't be loaded or instantiated, and 0 when the
        /// method isn't found.
        /// </summary>
        public static int GetCheckQuantity(DbProviderFactory fact, DbConnection cnn, string spromoID, string vip
            , DateTime beginDate, DateTime endDate, string tbDetail)
        {
            Type t = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");

            if (t == null) return -1;
            object obj = Activator.CreateInstance(t);
            if (obj == null) return -1;
            System.Reflection.MethodInfo method = t.GetMethod("GetCheckQuantityEx");
            if (method != null)
                return ConvertService.ConvertToInt(method.Invoke(obj, new object[] { fact, cnn, spromoID
                                , vip, beginDate, endDate, tbDetail }));            
            return 0;
        }       

        /// <summary>
        /// Follows the same reflection route as GetCheckQuantity but calls GetCheckCountEx with the
        /// birthday window to count earlier bills. A result of -1 means the type couldn't be
        /// loaded.
        /// </summary>
        public static int GetCheckTimes(DbProviderFactory fact, DbConnection cnn, string spromoID, string vip
            , DateTime beginDate, DateTime endDate)
        {
            Type t = Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");

            if (t == null) return -1;
            object obj = Activator.CreateInstance(t);
            if (obj == null) return -1;
            System.Reflection.MethodInfo method = t.GetMethod("GetCheckCountEx");
            return ConvertService.ConvertToInt(method.Invoke(obj, new object[] { fact, cnn, spromoID
                                , vip, beginDate, endDate }));
            
        }

        /// <summary>
        /// Reads the BirthDate of one VIP through a positional parameter and converts the scalar
        /// result. It covers only the VIP's own date, not the children's.
        /// </summary>
        public static DateTime GetBirthDate(DbProviderFactory fact, DbConnection cnn, string vip)
        {
            using (DbCommand cmdCheck = cnn.CreateCommand())
            {
                string strSql = "SELECT BirthDate FROM CustomerVip WHERE [CustomerVip].Vip=? ";
                DbParameter param = fact.CreateParameter();
                param.Value = vip;
                cmdCheck.Parameters.Add(param);
                cmdCheck.CommandText = strSql; 
                return ConvertService.ConvertToDateTime(cmdCheck.ExecuteScalar());
            }
        }      

        /// <summary>
        /// Returns a DataSet whose first table holds the policy rows (Discount, DiscountAmount,
        /// Integral) for the VIP's grade and the given current discount. When nothing matches, that
        /// table is empty but keeps those columns.
        /// </summary>
        public static DataSet GetIntegralPolicy(string spromoID, string vip
            , string goods_No, decimal dprDiscount)
        {
            vip = vip.Trim().ToUpper();
            DataSet ds = new System.Data.DataSet();
            DataTable dt = new DataTable();
            dt.Columns.Add("Discount", typeof(decimal));
            dt.Columns.Add("DiscountAmount", typeof(decimal));
            dt.Columns.Add("Integral", typeof(decimal));
            ds.Tables.Add(dt);

            // If no VIP row is found, or if the goods condition fails below, the empty result is
            // returned, and callers treat it as no policy.
            DataTable dtVip = GenericBusiness.GetTableData("CustomerVip", "VipGrade,Discount", string.Format("AND Vip='{0}' ", vip.Replace("'", "''")));
            if (dtVip.Rows.Count == 0) return ds;

            string vipGrade = ConvertService.ConvertToString(dtVip.Rows[0]["VipGrade"]);
            decimal vrdVipDiscount = ConvertService.ConvertToDecimal(dtVip.Rows[0]["Discount"]);

            // Opens its own connection to the local database instead of using one from the caller.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                if (!SPromoEx.CheckConditionGoods(fact, cnn, spromoID, goods_No))
                    return ds;


                //折扣为1时
                if (dprDiscount == 1)
                {
                    // A full-price row needs its own tier because the range query below excludes
                    // values equal to DiscountUpLimit, so a ratio of exactly 1 could never match
                    // an upper limit of 1.
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string strSql = @"SELECT Discount,DiscountAmount,Integral 
                            FROM SPromoExSpType19 a
                            WHERE a.SPromoID=? AND a.VipGrade=?  AND 1= a.DiscountDownLimit AND 1=a.DiscountUpLimit
                        ";
                        cmd.CommandText = strSql;
                        DbParameter param = fact.CreateParameter();
                        param.Value = spromoID;
                        cmd.Parameters.Add(param);
                        DbParameter param1 = fact.CreateParameter();
                        param1.Value = vipGrade;
                        cmd.Parameters.Add(param1);
                        DbDataAdapter da = fact.CreateDataAdapter();
                        da.SelectCommand = cmd;
                        DataSet dsResult = new System.Data.DataSet();
                        da.Fill(dsResult);

                        if (dsResult.Tables[0].Rows.Count >= 1)
                            return dsResult;
                    }
                }


                //应该先按上下限取值
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Tiers are tried from most specific to least, and the first tier that returns
                    // rows wins. Here both limits must be set and DownLimit <= ratio < UpLimit
                    // holds, so 0.8 matches a 0.7–0.9 row but 0.9 does not.
                    string strSql = @"SELECT Discount,DiscountAmount,Integral 
                        FROM SPromoExSpType19 a
                        WHERE a.SPromoID=? AND a.VipGrade=?  AND ? >= a.DiscountDownLimit AND ? < a.DiscountUpLimit
                            AND a.DiscountDownLimit IS NOT NULL AND a.DiscountDownLimit <> 0
                            AND a.DiscountUpLimit IS NOT NULL AND a.DiscountUpLimit <> 0
                    ";
                    cmd.CommandText = strSql;
                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    cmd.Parameters.Add(param);
                    DbParameter param1 = fact.CreateParameter();
                    param1.Value = vipGrade;
                    cmd.Parameters.Add(param1);

                    // The ratio is bound twice because each '?' placeholder takes its own
                    // positional parameter.
                    DbParameter param2 = fact.CreateParameter();
                    param2.Value = dprDiscount;
                    cmd.Parameters.Add(param2);
                    DbParameter param3 = fact.CreateParameter();
                    param3.Value = dprDiscount;
                    cmd.Parameters.Add(param3);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dsResult = new System.Data.DataSet();
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count >= 1)
                        return dsResult;
                }

                //特殊情况--单上下限
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Rows with only a lower limit match any ratio at or above it.
                    string strSql = @"SELECT Discount,DiscountAmount,Integral 
                        FROM SPromoExSpType19 a
                        WHERE a.SPromoID=? AND a.VipGrade=?  AND ? >= DiscountDownLimit
                            AND a.DiscountDownLimit IS NOT NULL AND a.DiscountDownLimit <> 0
                            AND (a.DiscountUpLimit IS NULL OR a.DiscountUpLimit=0)
                    ";
                    cmd.CommandText = strSql;
                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    cmd.Parameters.Add(param);
                    DbParameter param1 = fact.CreateParameter();
                    param1.Value = vipGrade;
                    cmd.Parameters.Add(param1);

                    DbParameter param2 = fact.CreateParameter();
                    param2.Value = dprDiscount;
                    cmd.Parameters.Add(param2);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dsResult = new System.Data.DataSet();
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count >= 1)
                        return dsResult;
                }

                //特殊情况--单下下限
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Rows with only an upper limit match any ratio strictly below it.
                    string strSql = @"SELECT Discount,DiscountAmount,Integral 
                        FROM SPromoExSpType19 a
                        WHERE a.SPromoID=? AND a.VipGrade=?  AND ? < a.DiscountUpLimit
                            AND a.DiscountUpLimit IS NOT NULL AND a.DiscountUpLimit <> 0
                            AND (a.DiscountDownLimit IS NULL OR a.DiscountDownLimit=0)
                    ";
                    cmd.CommandText = strSql;
                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    cmd.Parameters.Add(param);
                    DbParameter param1 = fact.CreateParameter();
                    param1.Value = vipGrade;
                    cmd.Parameters.Add(param1);

                    DbParameter param2 = fact.CreateParameter();
                    param2.Value = dprDiscount;
                    cmd.Parameters.Add(param2);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dsResult = new System.Data.DataSet();
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count >= 1)
                        return dsResult;
                }
                //最后取无折扣条件设置的数据
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Rows with neither limit set act as the catch-all for the grade.
                    string strSql = @"SELECT Discount,DiscountAmount,Integral 
                        FROM SPromoExSpType19 a
                        WHERE a.SPromoID=? AND a.VipGrade=? 
                            AND (a.DiscountUpLimit IS NULL OR a.DiscountUpLimit = 0)
                            AND (a.DiscountDownLimit IS NULL OR a.DiscountDownLimit=0)
                    ";
                    cmd.CommandText = strSql;
                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    cmd.Parameters.Add(param);
                    DbParameter param1 = fact.CreateParameter();
                    param1.Value = vipGrade;
                    cmd.Parameters.Add(param1);

                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dsResult = new System.Data.DataSet();
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count >= 1)
                        return dsResult;
                }

            }


            // Reached when no tier returned rows, so the caller gets the empty table built at the
            // start.
            return ds;
        }

        /// <summary>
        /// Returns a single BirthDate column listing the VIP's own birth date and each child's
        /// birthday, leaving out dates not after 1900-01-01. The table may be empty or may hold
        /// several rows.
        /// </summary>
        public static DataTable GetBirthDateList(DbProviderFactory fact, DbConnection cnn, string vip)
        {
            DataTable retVipBirthDate;
            StringBuilder sbSql = new StringBuilder();
            using (DbCommand cmd = cnn.CreateCommand())
            {
                sbSql.Clear();
                sbSql.AppendLine("SELECT BirthDate FROM CustomerVip ");
                sbSql.AppendLine("WHERE Vip=?");
                sbSql.AppendLine("AND BirthDate >'1900-01-01 00:00:00' ");
                sbSql.AppendLine("UNION ALL ");
                sbSql.AppendLine("SELECT BirthDay FROM CustomerVipChildRen WHERE Vip=?");
                sbSql.AppendLine("AND BirthDay >'1900-01-01 00:00:00' ");

                // The VIP number is bound twice, once for each half of the UNION ALL, in
                // placeholder order.
                var vipPara = fact.CreateParameter();
                vipPara.Value = vip;
                cmd.Parameters.Add(vipPara);

                var vipChildPara = fact.CreateParameter();
                vipChildPara.Value = vip;
                cmd.Parameters.Add(vipChildPara);

                cmd.CommandText = sbSql.ToString();

                DbDataAdapter daVipBirthDate = fact.CreateDataAdapter();
                daVipBirthDate.SelectCommand = cmd;
                DataSet dsVip = new DataSet();
                daVipBirthDate.Fill(dsVip);
                retVipBirthDate = dsVip.Tables[0];
            }
            return retVipBirthDate;
        }

        #endregion
    }
}
