/*
 * Holds per-VIP-grade discount and integral settings and works out the policy for one customer
 * buying one goods item. WriteVIPGradeIntegralBase replaces the whole settings table from a
 * DataSet through a temporary staging table, and UpdateTable creates the table if it is missing.
 * GetIntegralPolicy reads CustomerVip, Goods and VIPGradeDiscountBase. It tries brand-and-category
 * rules by discount range first, then the grade-wide row in this table, then a default built from
 * the customer's own discount.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    public class VIPGradeIntegralBase
    {
        /// <summary>
        /// Uses the same placeholder scheme as the other table constants: {0} is TEMP or empty, {1}
        /// is the prefix, {2} is IF NOT EXISTS or empty.
        /// </summary>
        public const string VIPGradeIntegralBaseTable = @"CREATE {0} TABLE {2} '{1}VIPGradeIntegralBase' (
            'VIPGradeIntegralBaseID' VARCHAR,'VipGrade' VARCHAR COLLATE NOCASE,'Remark' VARCHAR,'Discount' NUMERIC,
            'DiscountAmount' NUMERIC,'Integral' NUMERIC
        )";
        /// <summary>
        /// Replaces the table completely: all existing rows are deleted and the incoming
        /// VIPGradeIntegralBase table becomes the new content, so grades missing from the DataSet
        /// disappear. The DataSet must contain a table with that name.
        /// </summary>
        public void WriteVIPGradeIntegralBase(DataSet dsVIPGradeIntegralBase)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbTransaction trans = connection.BeginTransaction())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = string.Format(VIPGradeIntegralBaseTable, "TEMP", Common.PrefixCharacter, "");
                        command.ExecuteNonQuery();
                        // Fills the temporary staging table with the incoming rows through
                        // Common.UpdateData, before the delete-and-insert below.
                        Common.UpdateData(factory, connection, Common.PrefixCharacter + "VIPGradeIntegralBase", dsVIPGradeIntegralBase.Tables["VIPGradeIntegralBase"]);
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("DELETE FROM [VIPGradeIntegralBase];");
                        sb.AppendFormat(@"INSERT INTO [VIPGradeIntegralBase] (VIPGradeIntegralBaseID,VipGrade,Remark,Discount,
                            DiscountAmount,Integral) 
                            SELECT VIPGradeIntegralBaseID,VipGrade,Remark,Discount,
                            DiscountAmount,Integral FROM [{0}VIPGradeIntegralBase];",Common.PrefixCharacter);
                        
                        // The DELETE and the INSERT go in one command text, and the Commit that
                        // follows applies both together.
                        command.CommandText = sb.ToString();
                        command.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }
        /// <summary>
        /// Creates the table only if it is missing, leaving an existing table and its rows
        /// unchanged.
        /// </summary>
        public static void UpdateTable()
        {
            GenericBusiness gBus = new GenericBusiness();
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = string.Format(VIPGradeIntegralBaseTable, "", "", "IF NOT EXISTS");
                    command.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Returns a DataSet with one table of Discount, DiscountAmount and Integral columns. It
        /// holds no row when the VIP is unknown and exactly one row otherwise. vip and goods_No
        /// must be non-null, because both are trimmed and upper-cased. dprDiscount is the value
        /// tested against each rule's DiscountDownLimit and DiscountUpLimit.
        /// </summary>
        public static DataSet GetIntegralPolicy(string vip, string goods_No, decimal dprDiscount)
        {
            vip = vip.Trim().ToUpper();
            goods_No = goods_No.Trim().ToUpper();
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            dt.Columns.Add("Discount", typeof(decimal));
            dt.Columns.Add("DiscountAmount", typeof(decimal));
            dt.Columns.Add("Integral", typeof(decimal));
            ds.Tables.Add(dt);
            //是否有VIP等级
            DataTable dtVip = GenericBusiness.GetTableData("CustomerVip","VipGrade,Discount", string.Format("AND Vip='{0}'", vip.Replace("'", "''")));
            // For an unknown VIP, the result table is returned with zero rows.
            if (dtVip.Rows.Count == 0) return ds;
            //得到VIP等级和折扣率
            string vipGrade = ConvertService.ConvertToString(dtVip.Rows[0]["VipGrade"]);
            decimal vipDiscount = ConvertService.ConvertToDecimal(dtVip.Rows[0]["Discount"]);
            // A stored discount of 0 becomes 1 here; this value is used only by the last fallback
            // row.
            if (vipDiscount == 0)
            {
                vipDiscount = 1;
            }
            // Each value spliced into these filters and queries has its single quotes doubled, so
            // an apostrophe stays inside its SQL literal.
            DataTable dt1 = GenericBusiness.GetTableData("Goods", "Brand,Category", string.Format("AND Goods_No='{0}'", goods_No.Replace("'", "''")));
            // If the goods number is not found, all range rules are skipped and only the
            // grade-wide row or the default can apply.
            if (dt1.Rows.Count > 0)
            {
                string brand = ConvertService.ConvertToString(dt1.Rows[0]["Brand"]).Trim();
                string category = ConvertService.ConvertToString(dt1.Rows[0]["Category"]).Trim().ToUpper();
                //检查该VIP等级的该品牌的品牌类别是否是全部
                DataTable dtCategory = GenericBusiness.GetTableData("VIPGradeDiscountBase", "Brand,Category", string.Format("AND Brand = '{0}'  AND VipGrade = '{1}' AND IFNULL(Category,'') = ''", brand.Replace("'", "''"), vipGrade.Replace("'", "''")));
                //VIP等级下没有当前品牌下当前类别
                if (dtCategory.Rows.Count > 0)
                {
                    // When the grade has a brand-wide rule (empty Category) for this brand, the
                    // item's own category is dropped. Every later query then looks only at
                    // brand-wide rules, and category-specific rules for that brand are not
                    // consulted.
                    category = string.Empty;
                }
                DbProviderFactory factory = Common.NewDbProviderFactory();
                using (DbConnection connection = factory.CreateConnection())
                {
                    connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                    connection.Open();
                    //首先判断当前是否整单折扣
                    if (dprDiscount == 1)
                    {
                        //查询折扣区间都为1的记录。--整单折扣
                        using (DbCommand command = connection.CreateCommand())
                        {
                            // When dprDiscount is exactly 1, a rule whose lower and upper limits
                            // are both 1 takes precedence. If no such rule exists, the range tiers
                            // below still run with 1 as the value.
                            string sql = string.Format(@"SELECT  Discount,DiscountAmount,Integral 
                            FROM VIPGradeDiscountBase a
                            WHERE Brand='{0}' AND IFNULL(Category,'')='{1}' AND VipGrade='{2}' AND 1= a.DiscountDownLimit AND 1=a.DiscountUpLimit
                        ", brand.Replace("'", "''"), category.Replace("'", "''"), vipGrade.Replace("'", "''"));
                            command.CommandText = sql;
                            DbDataAdapter adapter = factory.CreateDataAdapter();
                            adapter.SelectCommand = command;
                            DataTable dtVIPPolicy = new DataTable();
                            adapter.Fill(dtVIPPolicy);
                            if (dtVIPPolicy.Rows.Count >= 1)
                            {
                                DataRow dr = dtVIPPolicy.Rows[0];
                                // Rows.Add takes its values in column order: Discount,
                                // DiscountAmount, Integral.
                                dt.Rows.Add(dr["Discount"], dr["DiscountAmount"], dr["Integral"]);
                                return ds;
                            }
                        }
                    }

                    //可能的情况
                    //1.商品的品牌类别完全符合规则。
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // The tiers run in order, and the first tier with any row wins, using its
                        // first row. Tier 1 needs both limits set and non-zero, with the lower
                        // bound inclusive and the upper bound exclusive. Example: 0.85 matches a
                        // rule with limits 0.8 and 0.9, but not one with limits 0.7 and 0.85.
                        string sql = string.Format(@"SELECT  Discount,DiscountAmount,Integral 
                        FROM VIPGradeDiscountBase a
                        WHERE Brand='{0}' AND IFNULL(Category,'')='{1}' AND VipGrade='{2}' AND {3} >= a.DiscountDownLimit AND {3} < a.DiscountUpLimit
                            AND a.DiscountDownLimit IS NOT NULL AND a.DiscountDownLimit <> 0
                            AND a.DiscountUpLimit IS NOT NULL AND a.DiscountUpLimit <> 0
                    ", brand.Replace("'", "''"), category.Replace("'", "''"), vipGrade.Replace("'", "''"), dprDiscount.ToString(CultureInfo.InvariantCulture));
                        // InvariantCulture always writes a period as the decimal separator, so
                        // 0.85 appears as 0.85 in the SQL even under a culture that would print
                        // 0,85.
                        command.CommandText = sql;
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = command;
                        DataTable dtVIPPolicy = new DataTable();
                        adapter.Fill(dtVIPPolicy);
                        if (dtVIPPolicy.Rows.Count >= 1)
                        {
                            DataRow dr = dtVIPPolicy.Rows[0];
                            dt.Rows.Add(dr["Discount"], dr["DiscountAmount"], dr["Integral"]);
                            return ds;
                        }
                    }
                    //2.商品的品牌类别完全符合规则。存在最小的折扣区间，不存在最大的折扣区间
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Tier 2 has only a lower limit set (upper NULL or 0), so the range is
                        // open upward. Example: a lower limit of 0.9 with no upper limit matches
                        // 0.95 and 1.
                        string sql = string.Format(@"SELECT  Discount,DiscountAmount,Integral 
                        FROM VIPGradeDiscountBase a
                        WHERE Brand='{0}' AND IFNULL(Category,'')='{1}' AND VipGrade='{2}' AND {3} >= DiscountDownLimit
                            AND a.DiscountDownLimit IS NOT NULL AND a.DiscountDownLimit <> 0
                            AND (a.DiscountUpLimit IS NULL OR a.DiscountUpLimit=0)
                    ", brand.Replace("'", "''"), category.Replace("'", "''"), vipGrade.Replace("'", "''"), dprDiscount.ToString(CultureInfo.InvariantCulture));
                        command.CommandText = sql;
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = command;
                        DataTable dtVIPPolicy = new DataTable();
                        adapter.Fill(dtVIPPolicy);
                        if (dtVIPPolicy.Rows.Count >= 1)
                        {
                            DataRow dr = dtVIPPolicy.Rows[0];
                            dt.Rows.Add(dr["Discount"], dr["DiscountAmount"], dr["Integral"]);
                            return ds;
                        }
                    }
                    //3.商品的品牌类别完全符合规则。不存在最小的折扣区间，存在最大的折扣区间
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Tier 3 has only an upper limit set, so the range is open downward. The
                        // upper bound stays exclusive: an upper limit of 0.8 matches 0.5 but not
                        // 0.8.
                        string sql = string.Format(@"SELECT  Discount,DiscountAmount,Integral 
                        FROM VIPGradeDiscountBase a
                        WHERE Brand='{0}' AND IFNULL(Category,'')='{1}' AND VipGrade='{2}' AND {3} < a.DiscountUpLimit
                            AND a.DiscountUpLimit IS NOT NULL AND a.DiscountUpLimit <> 0
                            AND (a.DiscountDownLimit IS NULL OR a.DiscountDownLimit=0)
                    ", brand.Replace("'", "''"), category.Replace("'", "''"), vipGrade.Replace("'", "''"), dprDiscount.ToString(CultureInfo.InvariantCulture));
                        command.CommandText = sql;
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = command;
                        DataTable dtVIPPolicy = new DataTable();
                        adapter.Fill(dtVIPPolicy);
                        if (dtVIPPolicy.Rows.Count >= 1)
                        {
                            DataRow dr = dtVIPPolicy.Rows[0];
                            dt.Rows.Add(dr["Discount"], dr["DiscountAmount"], dr["Integral"]);
                            return ds;
                        }
                    }
                    //4.商品的品牌类别完全符合规则。都是最小折扣
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Tier 4 has neither limit set, so such a rule applies for any dprDiscount
                        // and catches everything left for this brand, category and grade.
                        string sql = string.Format(@"SELECT  Discount,DiscountAmount,Integral 
                        FROM VIPGradeDiscountBase a
                        WHERE Brand='{0}' AND IFNULL(Category,'')='{1}' AND VipGrade='{2}'
                            AND (a.DiscountUpLimit IS NULL OR a.DiscountUpLimit = 0)
                            AND (a.DiscountDownLimit IS NULL OR a.DiscountDownLimit=0)
                    ", brand.Replace("'", "''"), category.Replace("'", "''"), vipGrade.Replace("'", "''"));
                        command.CommandText = sql;
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = command;
                        DataTable dtVIPPolicy = new DataTable();
                        adapter.Fill(dtVIPPolicy);
                        if (dtVIPPolicy.Rows.Count >= 1)
                        {
                            DataRow dr = dtVIPPolicy.Rows[0];
                            dt.Rows.Add(dr["Discount"], dr["DiscountAmount"], dr["Integral"]);
                            return ds;
                        }
                    }
                }
            }
            //查询是否有该VIP等级的积分折扣设置
            DataTable dtVIPIntegral = GenericBusiness.GetTableData("VIPGradeIntegralBase", "Discount,DiscountAmount,Integral", string.Format("AND VipGrade='{0}'", vipGrade.Replace("'", "''")));
            if (dtVIPIntegral.Rows.Count >= 1)
            {
                DataRow dr = dtVIPIntegral.Rows[0];
                dt.Rows.Add(dr["Discount"], dr["DiscountAmount"], dr["Integral"]);
                return ds;
            }
            
            // The last resort is the customer's own discount, already mapped from 0 to 1, with
            // DiscountAmount and Integral both 1. Example: a stored discount of 0.9 yields the row
            // 0.9, 1, 1.
            dt.Rows.Add(vipDiscount, 1, 1);
            return ds;
        }
    }
}
