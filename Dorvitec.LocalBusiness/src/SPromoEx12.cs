/*
 * Applies and tests type-12 promotions, in which a VIP customer's grade decides which goods carry
 * an IntegralAmount and a Surcharge. CheckSPromoEx works on a detail table the caller has already
 * written to the database and answers whether the promotion can apply. ExecSPromoEx takes the
 * Detail rows from the data set, writes them to its own temporary table, and records the
 * qualifying goods in an ExchangeIntegral table on the same data set. Both look up the grade in
 * CustomerVip first and stop when none is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using Torvoza.Core;
using Dorvitec.LocalBusiness;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 换购
    /// </summary>
    public class SPromoEx12
    {


        /// <summary>
        /// discountAmount stays zero on every path; this promotion's effect is the ExchangeIntegral
        /// table, not a price cut.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            discountAmount = 0.0M;

            // Without a VIP number there is no grade to match, so the data set is returned as
            // passed.
            if (string.IsNullOrEmpty(vip)) return ds;

            DataTable dt = ds.Tables["Detail"];
            discountAmount = 0.0M;
            if (dt != null && dt.Rows.Count > 0 
                && dt.Columns.Contains("lSale"))//是否退换货行
            {
                // If any Detail row's trimmed lSale is one of the exchange or return labels listed
                // here, the whole order is left alone. For example, one row marked 退货 among ten
                // sales skips the promotion.
                if (dt.AsEnumerable().Where(x => new List<string> { "换购"
                        , "赠送退货", "内购退货", "退货", "换货", "团退" }.Contains(ConvertService.ConvertToString(x["lSale"]).Trim())
                        ).Count() > 0)
                {
                    return ds;
                }
            }

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                //获取客户账户信息
                string vipGrade = string.Empty;
                using (DbCommand cm = cnn.CreateCommand())
                {
                    //获取当前客户会员等级
                    string sql = @"SELECT VipGrade FROM CustomerVip WHERE Vip=? ";
                    DbParameter myParameter;
                    myParameter = fact.CreateParameter();
                    myParameter.Value = vip;
                    cm.Parameters.Add(myParameter);
                    cm.CommandText = sql;
                    vipGrade = ConvertService.ConvertToString(cm.ExecuteScalar());
                }

                // When the grade converts to an empty string, for instance when no CustomerVip row
                // matches, the data set is returned unchanged.
                if (string.IsNullOrEmpty(vipGrade))
                    return ds;

                string tbName = "##" + Guid.NewGuid().ToString("N");
                GenericBusiness gb = new GenericBusiness();
                // Detail is copied to a GUID-named temporary table so its goods can be joined in
                // SQL.
                gb.WriteTableToDB(fact, cnn, null, dt, tbName, true, true);
                // The query returns one row per detail ID and goods listed in SpromoExSpType12 for
                // this promotion and grade, skipping rows whose lSale is 赠送. DISTINCT collapses
                // duplicates from the join.
                using (DbCommand cm = cnn.CreateCommand())
                {
                    ///获取满足的换购信息
                    string sql = string.Format(@"SELECT DISTINCT a.ID, b.SPromoID,a.GoodsID,b.IntegralAmount ExchangeIntegral,b.Surcharge
                        FROM [{0}] a 
                            INNER JOIN SPromoExSpType12 b ON a.GoodsID=b.Goods_No
                        WHERE b.SPromoID=?  AND b.VipGrade=? 
                        AND a.lSale NOT IN ('赠送')
                    ", tbName);

                    // The placeholders are positional, so the promotion ID must be added before
                    // the grade.
                    DbParameter myParameter;
                    myParameter = fact.CreateParameter();
                    myParameter.Value = spromoID;
                    cm.Parameters.Add(myParameter);

                    myParameter = fact.CreateParameter();
                    myParameter.Value = vipGrade;
                    cm.Parameters.Add(myParameter);

                    cm.CommandText = sql;
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet tempDs = new DataSet();
                    da.Fill(tempDs);
                    DataTable dtExchangeIntegral = tempDs.Tables[0];
                    dtExchangeIntegral.TableName = "ExchangeIntegral";
                    // An existing ExchangeIntegral table is refreshed for this promotion only. Its
                    // old rows are marked deleted and the new rows appended, so entries of other
                    // promotions stay. The deleted rows remain in Deleted state until changes are
                    // accepted.
                    if (ds.Tables.Contains("ExchangeIntegral"))
                    {
                        DataRow[] drs = ds.Tables["ExchangeIntegral"].Select("SPromoID = '" + spromoID + "'");
                        foreach (DataRow dr in drs)
                        {
                            dr.Delete();
                        }
                        foreach (DataRow row in dtExchangeIntegral.Rows)
                        {
                            DataRow tempRow = ds.Tables["ExchangeIntegral"].NewRow();
                            tempRow["ID"] = row["ID"];
                            tempRow["SPromoID"] = row["SPromoID"];
                            tempRow["GoodsID"] = row["GoodsID"];
                            tempRow["ExchangeIntegral"] = row["ExchangeIntegral"];
                            tempRow["Surcharge"] = row["Surcharge"];
                            ds.Tables["ExchangeIntegral"].Rows.Add(tempRow);
                        }
                    }
                    else
                    {
                        // On first use, a copy of the query result becomes the table, with column
                        // names taken from the SELECT aliases.
                        ds.Tables.Add(dtExchangeIntegral.Copy());
                    }
                    dt.TableName = "Detail";
                    return ds;
                }
            }
        }


        /// <summary>
        /// 材料和小票是否满足换购条件
        /// </summary>
        /// <param name="fact"></param>
        /// <param name="cnn"></param>
        /// <param name="spromoID"></param>
        /// <param name="tbDetail"></param>
        /// <returns></returns>
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            string sql = string.Empty;
            // No VIP number means no grade, so the promotion cannot apply.
            if (string.IsNullOrEmpty(vip)) return false;

            string guardClauses = string.Empty;
            using (DbCommand cm = cnn.CreateCommand())
            {
                //获取当前客户会员等级
                sql = @"SELECT VipGrade FROM CustomerVip WHERE Vip=? ";
                DbParameter myParameter;
                myParameter = fact.CreateParameter();
                myParameter.Value = vip;
                cm.Parameters.Add(myParameter);
                cm.CommandText = sql;
                // guardClauses holds the customer's grade from CustomerVip and is passed as the
                // second parameter below.
                guardClauses = ConvertService.ConvertToString(cm.ExecuteScalar());
            }

            if (string.IsNullOrEmpty(guardClauses))
                return false;


            using (DbCommand cm = cnn.CreateCommand())
            {
                #region 有销售行
                StringBuilder selectCmdText = new StringBuilder();
                selectCmdText.Clear();
                // Counts the rows that are not 赠送: five detail rows of which two are 赠送 give 3. A
                // result of 0 means the ticket holds only such rows, and the check fails.
                selectCmdText.AppendLine("SELECT COUNT(1) - SUM(CASE lSale WHEN '赠送' THEN 1 ELSE 0 END) AS TotalCount");
                selectCmdText.AppendLine("FROM [" + tbDetail + "]");
                cm.CommandText = selectCmdText.ToString();
                if(ConvertService.ConvertToInt(cm.ExecuteScalar()) == 0)
                {
                    return false;
                }
                #endregion


                //换购商品在明细中存在
                selectCmdText.Clear();
                // Counts the promotion goods for this grade that appear in a detail row whose
                // lSale is not an exchange or return label. One or more such goods means the
                // promotion can apply.
                selectCmdText.AppendLine("SELECT COUNT(0) FROM SPromoExSpType12 a");
                selectCmdText.AppendLine("WHERE a.SPromoID=?  AND a.VipGrade=? ");
                //剔除换购及退换货行
                selectCmdText.AppendFormat("     AND EXISTS(SELECT 0 FROM [{0}] WHERE GoodsID=a.Goods_No AND lSale NOT IN ('换购','赠送退货','内购退货','退货','换货','团退'))\n",
                    tbDetail);

                // The parameters are added only after the first query has run on this command.
                // They must follow the order of the ? marks: promotion ID, then grade.
                DbParameter myParameter;
                myParameter = fact.CreateParameter();
                myParameter.Value = spromoID;
                cm.Parameters.Add(myParameter);

                myParameter = fact.CreateParameter();
                myParameter.Value = guardClauses;
                cm.Parameters.Add(myParameter);

                cm.CommandText = selectCmdText.ToString();
                return (ConvertService.ConvertToInt(cm.ExecuteScalar()) >= 1);
            }
        }
    }

}
