/*
 * Applies a birthday-VIP promotion to a sale's detail rows. ExecSPromoEx copies the Detail table
 * into a uniquely named temporary database table. It then asks CheckSPromoEx whether the VIP
 * qualifies: a birthday of the VIP or of a child must fall in today's month or on today's date,
 * and the promotion's bill limit must not be reached. If an ICheckSPromoEx plugin is registered it
 * runs next; then the largest quantity tier met by the condition rows is chosen and up to that
 * many content rows are repriced. GetNotDealedCheckCount counts local checks not yet marked dealt,
 * and GetBirthDateList runs the birthday query on its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Reflection;
using Torvoza.Core;
using PluginManager;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Every member shown is static and works only on the tables passed in and the connections it
    /// is given or opens itself.
    /// </summary>
    public class SPromoEx9
    {
        #region Method

        /// <summary>
        /// Returns the same DataSet it was given, with Detail rows changed in place. ds must hold a
        /// table named Detail with Discount, UnitPrice, RetailPrice, _IsCondition and _IsContent
        /// columns, all of which are read below; the connection opened here is closed by the using
        /// block on every return.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, 
            string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {            
            DataTable dtDetail = ds.Tables["Detail"];
            discountAmount = 0.0m;
            DbProviderFactory fact = Common.NewDbProviderFactory();  
            using(DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // The "##" prefix plus a GUID in N format (32 hex digits, no dashes) gives each
                // call its own table name, so concurrent calls do not collide; the name is passed
                // on to CheckSPromoEx and the plugin.
                string tmpTb = "##" + System.Guid.NewGuid().ToString("N");
                new GenericBusiness().WriteTableToDB(fact, cnn, null, dtDetail, tmpTb, true, true);

                // When the VIP does not qualify, nothing is repriced and control falls through to
                // the final cleanup and return.
                if (CheckSPromoEx(fact, cnn, spromoID, tmpTb, vip))
                {

                    // The plugin is looked up by the interface name and runs only after the check
                    // succeeds; it receives the live Detail table in paramDics, so any change it
                    // makes is seen by the repricing below.
                    object plugin = new PluginManager.PluginManager().GetPluginFunction(typeof(ICheckSPromoEx).Name);
                    if (plugin != null)
                    {
                        Dictionary<string, object> paramDics = new Dictionary<string, object>();
                        paramDics.Add("Detail", dtDetail);
                        ICheckSPromoEx sPromo = (ICheckSPromoEx)plugin;
                        sPromo.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tmpTb, vip, paramDics);
                    }

                    {
                        // _OriDiscount keeps each row's discount as it was before repricing.
                        // Columns.Add throws on a duplicate name, so every return path removes the
                        // column again and the next call can add it.
                        dtDetail.Columns.Add("_OriDiscount", typeof(decimal));
                        foreach (DataRow dr in dtDetail.Rows)
                        {
                            dr["_OriDiscount"] = dr["Discount"];
                        }

                        DataTable dtPromoExCondition = null;
                        #region 获取促销条件
                        using (DbCommand cmd = cnn.CreateCommand())
                        {
                            // The descending order matters: the loop below takes the first tier
                            // whose quantity is met, which is then the largest tier met.
                            string strComm = @"SELECT * FROM SPromoExSpType9
                        WHERE SPromoID=? 
                        ORDER BY ConditionQuantity DESC
                    ";
                            DbParameter pID = fact.CreateParameter();
                            pID.Value = spromoID;
                            cmd.Parameters.Add(pID);
                            cmd.CommandText = strComm;

                            DbDataAdapter dap = fact.CreateDataAdapter();
                            dap.SelectCommand = cmd;
                            DataSet dsPromoExCondition = new DataSet();
                            dap.Fill(dsPromoExCondition);
                            dtPromoExCondition = dsPromoExCondition.Tables[0];

                            // No tiers configured for the promotion means the rows stay as they
                            // are.
                            if (dtPromoExCondition.Rows.Count <= 0)
                            {
                                DataTable deleteTable = ds.Tables["Detail"];
                                if (deleteTable.Columns.Contains("_OriDiscount"))
                                    deleteTable.Columns.Remove("_OriDiscount");
                                return ds;
                            }
                        }
                        #endregion 获取促销条件

                        // sC is the number of detail rows flagged as condition items, compared
                        // against each tier's ConditionQuantity.
                        int sC = dtDetail.Select("_IsCondition=1").Length;
                        decimal discount = 0.0m;

                        decimal surcharge = 0.0m;

                        bool hasCondition = false;
                        int cnt = 0;
                        decimal amt = 0.0m;

                        // Example: tiers with ConditionQuantity 3, 2 and 1 and sC = 2 skip the 3
                        // tier, stop at the 2 tier, and set cnt = 2 with that row's Discount,
                        // Surcharge and Amount. With sC = 0 and no tier of quantity 0 or less,
                        // hasCondition stays false.
                        foreach (DataRow dr in dtPromoExCondition.Rows)
                        {
                            int rowCnt = ConvertService.ConvertToInt(dr["ConditionQuantity"]);
                            decimal rowSurcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                            decimal rowDiscount = ConvertService.ConvertToDecimal(dr["Discount"]);

                            if (sC >= rowCnt)
                            {
                                hasCondition = true;
                                discount = rowDiscount;
                                surcharge = rowSurcharge;
                                cnt = rowCnt;
                                amt = ConvertService.ConvertToDecimal(dr["Amount"]);
                                break;
                            }
                        }
                        if (!hasCondition)
                        {
                            DataTable deleteTable = ds.Tables["Detail"];
                            if (deleteTable.Columns.Contains("_OriDiscount"))
                                deleteTable.Columns.Remove("_OriDiscount");

                            return ds;
                        }

                        // Each property counts as on only when its value is exactly the string
                        // "1". PriceType selects the UnitPrice branch over the RetailPrice branch,
                        // PromoType the formulas that use the tier Amount with each row's own
                        // Discount, and PriceWay whether Amount is subtracted before or after
                        // multiplying.
                        bool priceType = ("1" == SPromoEx.GetPropValue(spromoID, "PriceType"));
                        bool promoType = ("1" == SPromoEx.GetPropValue(spromoID, "PromoType"));
                        bool priceWay = ("1" == SPromoEx.GetPropValue(spromoID, "PriceWay"));

                        if (priceType)
                        {
                            // The RowFilter narrows view indexing to content rows and is left set
                            // on the table's DefaultView after return. Only the first cnt content
                            // rows in view order are repriced; when fewer exist, the extra indexes
                            // are skipped.
                            DataView detailView = dtDetail.DefaultView;
                            detailView.RowFilter = "_IsContent=1";
                            for (int k = 0; k < cnt; k++)
                            {
                                if (k > (detailView.Count - 1))
                                {
                                    continue;
                                }
                                else
                                {
                                    DataRow dri = detailView[k].Row;

                                    SPromoEx.UpdateSaleStatus(spromoID, dri);

                                    if (promoType)                                
                                    {
                                        if (!priceWay)
                                        {
                                            // Amount is taken off before the row's discount:
                                            // UnitPrice 100, Amount 10, Discount 0.8 gives (100 -
                                            // 10) * 0.8 = 72.
                                            dri["RetailPriceUP"] = (ConvertService.ConvertToDecimal(dri["UnitPrice"]) - amt) * ConvertService.ConvertToDecimal(dri["Discount"]);
                                        }
                                        else
                                        {
                                            // Amount is taken off after the discount: the same
                                            // numbers give 100 * 0.8 - 10 = 70.
                                            dri["RetailPriceUP"] = ConvertService.ConvertToDecimal(dri["UnitPrice"]) * ConvertService.ConvertToDecimal(dri["Discount"]) - amt;
                                        }

                                        SPromoEx.CalByDiscountPrice(dri, discountDigit, discountPriceType);
                                    }
                                    else
                                    {
                                        // The tier's Discount rate is used instead of the row's
                                        // own: UnitPrice 100 and tier Discount 0.9 give 90 before
                                        // CalByDiscountPrice runs.
                                        dri["RetailPriceUP"] = ConvertService.ConvertToDecimal(dri["UnitPrice"]) * discount;

                                        SPromoEx.CalByDiscountPrice(dri, discountDigit, discountPriceType);
                                    }
                                    // EndEdit commits any pending edit on the row through its
                                    // view.
                                    detailView[k].EndEdit();
                                }

                            }
                        }
                        else
                        {
                            // Same row selection as the UnitPrice branch, but the formulas use
                            // each row's RetailPrice as the base.
                            DataView detailView = dtDetail.DefaultView;
                            detailView.RowFilter = "_IsContent=1";

                            for (int k = 0; k < cnt; k++)
                            {
                                if (k > (detailView.Count - 1))
                                {
                                    continue;
                                }

                                DataRow dri = detailView[k].Row;

                                SPromoEx.UpdateSaleStatus(spromoID, dri);

                                if (promoType)
                                {
                                    if (!priceWay)
                                    {
                                        dri["RetailPriceUP"] = (ConvertService.ConvertToDecimal(dri["RetailPrice"]) - amt) * ConvertService.ConvertToDecimal(dri["Discount"]);
                                    }
                                    else
                                    {
                                        dri["RetailPriceUP"] = ConvertService.ConvertToDecimal(dri["RetailPrice"]) * ConvertService.ConvertToDecimal(dri["Discount"]) - amt;
                                    }
                                    SPromoEx.CalByDiscountPrice(dri, discountDigit, discountPriceType);
                                }
                                else
                                {
                                    // Without PromoType the tier rate is written into Discount and
                                    // CalByDiscount works from it, instead of RetailPriceUP being
                                    // set directly.
                                    dri["Discount"] = discount;
                                    SPromoEx.CalByDiscount(dri, discountDigit, discountPriceType);
                                }
                                detailView[k].EndEdit();
                            }
                        }
                        if (priceType)
                        {
                            // Only in the UnitPrice branch: up to cnt condition rows that are not
                            // content rows, and whose lSale does not begin with the prefix in the
                            // filter, get Amount reset to UnitPrice and are recalculated from that
                            // amount.
                            DataRow[] orrs = dtDetail.Select("(NOT lSale LIKE '促销%') AND _IsCondition=1 AND _IsContent=0");
                            int reCnt = 0;
                            foreach (DataRow dru in orrs)
                            {
                                SPromoEx.UpdateSaleStatus(spromoID, dru);
                                dru["Amount"] = dru["UnitPrice"];
                                SPromoEx.CalByAmount(dru, discountDigit, discountPriceType);
                                 // The counter stops the loop once cnt rows are reset, the same
                                 // number as content rows priced above.
                                 ++reCnt;
                                if (reCnt >= cnt)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // Both the normal path and the not-qualified path end here, so the helper column
                // never reaches the caller.
                DataTable deleteTb = ds.Tables["Detail"];
                if (deleteTb.Columns.Contains("_OriDiscount"))
                    deleteTb.Columns.Remove("_OriDiscount");

                return ds;
            }
        }        

        /// <summary>
        /// Returns true only when every gate passes: a non-empty vip, BirthdayMonth or BirthdayDay
        /// set to 1, a stored birthday matching today, and, when BirthDayBillCount is above 0,
        /// fewer promoted bills than that limit.
        /// </summary>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {

            if (string.IsNullOrEmpty(vip))
            {
                return false;
            }
            #region 判断是否为生日顾客
            DataTable dtVipBirth;
            StringBuilder builder = new StringBuilder();

            // BirthdayMonth requires the birthday's month to equal today's month; BirthdayDay
            // requires both month and day to match.
            bool bMonth = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BirthdayMonth")) == 1;
            bool bDay = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BirthdayDay")) == 1;

            //不做生日判断，直接返回
            if (!bMonth && !bDay)
            {
                return false;
            }

            DateTime date = DateTime.Today;
            DateTime birthDay;

            using (DbCommand cmd = cnn.CreateCommand())
            {
                builder.Clear();
                // The union returns the VIP's own birth date plus every child's birthday, leaving
                // out dates at or before 1900-01-01. Both '?' placeholders are bound to vip, in
                // order.
                builder.AppendLine("SELECT BirthDate FROM CustomerVip ");
                builder.AppendLine("WHERE Vip=?");
                builder.AppendLine("AND BirthDate >'1900-01-01 00:00:00' ");
                builder.AppendLine("UNION ALL ");
                builder.AppendLine("SELECT BirthDay FROM CustomerVipChildRen WHERE Vip=?");
                builder.AppendLine("AND BirthDay >'1900-01-01 00:00:00' ");

                DbParameter pV = fact.CreateParameter();
                pV.Value = vip;
                cmd.Parameters.Add(pV);

                DbParameter pVc = fact.CreateParameter();
                pVc.Value = vip;
                cmd.Parameters.Add(pVc);

                cmd.CommandText = builder.ToString();

                DbDataAdapter dap = fact.CreateDataAdapter();
                dap.SelectCommand = cmd;
                DataSet ds = new DataSet();
                dap.Fill(ds);
                dtVipBirth = ds.Tables[0];
            }

            bool isBirthdayVip = false;
            // One matching date is enough. Example with today 5 March: a 20 March birthday passes
            // with BirthdayMonth alone but fails with BirthdayDay; a 5 March birthday passes both.
            // With both flags on, the day test also applies, so the day must match.
            foreach (DataRow dr in dtVipBirth.Rows)
            {
                birthDay = ConvertService.ConvertToDateTime(dr[0]);

                if (bMonth && date.Month != birthDay.Month)
                {
                }
                else if (bDay && (date.Month != birthDay.Month || date.Day != birthDay.Day))
                {

                }
                else
                {
                    isBirthdayVip = true;
                    break;

                }
            }

            if (!isBirthdayVip)
                return false;

            #endregion

            #region 判断是否已达促销笔数上限
            // A BirthDayBillCount of 0 or less means no bill limit and the check passes.
            if(Torvoza.Core.ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID,"BirthDayBillCount"))>0)
            {
                if (bDay)
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // Day mode counts today's local checks by this VIP that used this
                        // promotion. Only the date is formatted into the SQL text; the ids are
                        // bound as positional parameters, spromoID first and vip second.
                        string strSQL = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck b
                                                            WHERE b.CheckID=A.CheckID AND b.CheckDate='{0}' AND b.Vip_Card=?)
                        ", date.ToString("yyyy-MM-dd 00:00:00"));
                        DbParameter pID = fact.CreateParameter();
                        pID.Value = spromoID;
                        cmd.Parameters.Add(pID);
                        DbParameter pPar = fact.CreateParameter();
                        pPar.Value = vip;
                        cmd.Parameters.Add(pPar);
                        cmd.CommandText = strSQL;

                        int cnt = Torvoza.Core.ConvertService.ConvertToInt(cmd.ExecuteScalar());
                        // The limit is reached when the count is at or above it: a limit of 1 with
                        // one bill today returns false.
                        if(Torvoza.Core.ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID,"BirthDayBillCount"))<= cnt)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Month mode needs a count from the online assembly, loaded by type name; if
                    // the type or its instance cannot be obtained, the promotion is refused.
                    Type onlinetype = System.Type.GetType("Dorvitec.LocalBusiness.Online.SPromoEx,Dorvitec.LocalBusiness.Online");
                    if (onlinetype == null)
                    {
                        return false;
                    }
                    object sPromoex = Activator.CreateInstance(onlinetype);
                    if (sPromoex == null)
                    {
                        return false;
                    }
                    MethodInfo method = onlinetype.GetMethod("GetCheckCount");

                    // Passed positionally as spromoID, vip, date, true, false, the same values
                    // handed to GetNotDealedCheckCount just below.
                    object[] para = new object[] { spromoID, vip, date, true, false };

                    int cnt = ConvertService.ConvertToInt(method.Invoke(sPromoex, para));
                    //补充未上传交易
                    cnt += SPromoEx9.GetNotDealedCheckCount(fact, cnn, spromoID, vip, date, true, false);

                    // A negative total is also treated as refusal, as is any total at or above the
                    // limit.
                    if (cnt < 0 || Torvoza.Core.ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "BirthDayBillCount")) <= cnt)
                        return false;
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Counts promotion checks for this VIP whose LocalCheck row has Dealed null or 0. Only
        /// bDay chooses the scope: true matches CheckDate equal to that day at midnight; false
        /// matches every CheckDate starting with the "yyyy-MM-" prefix, so every day of that month.
        /// </summary>
        public static int GetNotDealedCheckCount(DbProviderFactory fact, DbConnection cnn, string spromoID, string vip, DateTime date, bool bMonth, bool bDay)
        {
            if (bDay)
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string strSQL = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate='{0}' AND Vip_Card=?)
                        ", date.ToString("yyyy-MM-dd 00:00:00"));
                    // Parameters are positional: spromoID binds to the first '?', vip to the
                    // second.
                    DbParameter pID = fact.CreateParameter();
                    pID.Value = spromoID;
                    cmd.Parameters.Add(pID);
                    DbParameter pPar = fact.CreateParameter();
                    pPar.Value = vip;
                    cmd.Parameters.Add(pPar);
                    cmd.CommandText = strSQL;

                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
            }
            else
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    string strSQL = string.Format(@"SELECT COUNT(CheckID) FROM CheckSPromoEx a
                                        WHERE a.SPromoID=?
                                                AND EXISTS(SELECT 1 FROM LocalCheck
                                                            WHERE (Dealed IS NULL OR Dealed=0) AND CheckID=A.CheckID AND CheckDate LIKE '{0}%' AND Vip_Card=?)
                        ", date.ToString("yyyy-MM-"));
                    DbParameter pID = fact.CreateParameter();
                    pID.Value = spromoID;
                    cmd.Parameters.Add(pID);
                    DbParameter pPar = fact.CreateParameter();
                    pPar.Value = vip;
                    cmd.Parameters.Add(pPar);
                    cmd.CommandText = strSQL;

                    return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Returns the VIP's and children's birth dates with the same query and 1900 filter as
        /// CheckSPromoEx, without any date matching; the caller's connection must already be open.
        /// </summary>
        public static DataTable GetBirthDateList(DbProviderFactory fact, DbConnection cnn, string vip)
        {
            DataTable dtVip;
            StringBuilder builder = new StringBuilder();

            using (DbCommand cmd = cnn.CreateCommand())
            {
                builder.Clear();
                builder.AppendLine("SELECT BirthDate FROM CustomerVip ");
                builder.AppendLine("WHERE Vip=?");
                builder.AppendLine("AND BirthDate >'1900-01-01 00:00:00' ");
                builder.AppendLine("UNION ALL ");
                builder.AppendLine("SELECT BirthDay FROM CustomerVipChildRen WHERE Vip=?");
                builder.AppendLine("AND BirthDay >'1900-01-01 00:00:00' ");

                DbParameter pV = fact.CreateParameter();
                pV.Value = vip;
                cmd.Parameters.Add(pV);

                DbParameter pVc = fact.CreateParameter();
                pVc.Value = vip;
                cmd.Parameters.Add(pVc);

                cmd.CommandText = builder.ToString();

                DbDataAdapter dap = fact.CreateDataAdapter();
                dap.SelectCommand = cmd;
                DataSet ds = new DataSet();
                dap.Fill(ds);
                dtVip = ds.Tables[0];
            }
            return dtVip;
        }
        #endregion Method
    }
}
