/*
 * Applies a pairing discount to the lines of the Detail table in the passed DataSet, editing those
 * rows in place and returning the same DataSet. ExecSPromoEx may first reset qualifying lines to
 * their unit price. It then copies the table into a temporary database table so that CheckSPromoEx
 * can test it with SQL, and runs an optional plugin hook. Qualifying lines are sorted from dearest
 * to cheapest and taken two at a time, and the second line of each pair gets a RetailPriceUP of
 * zero. SPromoEx.CalByDiscountPrice recalculates each row that is touched, and discountAmount
 * stays zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Torvoza.Core;
using Torvoza.Common;
using System.Data.Common;
using Torvoza.Common.GenericCommon;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx10
    {
        /// <summary>
        /// 满减折抵类促销
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec,int discountDigit,int discountPriceType,out decimal discountAmount)
        {
            // Every read and write below goes through this table, so the caller's DataSet is
            // changed in place.
            DataTable tb = ds.Tables["Detail"];
            discountAmount = 0.0M;
            
            //如果需要回算
            if ("1" == SPromoEx.GetPropValue(spromoID, "RestoreDpPrice"))
            {                
                // AutoID numbers the rows from 1, so the row found first through the sorted view
                // can be recognised again in the plain row loop below.
                DataColumn autoID = new DataColumn("AutoID", Type.GetType("System.Int32"));
                tb.Columns.Add(autoID);
                tb.Columns["AutoID"].SetOrdinal(0);

                for (int i = 0; i < tb.Rows.Count; i++)
                {
                    tb.Rows[i][0] = i + 1;
                }

                DataView dv = tb.DefaultView;
                // This is the same DefaultView object that is used as dv2 later, where its filter
                // and sort are set again.
                dv.RowFilter = "_IsCondition=1";                             
                if ("1" == SPromoEx.GetPropValue(spromoID, "PriceSortType"))
                    dv.Sort = "UnitPrice ASC";
                else
                    dv.Sort = "RetailPrice ASC";
                // When no line qualifies, the view is empty and no cheapest line is taken.
                int centerAutoId = dv.Count > 0 ? ConvertService.ConvertToInt(dv[0].Row["AutoID"]) : 0;
                //是不是偶数
                bool isEven = dv.Count % 2 == 0;

                // Resets each qualifying line to its UnitPrice with DpDiscount 1. When the count
                // is odd, the line the ascending sort put first is skipped. Example: qualifying
                // lines priced 10, 20 and 30 leave the 10 line as it is and reset the other two.
                foreach (DataRow dr in tb.Rows)
                {
                    if (ConvertService.ConvertToBool(dr["_IsCondition"]))
                    {
                        if (!isEven && ConvertService.ConvertToInt(dr["AutoID"]) == centerAutoId)
                        {
                            continue;
                        }
                        dr["RetailPriceUP"] = dr["UnitPrice"];
                        dr["RetailPrice"] = dr["UnitPrice"];
                        dr["DiscountPrice"] = dr["UnitPrice"];
                        dr["Amount"] = dr["Amount"];
                        dr["DpDiscount"] = 1;
                        SPromoEx.CalByDiscountPrice( dr, discountDigit, discountPriceType);
                    }
                }               

                // The helper column is dropped before WriteTableToDB, so neither the temporary
                // table nor the caller's table keeps it.
                tb.Columns.Remove("AutoID");
            }
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // A hyphen-free GUID makes the temporary table name unique to this call.
                string tbDetail = "##" + Guid.NewGuid().ToString("N");

                //生成CONTENT条件检查表
                new GenericBusiness().WriteTableToDB(fact, cnn, null, tb, tbDetail, true, true);

                // The resetting above has already run, so a failed check returns rows that may
                // already be reset.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail, vip))
                {
                    return ds;
                }
                

                //获取插件
                object plugin = (new PluginManager.PluginManager()).GetPluginFunction(typeof(ICheckSPromoEx).Name);
                // The plugin gets the live Detail table in settings, so any row changes it makes
                // are seen by the pairing below.
                if (plugin != null)
                {
                    Dictionary<string, object> settings = new Dictionary<string, object>();
                    settings.Add("Detail", tb);
                    ICheckSPromoEx checkSpromoEx = (ICheckSPromoEx)plugin;
                    checkSpromoEx.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail,vip, settings);
                }

                //必须匹配判定
                tb.DataSet.AcceptChanges();
                // With the dearest line first, each pair (0,1), (2,3) and so on has its cheaper or
                // equal line second.
                DataView dv2 = tb.DefaultView;
                dv2.RowFilter = "_IsCondition=1";
                if ("1" == SPromoEx.GetPropValue(spromoID, "PriceSortType"))
                    dv2.Sort = "UnitPrice DESC";
                else
                    dv2.Sort = "RetailPrice DESC";

                //设置金额为0
                if ("1" == SPromoEx.GetPropValue(spromoID, "PriceType"))
                {
                    // With PriceType 1 the first line of each pair is also set back to its
                    // UnitPrice, and the second always gets zero. Example: lines at 50, 40, 30, 20
                    // and 10 form the pairs (50,40) and (30,20), so 40 and 20 become zero and the
                    // 10 line, with no partner, is untouched.
                    for (int i = 1; i < dv2.Count; i += 2)
                    {
                        {
                            DataRow dr1 = dv2[i - 1].Row;                          
                            dr1["RetailPriceUP"] = dr1["UnitPrice"];
                            SPromoEx.UpdateSaleStatus(spromoID, dr1);
                            SPromoEx.CalByDiscountPrice( dr1, discountDigit, discountPriceType);
                            DataRow dr2 = dv2[i].Row;
                            SPromoEx.UpdateSaleStatus(spromoID, dr2);
                            dr2["RetailPriceUP"] = 0;
                            SPromoEx.CalByDiscountPrice( dr2, discountDigit, discountPriceType);
                        }
                    }
                }
                else
                {
                    // Any other PriceType leaves the first line of each pair as it is and only
                    // zeroes the second.
                    for (int i = 1; i < dv2.Count; i += 2)
                    {
                        {                         
                            DataRow dr2 = dv2[i].Row;
                            SPromoEx.UpdateSaleStatus(spromoID, dr2);
                            dr2["RetailPriceUP"] = 0;
                            SPromoEx.CalByDiscountPrice( dr2, discountDigit, discountPriceType);
                        }
                    }
                }

                return ds;
            }
        }

        /// <summary>
        /// 检查促销是否适用于当前交易
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="tbDetail"></param>
        /// <returns></returns>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            // Returns false if any line in the temporary table has the return status. Otherwise it
            // returns true only when at least two lines qualify, the least needed to form one
            // pair.
            StringBuilder strSql = new StringBuilder();

            strSql.Clear();
            strSql.AppendLine("SELECT * FROM [" + tbDetail+"]");
            strSql.AppendLine("WHERE StatusDesc = '退货'");
            DbCommand cmd = cnn.CreateCommand();
            cmd.CommandText = strSql.ToString();
            DbDataAdapter da = fact.CreateDataAdapter();
            da.SelectCommand = cmd;
            DataSet ds = new DataSet();
            da.Fill(ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return false;
            }
            else {
                strSql.Clear();
                strSql.AppendLine("SELECT * FROM [" + tbDetail + "]");
                strSql.AppendLine("WHERE _IsCondition=1");
                cmd = cnn.CreateCommand();
                cmd.CommandText = strSql.ToString();
                da.SelectCommand = cmd;
                ds = new DataSet();
                da.Fill(ds);
                if (ds.Tables[0].Rows.Count > 1)
                {
                    return true;
                }
                else
                    return false;
            }
        }
    }
}
