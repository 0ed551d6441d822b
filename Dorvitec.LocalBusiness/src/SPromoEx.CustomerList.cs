/*
 * Serves special promotions through a database reached by a provider factory, with values bound to
 * '?' markers in the order they are added. CustomerSPromoExList builds a temporary table of
 * posted, uncancelled promotions for one date, drops those whose year, month, day or weekday
 * pattern does not fit, then filters by customer and marks manual ones. CheckConditionGoods turns
 * condition rows, grouped by GroupID, into SQL filters on Goods to decide whether one goods number
 * qualifies and which group matched. GetCheckQuantity and GetCheckDetailQuantity sum quantities
 * from posted checks or from a caller's detail table, with flag filters picked by small integer
 * codes. UpdateSaleStatus, SetDividedPrice and SetSpidCancel adjust single rows or one promotion's
 * cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvoza.Core;
using System.Data.Common;
using System.Data;
using System.Windows.Forms;
using Dorvitec.LocalBusiness;

namespace Dorvitec.LocalBusiness
{
    public partial class SPromoEx
    {
        /// <summary>
        /// 取得顧客可用特賣活動列表
        /// </summary>
        public static DataTable CustomerSPromoExList(string customerID, DateTime date)
        {
            DateTime now = DateTime.Now;
            DbProviderFactory fact;
            // Keeps the calendar day of date but takes the current time of day; for example a date
            // at 00:00 with the clock at 14:30:05 becomes that day at 14:30:05. Every later use
            // reads only its Date, Year, Month, Day or DayOfWeek.
            date = date.Date + new TimeSpan(now.Hour, now.Minute, now.Second);
            fact = Common.NewDbProviderFactory();
            // The temporary table exists only on this connection, so every step below must use
            // this same cnn and must run before it is disposed.
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // Each call gets its own table name: "##" followed by the GUID's 32 hex digits in
                // "N" format, so calls running at the same time do not share rows.
                string tbSPromo = "##" + Guid.NewGuid().ToString("N");

                //建立暫存表
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // SPromoID is the primary key, so the same promotion cannot appear twice.
                    // IsManual stays empty here and is only filled in the DataTable near the end.
                    string sqlFormat = @"CREATE TEMP TABLE '{0}' (
                        'SPromoID' VARCHAR PRIMARY KEY,'Manual_ID' VARCHAR,'SPromoTypeID' INTEGER,
                        'SPromoType' VARCHAR,'Description' VARCHAR,'Remark' VARCHAR,'SpDateType' INTEGER,
                        'IsManual' INTEGER
                    )";
                    cmd.CommandText = string.Format(sqlFormat, tbSPromo);
                    cmd.ExecuteNonQuery();
                }

                //插入有效期內的特賣活動
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Loads date-range promotions, those with an SpDateType property of '1'. It
                    // skips any with IsUnitPriceType '1' and keeps them only when TakeEffectDate
                    // is at or before the day's start and LapseDate is after it. Both '?' get the
                    // same value.
                    string sqlFormat = @"INSERT INTO [{0}](SPromoID,Manual_ID,SPromoTypeID,SPromoType,Description,Remark,SpDateType)
                        SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 1 SpDateType
                        FROM SPromoEx A
                            INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'
                        WHERE A.Cancel=0 AND A.Posted=1
                            AND A.TakeEffectDate<=? AND A.LapseDate>?
                            AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')
                    ";
                    cmd.CommandText = string.Format(sqlFormat, tbSPromo);

                    DbParameter dbParam = fact.CreateParameter();

                    // Both bounds are the start of the day written as text in the yyyy-MM-dd
                    // 00:00:00 form, so the time part set above does not take part in the range
                    // test.
                    dbParam.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");

                    cmd.Parameters.Add(dbParam);
                    dbParam = fact.CreateParameter();

                    dbParam.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");

                    cmd.Parameters.Add(dbParam);

                    cmd.ExecuteNonQuery();
                }
                //插入按日期重復的特賣活動
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Loads recurring promotions, those with SpDateType '2', with no date range
                    // test at all. The three DELETE steps below narrow them by year, month and
                    // day.
                    string sqlFormat = @"INSERT INTO [{0}](SPromoID,Manual_ID,SPromoTypeID,SPromoType,Description,Remark,SpDateType)
                        SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 2 SpDateType
                        FROM SPromoEx A
                            INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'
                        WHERE A.Cancel=0 AND A.Posted=1
                            AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')
                    ";
                    cmd.CommandText = string.Format(sqlFormat, tbSPromo);

                    cmd.ExecuteNonQuery();
                }
                //刪除年限不一致的
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // A recurring row stays only if SPromoExYear lists the date's year for it. A
                    // recurring promotion with no year rows at all is therefore removed.
                    string sqlFormat = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Year]=?)
                        ";
                    cmd.CommandText = string.Format(sqlFormat, tbSPromo);

                    DbParameter dbParam = fact.CreateParameter();

                    dbParam.Value = date.Year;

                    cmd.Parameters.Add(dbParam);

                    cmd.ExecuteNonQuery();
                }

                //刪除月份不一致的
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Same rule for the month: recurring rows with no SPromoExMonth entry for
                    // date.Month are removed, including those with no month rows at all.
                    string sqlFormat = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Month]=?)
                        ";
                    cmd.CommandText = string.Format(sqlFormat, tbSPromo);

                    DbParameter dbParam = fact.CreateParameter();

                    dbParam.Value = date.Month;

                    cmd.Parameters.Add(dbParam);

                    cmd.ExecuteNonQuery();
                }
                //刪除日期不一致的
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Same rule for the day of month, checked against SPromoExDay.
                    string sqlFormat = @"DELETE FROM [{0}]
                            WHERE SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Day]=?)
                        ";
                    cmd.CommandText = string.Format(sqlFormat, tbSPromo);

                    DbParameter dbParam = fact.CreateParameter();

                    dbParam.Value = date.Day;

                    cmd.Parameters.Add(dbParam);

                    cmd.ExecuteNonQuery();
                }
                //刪除星期不一致的
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Maps DayOfWeek, where Sunday is 0, to a 1 to 7 scale with Monday 1 and
                    // Sunday 7; for example Sunday gives 7. All seven cases are listed, so -1
                    // never reaches the query.
                    int week = -1;
                    switch (date.DayOfWeek)
                    {
                        case DayOfWeek.Monday: week = 1; break;
                        case DayOfWeek.Tuesday: week = 2; break;
                        case DayOfWeek.Wednesday: week = 3; break;
                        case DayOfWeek.Thursday: week = 4; break;
                        case DayOfWeek.Friday: week = 5; break;
                        case DayOfWeek.Saturday: week = 6; break;
                        case DayOfWeek.Sunday: week = 7; break;
                    }
                    // Unlike the year, month and day steps, this applies to both SpDateType
                    // values, and only to promotions that have SPromoExWeek rows. One with no week
                    // rows is kept on any weekday.
                    string sqlFormat = @"DELETE FROM [{0}]
                            WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExWeek B
                                    WHERE B.SPromoID=[{0}].SPromoID AND [Week]=?)
                        ";
                    cmd.CommandText = string.Format(sqlFormat, tbSPromo);

                    DbParameter dbParam = fact.CreateParameter();

                    dbParam.Value = week;

                    cmd.Parameters.Add(dbParam);

                    cmd.ExecuteNonQuery();
                }
                DataTable dt = null;

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // Reads the rows that survived the filters into a DataTable so the customer
                    // check and IsManual can be handled row by row in code.
                    cmd.CommandText = string.Format("SELECT SPromoID,Description,IsManual FROM [{0}]", tbSPromo);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dt = ds.Tables[0];
                }

                // Rows are marked with Delete, not removed. Rows from Fill start Unchanged, so a
                // deleted row stays in Rows as Deleted and the foreach does not fail on a changed
                // collection. A row is dropped whenever CheckCustomer returns false for its
                // promotion and customerID.
                foreach (DataRow dr in dt.Rows)
                {
                    string spromoID = (string)dr["SPromoID"];
                    if (!CheckCustomer(spromoID, customerID))
                    {
                        dr.Delete();
                        continue;
                    }
                }
                foreach (DataRow dr in dt.Rows)
                {
                    // Reading fields of a Deleted row throws, so rows dropped in the customer pass
                    // must be skipped here.
                    if (dr.RowState == DataRowState.Deleted)
                        continue;
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Value FROM SpromoExProp WHERE SPromoID=? AND Name='IsManual'";
                        DbParameter dbParam = fact.CreateParameter();
                        dbParam.Value = dr["SPromoID"];
                        cmd.Parameters.Add(dbParam);
                        // The promotion's IsManual property value decides the flag through
                        // ConvertService.ConvertToBool: true sets 1, anything else sets 0.
                        if (ConvertService.ConvertToBool(cmd.ExecuteScalar()))
                            dr["IsManual"] = 1;
                        else
                            dr["IsManual"] = 0;
                    }
                }
                // Turns the Delete marks into real removals and leaves every row Unchanged, so the
                // caller gets only promotions that passed every filter.
                dt.AcceptChanges();

                return dt;
            }
        }

        /// <summary>
        /// 檢查條件
        /// </summary>
        public static bool CheckConditionGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string goodsNo, out int groupID)
        {
            //處理商品屬性
            groupID = 0;
            // With no goods conditions for the promotion, any goods qualifies and groupID stays 0.
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sql = "SELECT COUNT(0) FROM SPromoExGoodsCondition WHERE SPromoID=?";
                cmd.CommandText = sql;
                DbParameter dbParam = fact.CreateParameter();
                dbParam.Value = spromoID;
                cmd.Parameters.Add(dbParam);
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                {
                    return true;
                }
            }

            //取得組別
            DataTable dtGroup = new DataTable();
            dtGroup.Columns.Add("GroupID", typeof(int));
            using (DbCommand cmd = cnn.CreateCommand())
            {
                string sql = "SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition] WHERE SPromoID=?";
                cmd.CommandText = sql;
                DbParameter dbParam = fact.CreateParameter();
                dbParam.Value = spromoID;
                cmd.Parameters.Add(dbParam);
                DbDataAdapter da = fact.CreateDataAdapter();
                da.SelectCommand = cmd;
                DataSet ds = new DataSet();
                da.Fill(ds);
                dtGroup = ds.Tables[0];
            }

            List<string> fieldFilterList = new List<string>();
            // Groups are tried in the order the query returns them. The first group whose filter
            // matches the goods sets groupID and ends the method.
            foreach (DataRow dr in dtGroup.Rows)
            {
                int i = ConvertService.ConvertToInt(dr[0]);


                //取得字段
                DataTable dtField = new DataTable();
                dtField.Columns.Add("FieldName");
                //取得字段
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // GroupID is an int written straight into the SQL text, while SPromoID is
                    // still bound as a parameter.
                    string sql = string.Format("SELECT DISTINCT FieldName FROM [SPromoExGoodsCondition] WHERE SPromoID=? AND GroupID={0}", i);
                    cmd.CommandText = sql;
                    DbParameter dbParam = fact.CreateParameter();
                    dbParam.Value = spromoID;
                    cmd.Parameters.Add(dbParam);
                    DbDataAdapter da = fact.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    dtField = ds.Tables[0];
                }

                StringBuilder sbAND = new StringBuilder();
                //如果只有1個屬性
                if (dtField.Rows.Count == 1)
                {
                    string fieldName = ConvertService.ConvertToString(dtField.Rows[0][0]);
                    // SPromoID is written into the SQL text here instead of bound, so its single
                    // quotes are doubled.
                    string filter = string.Format("IFNULL(g.[{2}],'') IN (SELECT CASE WHEN [Value] = '[空]' THEN '' ELSE [Value] END FROM SPromoExGoodsCondition WHERE SPromoID='{0}' AND GroupID={1}) ", spromoID.Replace("'", "''"), i, fieldName);
                    fieldFilterList.Add(filter);
                }
                //如果有複數個屬性
                else
                {
                    //累加商品屬性的 and
                    foreach (DataRow drField in dtField.Rows)
                    {
                        // With several fields, each field becomes "(g.[field] IN(values) ...)" and
                        // these are joined by AND, so the goods must match one value of every
                        // field in the group.
                        string fieldName = ConvertService.ConvertToString(drField[0]);
                        StringBuilder sbOR = new StringBuilder();
                        bool containEmpty = false;
                        using (DbCommand cmd = cnn.CreateCommand())
                        {
                            string sql = string.Format(@"SELECT Value FROM [SPromoExGoodsCondition] 
                                        WHERE SPromoID=? AND GroupID={0} AND FieldName=?
                                    ", i);
                            cmd.CommandText = sql;
                            DbParameter dbParam = fact.CreateParameter();
                            dbParam.Value = spromoID;
                            cmd.Parameters.Add(dbParam);
                            dbParam = fact.CreateParameter();
                            dbParam.Value = fieldName;
                            cmd.Parameters.Add(dbParam);
                            DbDataReader dr2 = cmd.ExecuteReader();
                            while (dr2.Read())
                            {
                                // Each value is added with a leading comma, which Remove(0, 1)
                                // strips below; for example 'R' and 'G' build ",'R','G'" and then
                                // "'R','G'".
                                sbOR.AppendFormat(",'{0}'", dr2[0].ToString().Replace("'", "''"));
                                // The value is trimmed before the check, so a marker with spaces
                                // around it still adds the IFNULL test. The marker also stays in
                                // the IN list as a literal.
                                if (dr2[0].ToString().Trim() == "[空]")
                                    containEmpty = true;
                            }
                            dr2.Close();
                        }
                        // For example, Color with 'R','G' and Size with '[空]' build "AND
                        // (g.[Color] IN('R','G')  )AND (g.[Size] IN('[空]') OR IFNULL(g.[Size] ,
                        // '') = ''  )".
                        sbAND.AppendFormat("AND (g.[{0}] IN({1}) ", fieldName, sbOR.Remove(0, 1));
                        if (containEmpty)
                            sbAND.AppendFormat("OR IFNULL(g.[{0}] , '') = '' ", fieldName);
                        sbAND.Append(" )");
                    }

                    if (!(sbAND.Length < 1))
                    {
                        // Remove(0, 3) strips the first "AND" so the conditions can be wrapped in
                        // brackets and joined by OR.
                        fieldFilterList.Add(sbAND.Remove(0, 3).ToString());
                    }
                }
                // fieldFilterList keeps filters from earlier groups, so this query ORs every group
                // tried so far. Earlier groups have already failed for this goods, so adding them
                // does not change the result, and groupID is the current group.
                StringBuilder sbFilter = new StringBuilder();
                foreach (string filterItem in fieldFilterList)
                {
                    sbFilter.AppendFormat("OR ({0})", filterItem);
                    sbFilter.AppendLine();
                }
                if (!(sbFilter.Length < 1))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // Remove(0, 3) strips the leading "OR". The goods number is bound as a
                        // parameter, while the filters are inlined text.
                        string sql = string.Format("SELECT COUNT(0) FROM Goods g WHERE g.Goods_No=? AND ({0})", sbFilter.Remove(0, 3));
                        cmd.CommandText = sql;

                        DbParameter dbParam = fact.CreateParameter();
                        dbParam.Value = goodsNo;
                        cmd.Parameters.Add(dbParam);
                        if (!(Convert.ToInt32(cmd.ExecuteScalar()) < 1))
                        {
                            groupID = i;
                            return true;
                        }
                    }
                }
            }
            // No group matched the goods, so groupID keeps its starting value of 0.
            return false;
        }

        /// <summary>
        /// Sums the quantities this VIP card bought on posted checks linked to the promotion,
        /// counting only lines whose lSale starts with 促销 and whose GoodsID is in tbDetail. The
        /// parameters bind in order: spromoID, vip, beginDate, endDate.
        /// </summary>
        public static int GetCheckQuantity(System.Data.Common.DbProviderFactory fact,
                System.Data.Common.DbConnection cnn, string spromoID, string vip,
                DateTime beginDate, DateTime endDate, string tbDetail, int type, int dealedType)
        {
            using (DbCommand cmdQty = cnn.CreateCommand())
            {
                // type 1 keeps detail goods that are conditions, 2 keeps content goods, and 3
                // keeps goods that are both. Any other value keeps goods with SpecPrice 0.
                string _isCondition = " AND SpecPrice = 0 ";
                if (type == 1)
                {
                    _isCondition = "AND _IsCondition=1";
                }
                else if (type == 2)
                {
                    _isCondition = "AND _IsContent=1";
                }
                else if (type == 3)
                {
                    _isCondition = "AND _IsCondition=1 AND _IsContent=1";
                }


                // dealedType 1 keeps detail rows not yet dealt (dealed null or 0), and 2 keeps
                // dealt rows. Any other value adds no dealt filter.
                string _dealed = "";
                if (dealedType == 1)
                {
                    _dealed = "AND (dealed is null or dealed=0)";
                }
                else if (dealedType == 2)
                {
                    _dealed = "AND dealed=1";
                }
                string sqlQty = string.Format(@"SELECT SUM(c.Quantity) FROM CheckSPromoEx a
                                INNER JOIN localcheck b ON a.CheckID=b.CheckID
                                INNER JOIN localcheckdetail c ON b.CheckID=c.CheckID
                                WHERE A.SPromoID=? AND b.VIP_Card=? AND b.Posted=1
                                    AND b.CheckDate>=? AND b.CheckDate<=?
                                    AND c.lSale LIKE '促销%'
                                    AND EXISTS(SELECT 1 FROM [{0}] WHERE GoodsID=c.GoodsID
                                            {1} {2})
                            ", tbDetail, _isCondition, _dealed);
                DbParameter dbParam = fact.CreateParameter();

                dbParam.Value = spromoID;
                cmdQty.Parameters.Add(dbParam);
                dbParam = fact.CreateParameter();

                dbParam.Value = vip;
                cmdQty.Parameters.Add(dbParam);
                dbParam = fact.CreateParameter();

                dbParam.Value = beginDate.ToString("yyyy-MM-dd 00:00:00");
                cmdQty.Parameters.Add(dbParam);
                dbParam = fact.CreateParameter();

                // Both bounds are day starts, so the upper bound is midnight at the start of
                // endDate's day, and only checks at or before that instant count.
                dbParam.Value = endDate.ToString("yyyy-MM-dd 00:00:00");
                cmdQty.Parameters.Add(dbParam);
                cmdQty.CommandText = sqlQty;
                // The SQL SUM is NULL when no line matches; what comes back then depends on
                // ConvertService.ConvertToInt.
                return ConvertService.ConvertToInt(cmdQty.ExecuteScalar());
            }
        }

        /// <summary>
        /// Sums Quantity over the caller's detail table with the same type codes as
        /// GetCheckQuantity, but without date, VIP or dealt filters.
        /// </summary>
        public static int GetCheckDetailQuantity(DbProviderFactory fact, DbConnection cnn,
            string tbDetail, int type)
        {
            using (DbCommand cmdQty = cnn.CreateCommand())
            {
                string _isCondition = " AND SpecPrice = 0 ";
                if (type == 1)
                {
                    _isCondition = "AND _IsCondition=1";
                }
                else if (type == 2)
                {
                    _isCondition = "AND _IsContent=1";
                }
                else if (type == 3)
                {
                    _isCondition = "AND _IsCondition=1 AND _IsContent=1";
                }
                // "WHERE 1=1" lets the flag condition, which always starts with AND, be appended
                // unchanged.
                string sqlQty = string.Format(@"SELECT SUM(Quantity) FROM [{0}] a
                                WHERE 1=1 {1}
                            ", tbDetail, _isCondition);
                cmdQty.CommandText = sqlQty;
                return ConvertService.ConvertToInt(cmdQty.ExecuteScalar());

            }
        }

        public static void UpdateSaleStatus(string spromoID, DataRow dr)
        {
            string lSale = ConvertService.ConvertToString(dr["lSale"]);
            string spromoInfo = ConvertService.ConvertToString(dr["SPromoInfo"]);
            bool emptySpromoInfo = string.IsNullOrEmpty(spromoInfo);
            bool containsSpromoInfo = spromoInfo.Contains(spromoID);
            // A label starting with 销售 has that prefix replaced by 促销 and keeps the rest of the
            // text. An exact 换货 becomes 促销. Any other label not starting with 促销 also becomes 促销.
            // A row already starting with 促销 is left as it is, SPromoInfo included.
            if (lSale.StartsWith("销售"))
            {
                dr["lSale"] = lSale.Replace("销售", "促销");
                // SPromoInfo is a comma list of promotion IDs. The ID is set alone when the list
                // is empty and appended after a comma otherwise, and only when it is not already
                // there.
                if (!containsSpromoInfo)
                    dr["SPromoInfo"] = emptySpromoInfo ? spromoID : spromoInfo + "," + spromoID;
            }
            else if (lSale.Equals("换货"))//将原来的换货类型变成促销
            {
                dr["lSale"] = "促销";

                if (!containsSpromoInfo)
                    dr["SPromoInfo"] = emptySpromoInfo ? spromoID : spromoInfo + "," + spromoID;
            }
            else if (!lSale.StartsWith("促销"))
            {
                dr["lSale"] = "促销";
                if (!containsSpromoInfo)
                    dr["SPromoInfo"] = emptySpromoInfo ? spromoID : spromoInfo + "," + spromoID;

            }
        }

        /// <summary>
        /// Works only when amount is negative and i is above 0. It carries the negative amount back
        /// onto earlier rows of dvDetail and never changes row i. dAmount and dividedAmount are
        /// only passed on to the recursive call.
        /// </summary>
        public static void SetDividedPrice(decimal amount, DataView dvDetail, decimal dAmount,
            decimal dividedAmount, int i, int discountDigit, int discountPriceType)
        {
            decimal remain = amount;
            if (remain < 0)
            {
                if (i > 0)
                {
                    DataRowView prevDR = dvDetail[i - 1];
                    // Example: amount -5 and a previous Amount of 8 give 3, so that row becomes 3
                    // and is recalculated. A previous Amount of 3 gives -2, so the else branch
                    // runs.
                    decimal prevRemain = ConvertService.ConvertToDecimal(prevDR["Amount"]) + remain;
                    if (prevRemain >= 0)
                    {
                        prevDR["Amount"] = ConvertService.ConvertToDecimal(prevDR["Amount"]) + remain;

                        // CalByAmount recalculates the row from its new Amount using the given
                        // digits and price type, and EndEdit then commits the change to the view.
                        CalByAmount(prevDR.Row, discountDigit, discountPriceType);
                        prevDR.EndEdit();
                    }
                    else
                    {
                        // The previous row cannot take the whole negative amount, so it is set to
                        // 0 and the rest, prevRemain, is pushed one row further back. Once row 0
                        // is reached, any amount still left is dropped.
                        prevDR["Amount"] = 0;
                        CalByAmount(prevDR.Row, discountDigit, discountPriceType);
                        prevDR.EndEdit();
                        SetDividedPrice(prevRemain, dvDetail, dAmount, dividedAmount, i - 1, discountDigit, discountPriceType);
                    }
                }
            }
        }

        /// <summary>
        /// 将促销单设为作废
        /// </summary>
        public static void SetSpidCancel(string spid)
        {
            StringBuilder strss = new StringBuilder();
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                strss.Clear();
                strss.AppendLine("UPDATE SpromoEx  SET Cancel = 1 ");
                strss.AppendLine("WHERE SpromoID = ?");
                DbCommand cmd = cnn.CreateCommand();
                cmd.CommandText = strss.ToString();
                DbParameter dbParam = fact.CreateParameter();
                // A null ID is sent as an empty string, and the UPDATE sets Cancel to 1 on the
                // promotion rows with that SpromoID.
                dbParam.Value = spid ?? string.Empty;
                cmd.Parameters.Add(dbParam);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
