/*
 * Applies a bundle promotion to the lines of a sale's Detail table by spreading each bundle's
 * fixed discount across the lines that make up one set. MappingSPromo reads the promotion's
 * packages and goods conditions from the SQLite database named by Common.DataBaseName. It uses
 * CheckConditionGoods to match each eligible detail line to a package and condition group, then
 * works out how many full sets each package can form and which set each line belongs to.
 * CheckSPromoEx stores that mapping in the static _DtMapping field, and ExecSPromoEx reads it to
 * write RetailPriceUP on each mapped line, so the check has to run before the allocation loop, as
 * ExecSPromoEx does itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Torvoza.Core;
using System.Data.SQLite;

namespace Dorvitec.LocalBusiness
{
    public class SPromoEx24
    {
        /// <summary>
        /// Mapping from the latest successful CheckSPromoEx call, with one row per matched detail
        /// line and package. Each row holds the group, the quantities, the package's set count and
        /// the line's set number. It is replaced only on success and left as it was when the check
        /// fails.
        /// </summary>
        static DataTable _DtMapping;

        /// <summary>
        /// Returns the DataSet it was given, with discounts written into its Detail rows.
        /// discountAmount is set to zero on both paths and is not changed afterward. When no
        /// package can form a full set, the rows are left untouched.
        /// </summary>
        public static DataSet ExecSPromoEx(string spromoID, DataSet ds, string vip, bool loopExec,
            int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            DataTable dt = ds.Tables["Detail"];
            discountAmount = 0;
            if (!CheckSPromoEx(null, null, spromoID, "", vip, dt))
                return ds;
            discountAmount = 0.0M;
            // One row per distinct package and set number. PromoCount and Amount both come from
            // the package, so they are the same for every row of a package.
            DataTable dtMapping = _DtMapping.DefaultView.ToTable(true, "PackageID", "PromoCount", "Amount", "PackageSeq");
            foreach (DataRow dr in dtMapping.Rows)
            {
                // Mapping rows of the same set. A missing set number counts as 0 both in this
                // filter and in the sum below.
                DataRow[] drs = _DtMapping.Select(string.Format("PackageID = '{0}' and ISNULL(packageSeq, 0) = '{1}' ", dr["PackageID"],
                    ConvertService.ConvertToInt(dr["PackageSeq"])));
                int cont = 1;
                int times = ConvertService.ConvertToInt(dr["PromoCount"]);
                // Skips packages that cannot form a single full set.
                if (times == 0) continue;
                // destPrice is the package's Amount, which is the discount to be shared out across
                // the lines of this set.
                decimal destPrice = ConvertService.ConvertToDecimal(dr["Amount"]);
                decimal totalUp = destPrice; //促销总折让额
                // Total sale amount of the set's mapped lines, used as the denominator for each
                // line's share.
                decimal saleAmountSum = ConvertService.ConvertToInt(_DtMapping.Compute("SUM(SaleAmount)", string.Format("PackageID = '{0}'  and ISNULL(packageSeq, 0) = '{1}' ", dr["PackageID"], 
                    ConvertService.ConvertToInt(dr["PackageSeq"]))));
                foreach (DataRow d in drs)
                {
                    DataRow dp = null;
                    // Finds the detail row by its ID column, which MappingSPromo numbers from 1
                    // when the table has none.
                    DataRow[] query = dt.Select(string.Format("ID = {0}", d["DetailID"]));
                    if (query.Length != 0) dp = query[0];


                    decimal saleAmount= ConvertService.ConvertToDecimal(dp["Amount"]);
                    if ((cont > 1 && cont % drs.Length == 0) || drs.Length==1)
                    {
                        dp["RetailPriceUP"] = totalUp;//如果是该组货品分摊的最后一笔,则调整折让
                    }
                    else
                    {
                        decimal priceUp = 0;//分摊的折让计算:该款再促销中占了之前所有款总和的百分比*这个组的总折让
                        // When the set's amounts sum to zero, this line's share is 0 and the last
                        // line takes the whole discount.
                        if (saleAmountSum != 0)
                            priceUp = saleAmount / saleAmountSum * destPrice;
                        dp["RetailPriceUP"] = priceUp;
                    }

                    // Each line's status update and price recalculation run right after its
                    // RetailPriceUP is set, in this order.
                    SPromoEx.UpdateSaleStatus(spromoID, dp);
                    SPromoEx.CalByDiscountPrice(dp, discountDigit, discountPriceType);
                    // totalUp drops by the discount given to the line after CalByDiscountPrice has
                    // run, so the remainder reflects what that call writes back to RetailPriceUP.
                    totalUp -= ConvertService.ConvertToDecimal(dp["RetailPriceUP"]);

                    cont++;
                }
            }
            return ds;
        }

        /// 检测单据是否符合促销范围
        /// 返回true, 已经检测通过了促销
        public static bool CheckSPromoEx(DbProviderFactory fact, DbConnection cnn,
            string spromoID, string tbDetail, string vip, DataTable dtDetail)
        {
            // Only spromoID and dtDetail are used, and the mapping is rebuilt from the database on
            // every call.
            DataTable dtMap = MappingSPromo(spromoID, dtDetail);
            if (dtMap == null || dtMap.Rows.Count == 0) return false;
            // A mapping where no package reached a full set counts as a failure, so _DtMapping is
            // replaced only when at least one package applies.
            if (dtMap.Select("PromoCount > 0").Length == 0) return false;
            _DtMapping = dtMap;
            return true;
        }

        //匹配购买类型的过滤条件字串
        private static bool CheckConditionGoods(DbProviderFactory fact, DbConnection cnn, object packageID, string goodsNo, out int groupID)
        {
            // Checks the goods number against each condition group of the package, in the order
            // the database returns the groups, and stops at the first group whose conditions a
            // Goods row meets. groupID stays 0 when no group matches.
            groupID = 0;
            DataTable dtBrand = new DataTable();
            dtBrand.Columns.Add("GroupID", typeof(int));
            using (DbCommand cmd = cnn.CreateCommand())
            {
                var commandText = "SELECT DISTINCT GroupID FROM [SPromoEx24GoodsCondition] WHERE ID=?";
                cmd.CommandText = commandText;
                DbParameter pID = fact.CreateParameter();
                pID.Value = packageID;
                cmd.Parameters.Add(pID);
                DbDataAdapter da = fact.CreateDataAdapter();
                da.SelectCommand = cmd;
                DataSet ds = new DataSet();
                da.Fill(ds);
                dtBrand = ds.Tables[0];
            }
            List<string> fields = new List<string>();
            foreach (DataRow dr in dtBrand.Rows)
            {
                var conditionGroupID = ConvertService.ConvertToInt(dr[0]);
                DataTable dtField = new DataTable();
                dtField.Columns.Add("FieldName");
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // The package ID goes in as the positional ? parameter, while the integer
                    // GroupID is written straight into the SQL text.
                    var commandText = string.Format("SELECT DISTINCT FieldName FROM [SPromoEx24GoodsCondition] WHERE ID=? AND GroupID={0}", conditionGroupID);
                    cmd.CommandText = commandText;
                    DbParameter pID = fact.CreateParameter();
                    pID.Value = packageID;
                    cmd.Parameters.Add(pID);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dtField = ds.Tables[0];
                }

                StringBuilder tmpCondition = new StringBuilder();
                // With a single field, the clause is an IN over the group's values. A '[空]' value
                // is turned into '' and a null field is read as '', so '[空]' matches an empty or
                // missing field.
                if (dtField.Rows.Count == 1)
                {
                    String dsField = ConvertService.ConvertToString(dtField.Rows[0][0]);
                    string conditionValue = string.Format("IFNULL(g.[{2}],'') IN (SELECT CASE WHEN [Value] = '[空]' THEN '' ELSE [Value] END FROM SPromoEx24GoodsCondition WHERE ID='{0}' AND GroupID={1}) ",
                            Convert.ToString(packageID).Replace("'", "''"), conditionGroupID, dsField);

                    fields.Add(conditionValue);
                }
                else
                {
                    // With several fields, each field must match one of its own values. The
                    // per-field clauses are joined with AND, and the leading AND is stripped once
                    // all fields are added.
                    foreach (DataRow tmpDr in dtField.Rows)
                    {
                        var tmpField = ConvertService.ConvertToString(tmpDr[0]);
                        var strVal = new StringBuilder();
                        bool isNull = false;
                        using (DbCommand cmd = cnn.CreateCommand())
                        {
                            var commandText =
                                string.Format(@"SELECT Value FROM [SPromoEx24GoodsCondition] 
                                        WHERE ID=?  AND GroupID={0} AND FieldName=? 
                                    ", conditionGroupID);
                            cmd.CommandText = commandText;
                            DbParameter pID = fact.CreateParameter();
                            pID.Value = packageID;
                            cmd.Parameters.Add(pID);
                            DbParameter pField = fact.CreateParameter();
                            pField.Value = tmpField;
                            cmd.Parameters.Add(pField);
                            // Parameters follow the order of the ? marks: package ID first, then
                            // field name.
                            DbDataReader dr1 = cmd.ExecuteReader();
                            while (dr1.Read())
                            {
                                // Each value is quoted, with its single quotes doubled.
                                // strVal.Remove(0, 1) drops the first comma, and the list has at
                                // least one value because the field name came from rows of this
                                // same table.
                                strVal.AppendFormat(",'{0}' ", dr1[0].ToString().Replace("'", "''"));
                                if (dr1[0].ToString().Trim() == "[空]") isNull = true;
                            }
                            dr1.Close();
                        }
                        tmpCondition.AppendFormat("AND (g.[{0}] IN({1}) ", tmpField, strVal.Remove(0, 1));
                        // A '[空]' value also lets an empty or null field pass.
                        if (isNull) tmpCondition.AppendFormat("OR IFNULL(g.[{0}] , '') = '' ", tmpField);
                        tmpCondition.Append(" )");
                    }
                    if (tmpCondition.Length >= 1)
                    {
                        fields.Add(tmpCondition.Remove(0, 3).ToString());
                    }
                }
                StringBuilder sbFields = new StringBuilder();
                // fields lives outside the group loop, so clauses from earlier groups stay in it,
                // but only when those groups did not match, since a match returns at once. Each
                // clause gets an "OR " prefix, and the first one is stripped below, giving an OR
                // over the clauses.
                foreach (var item in fields)
                {
                    sbFields.AppendFormat("OR ({0})", item);
                    sbFields.AppendLine();
                }
                if (sbFields.Length < 1) continue;
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    String commandTextMst =
                            string.Format("SELECT COUNT(0) FROM Goods g WHERE g.Goods_No=?  AND ({0})", sbFields.Remove(0, 3));
                    cmd.CommandText = commandTextMst;

                    DbParameter p = fact.CreateParameter();//参数
                    p.Value = goodsNo;
                    cmd.Parameters.Add(p);

                    // The goods number matches when any Goods row with that Goods_No meets the
                    // clauses, and the current group becomes groupID.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        groupID = conditionGroupID;
                        return true;
                    }
                }
            }
            return false;
        }

        //促销映射表,每个找到符合条件的出现的次数,比如第一组有两个满足,第二组有2个,则结果是返回第二组,计算出满足整个范围的最大次数
        private static DataTable MappingSPromo(string spromoID, DataTable dtDetail)
        {
            /*--下面代码看似要写成事务,但是不用,因为表没有产生写操作的可能性*/
            DataTable dtMapping = new DataTable();
            // Amount is the package's discount, PromoQuantity is the group's required quantity,
            // and SaleQuantity and SaleAmount come from the detail line. PromoCount is the number
            // of full sets the package can form, and PackageSeq is the set the line falls into.
            dtMapping.Columns.Add("SpromoID", typeof(string));
            dtMapping.Columns.Add("PackageID", typeof(string));
            dtMapping.Columns.Add("GroupID", typeof(int));
            dtMapping.Columns.Add("DetailID", typeof(string));
            dtMapping.Columns.Add("Amount", typeof(decimal));
            dtMapping.Columns.Add("PromoQuantity", typeof(int));
            dtMapping.Columns.Add("SaleQuantity", typeof(int));
            dtMapping.Columns.Add("PromoCount", typeof(int));
            dtMapping.Columns.Add("SaleAmount", typeof(decimal));
            dtMapping.Columns.Add("PackageSeq", typeof(int));

            DataSet SPromoSchema = new DataSet();
            SPromoSchema.Tables.Add(dtMapping);


            DbProviderFactory df = Common.NewDbProviderFactory();
            using (DbConnection cnn = df.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                DataTable dtMain = null;
                DataTable dtCondition = null;
                /* LoadBasicTables */
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    String commandDtMainText = @"SELECT * FROM SPromoExSpType24
                        WHERE SPromoID=?
                    ";
                    DbParameter p1 = df.CreateParameter();
                    p1.Value = spromoID;
                    cmd.Parameters.Add(p1);
                    cmd.CommandText = commandDtMainText;

                    DbDataAdapter da = df.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    var ds = new DataSet();
                    da.Fill(ds);
                    dtMain = ds.Tables[0];
                    dtMain.TableName = "SPromoExSpType24";
                    SPromoSchema.Tables.Add(dtMain.Copy());
                    // Returns null when the promotion has no packages, or below when it has no
                    // goods conditions, and CheckSPromoEx treats either case as a failure.
                    if (dtMain.Rows.Count <= 0)
                    {
                        return null;
                    }
                    commandDtMainText = @"SELECT a.* FROM SPromoEx24GoodsCondition a INNER JOIN SPromoExSpType24 b ON a.ID = b.ID
                        WHERE SPromoID=?
                    ";
                    p1 = df.CreateParameter();
                    p1.Value = spromoID;
                    cmd.Parameters.Add(p1);
                    cmd.CommandText = commandDtMainText;

                    da = df.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    ds = new DataSet();
                    da.Fill(ds);
                    dtCondition = ds.Tables[0];
                    dtCondition.TableName = "SPromoEx24GoodsCondition";
                    SPromoSchema.Tables.Add(dtCondition.Copy());
                    if (dtCondition.Rows.Count <= 0)
                    {
                        return null;
                    }
                }

                // Gives each detail row a 1-based ID when the table has none, so mapping rows can
                // point back at their lines.
                if (!dtDetail.Columns.Contains("ID"))
                {
                    DataColumn dcInfo = new DataColumn("ID", System.Type.GetType("System.Int32"));
                    dtDetail.Columns.Add(dcInfo);
                    dtDetail.Columns["ID"].SetOrdinal(0);
                    for (int i = 0; i < dtDetail.Rows.Count; i++)
                    {
                        dtDetail.Rows[i][0] = i + 1;
                    }
                }

                DataRow[] drsDetail = null;
                // Leaves out lines whose SpromoInfo is already set or whose SpecPrice is true.
                // Both branches need a SpecPrice column.
                if (dtDetail.Columns.Contains("SpromoInfo"))
                    drsDetail = dtDetail.Select(" (SpromoInfo = '' OR SpromoInfo IS NULL) AND SpecPrice = False ");//保证舍弃已经使用了促销的款式
                else
                    drsDetail = dtDetail.Select(" 1 = 1 AND SpecPrice = False ");//保证舍弃已经使用了促销的款式

                foreach (DataRow drDetail in drsDetail)//促销明细,过滤掉退货的货品
                {
                    // Lines with the 退货 status are skipped.
                    if (drDetail["StatusDesc"].ToString() == "退货") continue;
                    string goodsNo = ConvertService.ConvertToString(drDetail["GoodsID"]);
                    // A line can match several packages and gets a mapping row for each one, but
                    // within a package only the first matching group is used.
                    foreach (DataRow drMain in dtMain.Rows)
                    {//逐类找符合该类促销的所有DETAIL
                        var groupID = -1;
                        bool isAllow = CheckConditionGoods(df, cnn, drMain["ID"], goodsNo, out groupID);
                        if (isAllow == true)
                        {
                            DataRow dr = dtMapping.NewRow();
                            dtMapping.Rows.Add(dr);

                            dr["SpromoID"] = spromoID;
                            dr["PackageID"] = drMain["ID"];
                            dr["GroupID"] = groupID;
                            dr["DetailID"] = drDetail["ID"];
                            dr["Amount"] = drMain["Amount"];
                            dr["SaleQuantity"] = drDetail["Quantity"];
                            dr["SaleAmount"] = drDetail["Amount"];


                            // PromoQuantity comes from the first condition row of the matched
                            // group.
                            DataRow[] gDrs = dtCondition.Select(string.Format("ID = '{0}' and GroupID = '{1}'", drMain["ID"], groupID));
                            if (gDrs.Length != 0)
                                dr["PromoQuantity"] = gDrs[0]["Quantity"];
                        }
                    }
                }
                DataTable dtTmp = dtMapping.DefaultView.ToTable(true, "PackageID");
                //可以执行的次数
                foreach (DataRow dr in dtTmp.Rows)
                {
                    // The set count is the smallest saleQuantity / conditionQuantity across the
                    // package's condition rows, using integer division. Any group at zero makes it
                    // 0. Example: a group needing 2 with 5 sold gives 2, and a group needing 1
                    // with 3 sold gives 3, so promoCount is 2.
                    DataRow[] gDrs = dtCondition.Select(string.Format("ID = '{0}'", dr["PackageID"]));
                    int promoCount = 0;
                    foreach (DataRow gDr in gDrs)
                    {
                        int saleQuantity = ConvertService.ConvertToInt(dtMapping.Compute("SUM(SaleQuantity)", string.Format("PackageID = '{0}' and GroupID = '{1}'", gDr["ID"], gDr["GroupID"])));
                        int conditionQuantity = ConvertService.ConvertToInt(gDr["Quantity"]);
                        int packageCount = ConvertService.ConvertToInt(Math.Floor(ConvertService.ConvertToDecimal(saleQuantity / conditionQuantity)));
                        if (packageCount == 0)
                        {
                            promoCount = 0;
                            break;
                        }
                        if (packageCount < promoCount || promoCount == 0)
                            promoCount = packageCount;
                    }
                    // When promoCount is 0, the package's rows keep an empty PromoCount.
                    if (promoCount > 0)
                    {
                        DataRow[] dr1 = dtMapping.Select(string.Format("PackageID = '{0}'", dr["PackageID"]));
                        foreach (DataRow dr2 in dr1)
                        {
                            dr2["PromoCount"] = promoCount;
                        }
                    }
                }

                //按组内累计件数划分每套的序号
                for (int i = 0; i < dtMapping.Rows.Count; i++)
                {
                    // Walks the group's rows in order and adds up quantities until the total
                    // passes PromoQuantity. At that point a new set starts, counting only this
                    // row's quantity. Example with PromoQuantity 2 and quantities 1,1,1,2: totals
                    // of 1 and 2 stay in set 1, 3 starts set 2 at 1, and 1+2=3 starts set 3,
                    // giving 1,1,2,3. The whole group is renumbered once for each of its rows,
                    // with the same result each time.
                    DataRow dr = dtMapping.Rows[i];
                    DataRow[] drGroup = dtMapping.Select(string.Format("PackageID = '{0}' and GroupID = '{1}'", dr["PackageID"], dr["GroupID"]));
                    int packageSeq = 1;
                    int quantitySum = 0;
                    foreach (DataRow drg in drGroup)
                    {
                        quantitySum += ConvertService.ConvertToInt(drg["SaleQuantity"]);
                        if (quantitySum > ConvertService.ConvertToInt(drg["PromoQuantity"]))
                        {
                            packageSeq++;
                            quantitySum = ConvertService.ConvertToInt(drg["SaleQuantity"]);
                        }
                        drg["PackageSeq"] = packageSeq;
                    }
                }

                // Walks the rows from the end. At each step, the last row of the current row's
                // group whose set number is above PromoCount is removed, so each step removes at
                // most one row. Rows with an empty PromoCount fail the comparison and are kept.
                for (int i = dtMapping.Rows.Count - 1; i >= 0; i--)
                {
                    DataRow dr = dtMapping.Rows[i];
                    DataRow[] drSub = dtMapping.Select(string.Format("PackageID = '{0}' and GroupID = '{1}' and PackageSeq > PromoCount", dr["PackageID"], dr["GroupID"]));
                    if (drSub.Length != 0)
                        dtMapping.Rows.Remove(drSub[drSub.Length - 1]);
                }
            }


            return dtMapping;
        }
    }
}
