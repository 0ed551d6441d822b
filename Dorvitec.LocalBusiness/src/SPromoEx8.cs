/*
 * Applies tiered quantity promotions to the Detail table of the passed DataSet, editing rows in
 * place and returning the same DataSet. ExecSPromoEx copies the table into a temporary database
 * table, has CheckSPromoEx compare the count of qualifying lines with the smallest tier, runs an
 * optional plugin hook, and then loads the tiers from SPromoExSpType8. SuitType chooses the
 * branch. The single-goods branch shares one set price over complete sets of goods and then works
 * through the lines one per condition group in rounds. The other branches take the highest tier
 * the sale reaches and reprice content lines by position, by chunk or all together. The helper
 * columns _sn, _OriDiscount and _group are removed again before every return, and discountAmount
 * stays zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Torvoza.Core;
using Torvoza.Common;
using System.Data.Common;
using Torvoza.Common.GenericCommon;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx8
    {
        /// <summary>
        /// 满减促销
        /// </summary>
        /// <param name="spromoID"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec, 
            int discountDigit,int discountPriceType, out decimal discountAmount)
        {
            DataTable tb = ds.Tables["Detail"];
            // _sn later holds each line's occurrence number within its goods. It is added before
            // WriteTableToDB, so the temporary table has the column too.
            tb.Columns.Add("_sn", typeof(int));
            discountAmount = 0.0M;

            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // A hyphen-free GUID makes the temporary table name unique to this call.
                string tbDetail = "##" + Guid.NewGuid().ToString("N");

                //生成CONTENT条件检查表
                new GenericBusiness().WriteTableToDB(fact, cnn, null, tb, tbDetail, true, true);

                // Early return removes the "_sn" column; the later return paths also remove
                // their helper columns.
                if (!CheckSPromoEx(fact, cnn, spromoID, tbDetail,vip))
                {
                    tb.Columns.Remove("_sn");
                    return ds;
                }

                //开始执行SPromoEx
                //获取插件
                object plugin = (new PluginManager.PluginManager()).GetPluginFunction(typeof(ICheckSPromoEx).Name);
                // The plugin gets the live Detail table in settings, so any row changes it makes
                // are seen by all the steps below.
                if (plugin != null)
                {
                    Dictionary<string, object> settings = new Dictionary<string, object>();
                    settings.Add("Detail",tb);
                    ICheckSPromoEx checkSpromoEx = (ICheckSPromoEx)plugin;
                    checkSpromoEx.ExecAfterCheckSpromoEx(fact, cnn, spromoID, tbDetail,vip, settings);
                }

                //保存原始折扣
                tb.Columns.Add("_OriDiscount", typeof(decimal));
                // _OriDiscount keeps each line's Discount as it stood before any repricing. It is
                // dropped again before returning.
                foreach (DataRow dr in tb.Rows)
                {
                    dr["_OriDiscount"] = dr["Discount"];
                }

                DataTable spromoContent = null;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Tiers come back with the largest ConditionQuantity first. The first tier a
                    // sale reaches is therefore the largest one, and the single-goods branch reads
                    // its set price from this first row.
                    string strSql = @"SELECT * FROM SPromoExSpType8
                        WHERE SPromoID=? 
                        ORDER BY ConditionQuantity DESC
                    ";
                    DbParameter param = fact.CreateParameter();
                    param.Value = spromoID;
                    cmd.Parameters.Add(param);
                    cmd.CommandText = strSql;

                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;

                    DataSet ds2 = new DataSet();
                    da.Fill(ds2);
                    spromoContent = ds2.Tables[0];
                    //无阶梯满减设置
                    if (spromoContent.Rows.Count <= 0)
                    {
                        DataTable orgDetail = ds.Tables["Detail"];
                        if (orgDetail.Columns.Contains("_OriDiscount"))
                            orgDetail.Columns.Remove("_OriDiscount");
                        if (orgDetail.Columns.Contains("_sn"))
                            orgDetail.Columns.Remove("_sn");
                        return ds;
                    }
                }

                //促销选择方式: 
                //'0=指定最低价优惠一件
                //'1=优惠整个方案
                //'2=优惠全部商品
                int suitType = ConvertService.ConvertToInt(SPromoEx.GetPropValue(spromoID, "SuitType"));
                //单品促销
                if (suitType == (int)SPromoEx.SPromoExSuitType.indGoods)
                {
                    //方案设定价格
                    //设置单价,先从spromoEx表取,没有再从suit表取
                    decimal price = ConvertService.ConvertToDecimal(spromoContent.Rows[0]["Price"]);

                    // tbF is the same table as tb. _group marks a line's condition group until a
                    // round below uses that line.
                    DataTable tbF = ds.Tables["Detail"];
                    tbF.Columns.Add("_group", typeof(int));

                    //方案中选中的商品总数
                    DataTable tbCondition = new DataTable();
                    // tbCondition ends up with one row per distinct condition group of the
                    // promotion. Its row count is compared later with the number of groups found
                    // in the sale.
                    tbCondition.Columns.Add("GroupID",typeof(int));
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string strSql = "SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition] WHERE SPromoID=?";
                        DbParameter param = fact.CreateParameter();
                        param.Value = spromoID;
                        cmd.Parameters.Add(param);
                        cmd.CommandText = strSql;

                        DbDataAdapter da = fact.CreateDataAdapter();
                        da.SelectCommand = cmd;
                        DataSet ds2 = new DataSet();
                        da.Fill(ds2);
                        tbCondition = ds2.Tables[0];
                    }

                    DataTable tbGoods;
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // tbGoods lists the promotion's goods that also exist in Goods. Its price
                        // and counter columns start at zero and are filled in below.
                        string strsql = @"SELECT [Value] AS Goods_No
                                             ,CAST(0 AS REAL) AS UnitPrice
                                             ,CAST(0 AS REAL) AS RetailPrice
                                             ,CAST(0 AS INT) SN
                                       FROM SPromoExGoodsContent A 
                                       INNER JOIN Goods B ON A.Value = B.Goods_No 
                                       WHERE A.SPromoID = ?
                                       AND FieldName = 'goods_no'
                                       ";
                        DbParameter param = fact.CreateParameter();
                        param.Value = spromoID;
                        cmd.Parameters.Add(param);

                        cmd.CommandText = strsql;

                        DbDataAdapter da = fact.CreateDataAdapter();
                        da.SelectCommand = cmd;
                        DataSet ds3 = new DataSet();
                        da.Fill(ds3);
                        tbGoods = ds3.Tables[0];

                        //获取单品原价
                        foreach (DataRow dr in tbGoods.Rows)
                        {
                            // Takes the unit price from the first sale line with the same GoodsID.
                            // Goods that are not in the sale keep a UnitPrice of zero.
                            DataRow[] drs = tb.Select(string.Format("GoodsID='{0}'", dr["Goods_No"].ToString().Trim()));
                            if (drs.Length > 0)
                            {
                                dr["UnitPrice"] = drs[0]["UnitPrice"];
                            }
                        }

                        //促销品价格分摊计算
                        //先计算销售价合计
                        decimal calAmount = 0.0M;
                        // An amountTotal of zero (no selected goods in the sale, or all priced at
                        // zero) spreads the price evenly over the goods.
                        decimal amountTotal = ConvertService.ConvertToDecimal(tbGoods.Compute("SUM(UnitPrice)", string.Empty));
                        // Splits the set price over the goods in proportion to unit price, and the
                        // last row gets what is left so the shares add up to the price. Example:
                        // price 90 with unit prices 60 and 40 gives the first row 60/100*90 = 54
                        // before the Common.ConvertToDecimal step. The last row gets 90 minus that
                        // share, which is 36 if it stays 54.
                        for (int i = 0; i < tbGoods.Rows.Count; i++)
                        {
                            DataRow dr = tbGoods.Rows[i];
                            //最后一条的零售价用减法
                            if (i == tbGoods.Rows.Count - 1)
                                dr["RetailPrice"] = price - calAmount;
                            else
                            {
                                dr["RetailPrice"] = Common.ConvertToDecimal(discountPriceType, amountTotal == 0 ? price / tbGoods.Rows.Count : ConvertService.ConvertToDecimal(dr["UnitPrice"]) / amountTotal * price);
                                calAmount += ConvertService.ConvertToDecimal(dr["RetailPrice"]);
                            }
                        }                        
                    }

                    //同步SN
                    foreach (DataRow dr in tb.Rows)
                    {
                        // Numbers repeated lines of each goods 1, 2, 3 and so on through that
                        // goods' SN counter. A line whose GoodsID matches no goods row, or more
                        // than one, keeps _sn 0.
                        dr["_sn"] = 0;
                        DataRow[] drs = tbGoods.Select(
                            string.Format("Goods_No = '{0}'", dr["GoodsID"].ToString().Trim()));
                        if (drs.Length == 1)
                        {
                            drs[0]["SN"] = ConvertService.ConvertToInt(drs[0]["SN"]) + 1;
                            dr["_sn"] = drs[0]["SN"];
                        }
                    }

                    //检查最大load样本SN与全部商品匹配数量
                    int maxSn = ConvertService.ConvertToInt(tbGoods.Compute("MIN(SN)", string.Empty));
                    // The smallest SN is the number of complete goods sets in the sale. If the
                    // lines carrying that number are not one per goods, one set fewer is used.
                    // Example: goods A and B with sale lines A, A, B give _sn values 1, 2, 1 and
                    // SNs 2 and 1. The minimum 1 matches two lines, so one set is priced.
                    int matchRows = tb.Select(string.Format("_sn = {0}", maxSn)).Length;
                    if (matchRows != tbGoods.Rows.Count)
                    {
                        maxSn -= 1;
                    }

                    if (maxSn != 0)
                    {
                        // Lines inside the first maxSn sets get their goods' share of the set
                        // price as RetailPriceUP. Extra lines beyond those sets are left
                        // unchanged.
                        foreach (DataRow dr in tb.Rows)
                        {
                            if (ConvertService.ConvertToInt(dr["_sn"]) > 0 && ConvertService.ConvertToInt(dr["_sn"]) <= maxSn)
                            {
                                DataRow[] drs = tbGoods.Select(
                                    string.Format("Goods_No = '{0}'", dr["GoodsID"].ToString().Trim()));
                                if (drs.Length == 1)
                                {
                                    dr["RetailPriceUP"] = drs[0]["RetailPrice"];
                                }
                            }
                        }
                    }

                    //按单品促销分组
                    Dictionary<int, int> dicGroup = new Dictionary<int, int>();
                    // CheckConditionGoods returns each line's condition group, and dicGroup counts
                    // the sale lines found in each group.
                    foreach (DataRow dr in tbF.Rows)
                    {
                        string goodsid= ConvertService.ConvertToString(dr["GoodsID"]);                       
                        
                        int outGroupID = -1;
                        bool isCondition = SPromoEx.CheckConditionGoods(fact, cnn, spromoID, goodsid,out outGroupID);
                        if (isCondition)
                        {
                            dr["_group"] = outGroupID;                            
                            if (dicGroup.ContainsKey(outGroupID))
                                dicGroup[outGroupID]++;
                            else
                                dicGroup[outGroupID] = 1;
                        }
                    }

                    //满足关联性起捆数量时做促销计算
                    if (tbCondition.Rows.Count == dicGroup.Count) //GoodsCondition要起捆商品数量==选中搭配组的数量时才进行金额分摊
                    {
                        decimal avgPrice = Common.ConvertToDecimal(discountPriceType, price / dicGroup.Count);
                        decimal scrambledAvgPrice = price - avgPrice * (dicGroup.Count - 1);  //选中搭配组中最后一个商品
                        bool hasGoodsMatched = true;
                        // Each round takes the first still-marked line of every group, processes
                        // them together and clears their _group, so the next round reaches the
                        // next lines. The rounds stop as soon as any group has no marked line
                        // left. Example: group X with three lines and group Y with two give two
                        // rounds and leave one X line untouched.
                        while (hasGoodsMatched)
                        {
                            List<DataRow> goodsInCondition = new List<DataRow>();
                            foreach (int groupID in dicGroup.Keys)
                            {
                                DataRow[] drsByGroupID = tbF.Select(string.Format("_group={0}", groupID));
                                if (drsByGroupID.Length == 0)
                                {
                                    hasGoodsMatched = false;
                                    break;
                                }
                                goodsInCondition.Add(drsByGroupID[0]);
                            }

                            if (goodsInCondition.Count == dicGroup.Count)
                            {
                                //关联商品每匹配一次, 计算一次
                                for (int index = 0; index < goodsInCondition.Count; index++)
                                {
                                    DataRow dataRow = goodsInCondition[index];
                                    SPromoEx.UpdateSaleStatus(spromoID, dataRow);
                                    SPromoEx.CalByDiscountPrice( dataRow, discountDigit, discountPriceType);
                                    dataRow["_group"] = DBNull.Value;
                                }
                            }
                            else
                            {
                                hasGoodsMatched = false;
                                break;
                            }
                        }
                    }
                    
                    // Only this branch adds _group, so it is removed here.
                    tbF.Columns.Remove("_group");                    
                }
                //满减促销
                else
                {
                    //商品总数
                    int totalQuantity = tb.Select("_IsCondition=1").Length;

                    // totalQuantity counts qualifying lines, not summed Quantity. Because the
                    // tiers are ordered largest first, the loop keeps the first tier that is not
                    // above that count. Example: tiers 5, 3 and 2 with four qualifying lines
                    // select tier 3.
                    decimal spromoPrice = 0.0M;
                    decimal spromoCharge = 0.0M;
                    bool isMatch = false;
                    int spromoQuantity = 0;
                    foreach (DataRow dr in spromoContent.Rows)
                    {
                        //方案商品阶梯数阶梯
                        int consQuantity = ConvertService.ConvertToInt(dr["ConditionQuantity"]);
                        decimal surcharge = ConvertService.ConvertToDecimal(dr["Surcharge"]);
                        decimal price =
                            ConvertService.ConvertToDecimal(dr["Price"]);
                        if (totalQuantity >= consQuantity)
                        {
                            //找到启用的阶段
                            isMatch = true;
                            spromoCharge = surcharge;
                            spromoPrice = price;
                            spromoQuantity = consQuantity;
                            break;
                        }
                    }

                    //不符合促销方案
                    if (!isMatch)
                    {
                        DataTable orgDetail = ds.Tables["Detail"];
                        if (orgDetail.Columns.Contains("_OriDiscount"))
                            orgDetail.Columns.Remove("_OriDiscount");
                        if (orgDetail.Columns.Contains("_sn"))
                            orgDetail.Columns.Remove("_sn");
                        return ds;
                    }

                    switch (suitType)
                    {
                        case (int)SPromoEx.SPromoExSuitType.subOncePerGoods: //满减范围：优惠最低价的第N件商品
                            {
                                // Covers the content lines in the view's existing order, since
                                // this method sets no sort on it.
                                DataView dv = tb.DefaultView;
                                dv.RowFilter = "_IsContent=1";

                                DataView dv2 = spromoContent.DefaultView;                               
                                dv2.Sort = "ConditionQuantity"; //ConditionQuantity的升序

                                for (int j = 0; j < dv2.Count; j++)
                                {
                                    DataRow row = dv2[j].Row;
                                    int quant = ConvertService.ConvertToInt(row["ConditionQuantity"]);
                                    decimal charge = ConvertService.ConvertToDecimal(row["Surcharge"]);
                                    decimal prc = ConvertService.ConvertToDecimal(row["Price"]);

                                    // Tiers ascend, so once one tier needs more content lines than
                                    // exist, none of the later tiers fit either.
                                    if (quant > dv.Count)
                                        break;

                                    if (quant > 0)
                                    {
                                        for (int i = quant - 1; i < dv.Count; i++)
                                        {
                                            DataRow dr = dv[i].Row;
                                            SPromoEx.UpdateSaleStatus(spromoID, dr);
                                            dr["RetailPriceUP"] = prc + charge;
                                            SPromoEx.CalByDiscountPrice( dr, discountDigit, discountPriceType);
                                            dv[i].EndEdit();                                            
                                        }
                                    }                                  
                                }
                                break;
                            }
                        case (int)SPromoEx.SPromoExSuitType.subOncePerRules: //满减范围：优惠整个方案
                            {
                                DataView dv = tb.DefaultView;
                                dv.RowFilter = "_IsContent=1";
                                // Cuts the content lines into consecutive chunks of the chosen
                                // tier's size and leaves out a short chunk at the end. Each chunk
                                // gets a promotion label ending in its chunk number, and the
                                // promotion ID is added to SPromoInfo unless that text already
                                // contains it.
                                int lSaleIndex = 0;
                                for (int i = 0; i < dv.Count; )
                                {
                                    //不满足最低购件数
                                    if (spromoQuantity <= 0 || i + spromoQuantity > dv.Count)
                                        break;
                                                                     
                                    for (int j = 0; j < spromoQuantity; j++, i++)
                                    {
                                        DataRow dr = dv[i].Row;
                                        string lSale = ConvertService.ConvertToString(dr["lSale"]);
                                        string spprInfo = ConvertService.ConvertToString(dr["SPromoInfo"]);
                                        bool spprInfoIsNull = string.IsNullOrEmpty(spprInfo);
                                        bool spprInfoContainsId = spprInfo.Contains(spromoID);
                                        if (lSale.StartsWith("销售"))
                                        {
                                            dr["lSale"] = lSale.Replace("销售", "促销") + lSaleIndex.ToString();
                                            if (!spprInfoContainsId) dr["SPromoInfo"] = spprInfoIsNull ? spromoID : (spprInfo + "," + spromoID);
                                        }
                                        else if (lSale.StartsWith("换货"))
                                        {
                                            dr["lSale"] = "促销" + lSaleIndex.ToString();
                                            if (!spprInfoContainsId) dr["SPromoInfo"] = spprInfoIsNull ? spromoID : (spprInfo + "," + spromoID);
                                        }
                                        else if (!lSale.StartsWith("促销"))
                                        {
                                            dr["lSale"] = "促销" + lSaleIndex.ToString();
                                            if (!spprInfoContainsId) dr["SPromoInfo"] = spprInfoIsNull ? spromoID : (spprInfo + "," + spromoID);
                                        }
                                    }

                                    lSaleIndex++;
                                }

                                //lSaleIndex++时下表值为促销页数
                                //按页数分组
                                for (int z = 0; z < lSaleIndex; z++)
                                {
                                    // Finds each chunk again by its exact label and spreads the
                                    // tier price over its lines in proportion to RetailPrice, with
                                    // the last line taking the remainder. Example: price 50 over
                                    // retail prices 10 and 20 with discountDigit 2 gives 16.67 if
                                    // the conversion keeps 16.666…, then 50 − 16.67 = 33.33.
                                    string strSaleGroup = string.Format("lSale = '促销{0}'", z);
                                    decimal retailTotal =
                                        ConvertService.ConvertToDecimal(tb.Compute("SUM(RetailPrice)", strSaleGroup));
                                    decimal moneyCalVal = 0.0m;
                                    DataRow[] drs = tb.Select(strSaleGroup);
                                    for (int i = 0; i < drs.Length; i++)
                                    {
                                        DataRow row = drs[i];
                                        // A chunk whose retail total is zero gets no new price,
                                        // but its rows still go through UpdateSaleStatus.
                                        if (retailTotal != 0)
                                        {
                                            //按实际情况取促销价
                                            if (i == drs.Length - 1)
                                            {
                                                row["RetailPriceUP"] = spromoPrice - moneyCalVal;
                                            }
                                            else
                                            {
                                                //比例
                                                decimal retail = ConvertService.ConvertToDecimal(row["RetailPrice"]);
                                                decimal rate = retail / retailTotal;
                                                decimal val = Common.ConvertToDecimal(discountPriceType, rate * spromoPrice);
                                                // A discountDigit of -1 skips this extra rounding
                                                // step.
                                                if (discountDigit != -1)
                                                    val = Math.Round(val, discountDigit, MidpointRounding.AwayFromZero);
                                                row["RetailPriceUP"] = val;
                                                moneyCalVal += val;
                                            }
                                            SPromoEx.CalByDiscountPrice(row, discountDigit, discountPriceType);
                                        }

                                        string lSale =
                                            ConvertService.ConvertToString(row["lSale"]);
                                        string spprInfo = ConvertService.ConvertToString(row["SPromoInfo"]);
                                        bool spprInfoIsNull = string.IsNullOrEmpty(spprInfo);
                                        bool spprInfoContainsId = spprInfo.Contains(spromoID);

                                        if (lSale.StartsWith("销售"))
                                        {
                                            row["lSale"] = lSale.Replace("销售", "促销");
                                            if (!spprInfoContainsId) row["SPromoInfo"] = spprInfoIsNull ? spromoID : (spprInfo + "," + spromoID);
                                        }
                                        else if (lSale.StartsWith("换货"))
                                        {
                                            row["lSale"] = "促销";
                                            if (!spprInfoContainsId) row["SPromoInfo"] = spprInfoIsNull ? spromoID : (spprInfo + "," + spromoID);
                                        }
                                        else if (!lSale.StartsWith("促销"))
                                        {
                                            row["lSale"] = "促销";
                                            if (!spprInfoContainsId) row["SPromoInfo"] = spprInfoIsNull ? spromoID : (spprInfo + "," + spromoID);
                                        }

                                        SPromoEx.UpdateSaleStatus(spromoID, row);
                                    }
                                }
                                break;
                            }
                        case (int)SPromoEx.SPromoExSuitType.subOncePerRulesEx://满减范围：优惠全部商品 
                            {
                                DataView dv = tb.DefaultView;
                                dv.RowFilter = "_IsContent=1";                               
                                // Every content line gets the tier price as RetailPriceUP, with no
                                // surcharge added.
                                for (int i = 0; i < dv.Count; i++)
                                {
                                    DataRow dr = dv[i].Row;                                    
                                    SPromoEx.UpdateSaleStatus(spromoID, dr);                                   
                                    dr["RetailPriceUP"] = spromoPrice;
                                    SPromoEx.CalByDiscountPrice(dr, discountDigit, discountPriceType);
                                    dv[i].EndEdit();
                                }
                                break;
                            }
                    }

                }
                // Helper columns are removed on this path and the early-return paths, so the
                // table keeps the shape the caller passed in.
                DataTable orgDetail2 = ds.Tables["Detail"];
                if (orgDetail2.Columns.Contains("_OriDiscount"))
                    orgDetail2.Columns.Remove("_OriDiscount");
                if (orgDetail2.Columns.Contains("_sn"))
                    orgDetail2.Columns.Remove("_sn");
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
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn, string spromoID, string tbDetail,string vip)
        {
            // Counts qualifying lines with a non-null Quantity, which is a line count and not a
            // sum of quantities. The check passes once that count reaches the smallest tier's
            // ConditionQuantity. Example: tiers 3 and 5 with three such lines pass.
            int total = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string strSql = "SELECT COUNT(Quantity) FROM [{0}] WHERE _IsCondition=1";
                cmd.CommandText = string.Format(strSql, tbDetail);
                total = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }

            int minSPromoCount = 0;
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string strSql = "SELECT MIN(ConditionQuantity) FROM SPromoExSpType8 WHERE SPromoID=?";
                cmd.CommandText = strSql;

                DbParameter param = fact.CreateParameter();
                param.Value = spromoID;
                cmd.Parameters.Add(param);
                minSPromoCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }

            if (minSPromoCount <= total)
            {
                return true;
            }

            return false;
        }
    }
}
