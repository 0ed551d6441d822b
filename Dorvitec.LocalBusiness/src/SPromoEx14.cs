/*
 * Finds which sale goods are not covered by the promotions tied to a set of token coils.
 * GetMismatchGoodsData copies the detail rows and marks every row as 销售, then writes the copy and
 * the token coil table to two GUID-named temporary tables. Each SPromoExSpType14 promotion whose
 * TokenCoilID matches is checked with SPromoEx.CheckConditionGoods and, if it passes, prepared on
 * the detail table with SPromoEx.PrepareExecSPromoEx. The goods still lacking _IsCondition = 1 are
 * then returned. ExecSPromoEx and CheckSPromoEx return their input and false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 材券促销、看不同
    /// 满足材料类型，取商品
    /// </summary>
    public class SPromoEx14
    {
        /// <summary>
        /// Returns ds as passed, with a zero discount.
        /// </summary>
        public static DataSet  ExecSPromoEx(string spromoID, DataSet ds, string vip,bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            discountAmount = 0.0M;
            
            return ds;
        }
         /// <summary>
         /// Returns false for every input.
         /// </summary>
         public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail, string vip)
        {
            return false;
        }


        /// <summary>
        /// 不匹配的商品返回
        /// </summary>
        /// <param name="dtDetail2">经过转化后的明细销售行</param>
        /// <param name="dtTokenCoil">材料卷信息</param>
        /// <returns></returns>
        public static DataTable GetMismatchGoodsData(DataTable dtDetail2, DataTable dtTokenCoil)
        {
            // Works on a copy, so the new flag columns and the lSale overwrite never reach the
            // caller's table.
            DataTable dtDetail = dtDetail2.Copy();

            // The flag columns start as null, and the final query reads null as 0 through ifnull.
            dtDetail.Columns.Add("_IsCondition",typeof(int));
            dtDetail.Columns.Add("_IsContent", typeof(int));

            foreach (DataRow dr in dtDetail.Rows)
            {
                // Every row is relabelled 销售 before the shared promotion steps run, whatever it
                // held before. The copied table must have an lSale column or this indexer throws.
                dr["lSale"] = "销售";
            }

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                string tbDetail = "##" + Guid.NewGuid().ToString("N");
                GenericBusiness gb = new GenericBusiness();
                gb.WriteTableToDB(fact, cnn, null, dtDetail, tbDetail, true, true);

                string tbTokenCoil = "##" + Guid.NewGuid().ToString("N");
                GenericBusiness gb2 = new GenericBusiness();
                gb2.WriteTableToDB(fact, cnn, null, dtTokenCoil, tbTokenCoil, true, true);

                DataTable dtSPromo = null;
                using (DbCommand cm = cnn.CreateCommand())
                {
                    // Trim on both sides lets IDs that differ only by surrounding spaces match.
                    string sql = @"SELECT a.SPromoID FROM [SPromoExSpType14] a
                        WHERE EXISTS (SELECT * FROM [{0}] b WHERE Trim(a.TokenCoilID)=Trim(b.TokenCoilID))
                    ";
                    cm.CommandText = string.Format(sql, tbTokenCoil);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dtSPromo = ds.Tables[0];
                }
                // The shared step clears the flags on each call, so it is given the goods groups of
                // every matching promotion so far.
                List<string> matchWhere = new List<string>();
                bool matchAll = false;
                foreach (DataRow drSPromo in dtSPromo.Rows)
                {
                    string tempSPromoID = drSPromo[0].ToString();
                    bool usePriceType = false;                    
                    int iConditionCount = 0;
                    List<string> brandList = new List<string>() { };
                    // A promotion whose condition goods are not met is skipped and adds nothing to
                    // matchWhere or matchAll.
                    if (!SPromoEx.CheckConditionGoods(fact, cnn, tempSPromoID, tbDetail, ref brandList, out iConditionCount, out usePriceType))
                    {
                        continue;
                    }
                    matchWhere.AddRange(brandList);
                    // Once any passing promotion sets usePriceType, matchAll stays true for every
                    // later call.
                    matchAll |= usePriceType;
                    List<string> m_lstNoUpdateFieldName = new List<string>();
                    SPromoEx.PrepareExecSPromoEx(fact, cnn, tempSPromoID, tbDetail, "", matchAll, false, iConditionCount, 0, matchWhere, m_lstNoUpdateFieldName);
                }

                //返回不匹配的商品
                using (DbCommand cm = cnn.CreateCommand())
                {
                    // When no promotion matched the token coils, the query ends in LIMIT 0 and
                    // returns an empty table with GoodsID and GoodsName columns instead of every
                    // row. Otherwise DISTINCT removes repeated goods.
                    string sql = @"SELECT {0} GoodsID,GoodsName FROM [{1}] WHERE ifnull(_IsCondition,0)<>1 {2}";
                    cm.CommandText = string.Format(sql,
                        dtSPromo.Rows.Count == 0 ? "" : "DISTINCT",
                        tbDetail,
                        dtSPromo.Rows.Count == 0 ? "LIMIT 0" : "");

                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cm;
                    DataSet tempds = new DataSet();
                    da.Fill(tempds);
                    return tempds.Tables[0];
                }
            }
        }
    }
}
