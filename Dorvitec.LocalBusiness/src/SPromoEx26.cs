/*
 * Works out the promotional retail price of one goods item and colour for a customer on a given
 * day, using promotions of type 26 from the local database. GetGoodsRetailPrice opens one
 * connection and asks GetSPromoExList for the promotions that apply. GetSPromoExList gathers them
 * in a temporary table and removes those that fail the date, weekday, time, VIP, customer and
 * goods-condition rules, with help from GetSpromoCustomerNotTable and CheckConditionGoods.
 * GetGoodsRetailPrice then picks a single promotion, reads its per-item row through
 * GetGoodsPriceTable and rounds the price. All helpers share the same open connection, because the
 * temporary tables they create and query exist only on that connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using Torvoza.ApplicationService;
using Torvoza.Core;
using Torvoza.HcConfig.DataLayer;

namespace Dorvitec.LocalBusiness {

    /// <summary>
    /// Holds only static methods and keeps no state between calls; every database helper works on
    /// the factory and connection that the caller passes in.
    /// </summary>
    public class SPromoEx26 {

        /// <summary>
        /// Returns a table with at most one row, the chosen promotion and its price, or an empty
        /// table when no promotion applies or the chosen one has no row for this goods and colour.
        /// </summary>
        public static DataTable GetGoodsRetailPrice(DateTime date, string customerID, string goodsNo, string colorID, string vip) {
            DataTable result = new DataTable();
            result.Columns.Add("SPromoID");
            result.Columns.Add("RetailPrice", typeof(decimal));
            result.Columns.Add("VipNotDiscount", typeof(bool));
            result.Columns.Add("VipNotIntegral", typeof(bool));
            result.Columns.Add("RestoreDpPrice", typeof(bool));
            result.Columns.Add("BalanceDiscount", typeof(decimal));
            bool isMatch = false;
            // The factory is kept and passed on to each helper, because they build their
            // parameters and adapters from it on the same connection.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection()) {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // Each candidate row carries SPromoID, TakeEffectDate, LapseDate, SpDateType (1 =
                // date range, 2 = recurring calendar), GroupID and BalanceDiscount.
                DataTable dt = GetSPromoExList(fact, cnn, date, customerID, goodsNo, colorID, vip);
                isMatch = dt.Rows.Count >= 1;

                // Recurring (type 2) promotions win over date-range ones; among them the view
                // sorts so that the highest SPromoID comes first.
                DataView dvTemp = new DataView(dt);
                dvTemp.RowFilter = "spDateType=2";
                dvTemp.Sort = "SPromoID DESC";
                int result1 = 1;
                // With no type 2 rows the filter is cleared, so the loop below sees every row,
                // which are then all type 1; the descending SPromoID sort stays in place.
                if (dvTemp.Count == 0) {
                    dvTemp.RowFilter = "";
                } else {
                    result1 = 2;
                }
                if (isMatch) {
                    string s = string.Empty;
                    int gid = 0;
                    object balanceDiscount = DBNull.Value;
                    // Type 1 choice takes two passes: first find the most recent TakeEffectDate on
                    // or before the day, then among the promotions that start on that date take
                    // the one that lapses soonest.
                    if (result1 == 1) {
                        int dValue = -1;
                        DateTime minDate = DateTime.MinValue;
                        foreach (DataRowView drv in dvTemp) {
                            DataRow drTemp = drv.Row;
                            DateTime temp = Torvoza.Core.ConvertService.ConvertToDateTime(drTemp["TakeEffectDate"]);
                            int newDValue = (date.Date - temp).Days;
                            // -1 marks that nothing has been seen yet; a strict comparison keeps
                            // the first row on ties, which is the one with the highest SPromoID.
                            // Example: start dates 10 and 3 days before the day give 10 and 3, so
                            // the later start date wins.
                            if (dValue > newDValue || dValue == -1) {
                                dValue = newDValue;
                                minDate = temp;
                            }
                        }
                        // The date is written as midnight text, so only rows whose TakeEffectDate
                        // equals midnight of the chosen date pass this filter.
                        dvTemp.RowFilter = string.Format("spDateType=1 AND TakeEffectDate='{0}'", minDate.ToString("yyyy-MM-dd 00:00:00"));
                        dValue = -1;
                        foreach (DataRowView drv in dvTemp) {
                            DataRow drTemp = drv.Row;
                            DateTime temp = Torvoza.Core.ConvertService.ConvertToDateTime(drTemp["LapseDate"]);
                            // Distance to lapse is counted from the system's today and not from
                            // the requested date; the smallest value picks the promotion that ends
                            // first.
                            int newDValue = (temp - DateTime.Today).Days;
                            if (dValue > newDValue || dValue == -1) {
                                s = Torvoza.Core.ConvertService.ConvertToString(drTemp["SPromoID"]);
                                gid = Torvoza.Core.ConvertService.ConvertToInt(drTemp["GroupID"]);
                                balanceDiscount = drTemp["BalanceDiscount"];
                                dValue = newDValue;
                            }
                        }
                    } else {
                        // The view is sorted by SPromoID descending, so index 0 is the
                        // highest-numbered recurring promotion.
                        s = Torvoza.Core.ConvertService.ConvertToString(dvTemp[0]["SPromoID"]);
                        gid = Torvoza.Core.ConvertService.ConvertToInt(dvTemp[0]["GroupID"]);
                        balanceDiscount = dvTemp[0]["BalanceDiscount"];
                    }

                    // Only the first row of the per-item price table is used below.
                    DataTable dtGoods = GetGoodsPriceTable(fact, cnn, s, goodsNo, colorID);
                    // A promotion that matched but has no price row for this goods and colour
                    // gives an empty result, not a row with no price.
                    if (dtGoods.Rows.Count == 0) {
                        isMatch = false;
                        return result;
                    }
                    DataRow drNew = result.NewRow();
                    drNew["SPromoID"] = s;
                    // Each flag is true only when the promotion's property holds exactly "1"; any
                    // other value, or no value, gives false.
                    drNew["VipNotDiscount"] = "1" == SPromoEx.GetPropValue(s, "VipNotDiscount");
                    drNew["VipNotIntegral"] = "1" == SPromoEx.GetPropValue(s, "VipNotIntegral");
                    drNew["RestoreDpPrice"] = "1" == SPromoEx.GetPropValue(s, "RestoreDpPrice");
                    drNew["BalanceDiscount"] = balanceDiscount;
                    // The row is added before the price is set, and RetailPrice is filled in on
                    // the same row object afterwards.
                    result.Rows.Add(drNew);
                    DataRow rowTemp = dtGoods.Rows[0];
                    bool isDiscount = Torvoza.Core.ConvertService.ConvertToBool(rowTemp["IsDiscount"]);
                    Decimal newPrice = 0.0M;
                    // A discount row multiplies the customer's base price by the Discount factor,
                    // for example 199 × 0.85 = 169.15; otherwise the fixed UnitPrice is used as it
                    // is.
                    if (isDiscount) {
                        decimal dPrice = GetGoodsDpPrice(customerID, goodsNo);
                        newPrice = dPrice * Torvoza.Core.ConvertService.ConvertToDecimal(rowTemp["Discount"]);
                    } else {
                        newPrice = Torvoza.Core.ConvertService.ConvertToDecimal(rowTemp["UnitPrice"]);
                    }
                    int digits = Torvoza.Core.ConvertService.ConvertToInt(SPromoEx.GetPropValue(s, "Digits"));
                    // Rounds with the promotion's Digits property, halves away from zero: 169.15
                    // with Digits 1 gives 169.2, and with Digits 0 gives 169.
                    drNew["RetailPrice"] = Math.Round(newPrice, digits, MidpointRounding.AwayFromZero);
                }

                return result;
            }
        }
        /// <summary>
        /// Looks up the customer-specific base price through GoodsBusiness; GetGoodsRetailPrice
        /// uses it only for discount-type rows.
        /// </summary>
        public static decimal GetGoodsDpPrice(string customerID, string goodsNo) {
            GoodsBusiness business = new GoodsBusiness();
            return business.GetGoodsDpPriceByCustomer(customerID, goodsNo);
        }
        /// <summary>
        /// Returns all rows of SPromoExSpType26 for one promotion, goods number and colour; the
        /// table is empty when there is no such row.
        /// </summary>
        public static DataTable GetGoodsPriceTable(DbProviderFactory fact, DbConnection cnn, string spromoID, string goodsNo, string colorId) {
            using (DbCommand cmd = cnn.CreateCommand()) {
                string strCommand = @"SELECT * FROM SPromoExSpType26
                        WHERE SPromoID=?  AND Goods_No=?  AND ColorID=? 
                    ";
                // The placeholders are positional, so the parameters must be added in the order
                // SPromoID, Goods_No, ColorID.
                DbParameter paramSpromoId = fact.CreateParameter();
                paramSpromoId.Value = spromoID;
                cmd.Parameters.Add(paramSpromoId);
                DbParameter paragoodsNo = fact.CreateParameter();
                paragoodsNo.Value = goodsNo;
                cmd.Parameters.Add(paragoodsNo);
                DbParameter paramColrid = fact.CreateParameter();
                paramColrid.Value = colorId;
                cmd.Parameters.Add(paramColrid);
                cmd.CommandText = strCommand;
                DbDataAdapter adapter = fact.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                DataSet dsTemp = new DataSet();
                adapter.Fill(dsTemp);
                return dsTemp.Tables[0];
            }
        }

        /// <summary>
        /// Returns true when the goods item meets the promotion's goods conditions and sets gid to
        /// the group that matched; gid stays 0 when the promotion has no conditions or none match.
        /// </summary>
        public static bool CheckConditionGoods(DbProviderFactory fact, DbConnection cnn, string spromoID, string goodsNo, out int gid) {
            gid = 0;
            using (DbCommand cmd = cnn.CreateCommand()) {
                string strCmd = "SELECT COUNT(0) FROM SPromoExGoodsCondition WHERE SPromoID=? ";
                cmd.CommandText = strCmd;
                DbParameter paramSpromoId = fact.CreateParameter();
                paramSpromoId.Value = spromoID;
                cmd.Parameters.Add(paramSpromoId);
                // A promotion with no goods conditions applies to every goods item, and gid stays
                // 0.
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) {
                    return true;
                }
            }
            DataTable dt = new DataTable();
            dt.Columns.Add("GroupID", typeof(int));
            using (DbCommand cmd = cnn.CreateCommand()) {
                string strCmd = "SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition] WHERE SPromoID=? ";

                cmd.CommandText = strCmd;
                DbParameter paramSpromoId = fact.CreateParameter();
                paramSpromoId.Value = spromoID;
                cmd.Parameters.Add(paramSpromoId);
                DbDataAdapter adapter = fact.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                dt = ds.Tables[0];
            }
            // Groups are tried in turn and the first group the goods item meets wins. Within a
            // group every field must match, and within a field any one listed value is enough.
            foreach (DataRow r in dt.Rows) {
                int groupID = Torvoza.Core.ConvertService.ConvertToInt(r[0]);
                StringBuilder result = new StringBuilder();
                DataTable fieldTable = new DataTable();
                fieldTable.Columns.Add("FieldName");
                using (DbCommand cmd = cnn.CreateCommand()) {
                    // groupID comes from an integer conversion, so it is written straight into the
                    // SQL text, while SPromoID stays a parameter.
                    string strCmd = string.Format("SELECT DISTINCT FieldName FROM [SPromoExGoodsCondition] WHERE SPromoID=?  AND GroupID={0}", groupID);
                    cmd.CommandText = strCmd;
                    DbParameter paramSpromoId = fact.CreateParameter();
                    paramSpromoId.Value = spromoID;
                    cmd.Parameters.Add(paramSpromoId);
                    DbDataAdapter adapter = fact.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    fieldTable = ds.Tables[0];
                }

                foreach (DataRow fieldRow in fieldTable.Rows) {
                    string fieldName = fieldRow[0].ToString();
                    bool haveNull = false;
                    StringBuilder values = new StringBuilder();
                    using (DbCommand cmd = cnn.CreateCommand()) {
                        string strCmd = string.Format(@"SELECT Value FROM [SPromoExGoodsCondition] 
                                    WHERE SPromoID=?  AND GroupID={0} AND FieldName=? 
                                ", groupID);
                        cmd.CommandText = strCmd;
                        DbParameter paramSpromoId = fact.CreateParameter();
                        paramSpromoId.Value = spromoID;
                        cmd.Parameters.Add(paramSpromoId);
                        DbParameter paramFieldName = fact.CreateParameter();
                        paramFieldName.Value = fieldName;
                        cmd.Parameters.Add(paramFieldName);
                        DbDataReader reader = cmd.ExecuteReader();
                        while (reader.Read()) {
                            // Each value becomes a quoted SQL literal with single quotes doubled
                            // and a leading comma, for example ,'A','B' when the values are A and
                            // B.
                            values.AppendFormat(",'{0}'", reader[0].ToString().Replace("'", "''"));
                            // The marker value "[空]" also lets goods whose field is NULL or empty
                            // match, through the extra OR clause added below.
                            if (reader[0].ToString().Trim() == "[空]") {
                                haveNull = true;
                            }
                        }
                        reader.Close();
                    }
                    // Remove(0, 1) drops the leading comma, so the list becomes 'A','B'.
                    result.AppendFormat("AND (g.[{0}] IN({1}) ", fieldName, values.Remove(0, 1));
                    if (haveNull) {
                        result.AppendFormat("OR IFNULL(g.[{0}] , '') = '' ", fieldName);
                    }
                    result.Append(" )");
                }
                // Remove(0, 3) drops the first "AND", giving for example (g.[Brand] IN('A','B') )
                // AND (g.[Season] IN('[空]') OR IFNULL(g.[Season] , '') = '' ) for two fields.
                if (result.Length >= 1) {
                    using (DbCommand cmd = cnn.CreateCommand()) {
                        string strComd = string.Format("SELECT COUNT(0) FROM Goods g WHERE g.Goods_No=?  AND ({0})", result.Remove(0, 3));
                        cmd.CommandText = strComd;
                        DbParameter param1 = fact.CreateParameter();
                        param1.Value = goodsNo;
                        cmd.Parameters.Add(param1);
                        // The goods item counts as a match as soon as at least one Goods row with
                        // this number meets every clause of the group.
                        if (Convert.ToInt32(cmd.ExecuteScalar()) >= 1) {
                            gid = groupID;
                            return true;
                        }
                    }
                }
            }
            // Reached when conditions exist but no group matched.
            return false;
        }

        /// <summary>
        /// 获取活动主表
        /// </summary>
        public static DataTable GetSPromoExList(DbProviderFactory fact, DbConnection cnn, DateTime date, string customerID, string goodsNo, string colorId, string vip) {
            // Keeps the requested day but takes the current hour, minute and second, so the
            // time-window and weekday filters below use the real time of day on the chosen date.
            DateTime now = DateTime.Now;
            date = date.Date;
            date = date.AddHours(now.Hour);
            date = date.AddMinutes(now.Minute);
            date = date.AddSeconds(now.Second);
            DataTable dt1 = null;
            // Each call makes a temporary table with a new GUID-based name, so calls on the same
            // connection do not share rows.
            string session1 = "##" + System.Guid.NewGuid().ToString("N");
            using (DbCommand cmd = cnn.CreateCommand()) {
                string cmdFormat = @"CREATE TEMP TABLE '{0}' (
                        'SPromoID' VARCHAR  PRIMARY KEY,'TakeEffectDate' DATETIME,'LapseDate' DATETIME,'SpDateType' INTEGER,'GroupID' INTEGER, 'BalanceDiscount' NUMERIC
                    )";
                cmd.CommandText = string.Format(cmdFormat, session1);
                cmd.ExecuteNonQuery();
            }
            // noTable holds the promotions that are limited to named customers not including this
            // customer; both inserts below skip them.
            string noTable = GetSpromoCustomerNotTable(fact, cnn, customerID);
            using (DbCommand cmd = cnn.CreateCommand()) {
                // Date-range promotions (SpDateType property '1') that are posted, not cancelled
                // and of type 26 are inserted when their period covers the day. SPromoID is the
                // primary key, so a promotion is inserted at most once.
                string cmdFormat = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID,BalanceDiscount)
                        SELECT DISTINCT A.SPromoID,A.TakeEffectDate,A.LapseDate,1 SpDateType,0,BalanceDiscount
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=26
                            AND A.TakeEffectDate<=? AND A.LapseDate>?
                            AND A.SPromoID NOT IN (SELECT SPromoID FROM [{1}])
                    ";
                cmd.CommandText = string.Format(cmdFormat, session1, noTable);
                DbParameter param1 = fact.CreateParameter();
                // Both bounds are midnight of the day: TakeEffectDate must be on or before it and
                // LapseDate after it.
                param1.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cmd.Parameters.Add(param1);
                DbParameter param2 = fact.CreateParameter();
                param2.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                cmd.Parameters.Add(param2);
                cmd.ExecuteNonQuery();
            }
            using (DbCommand cmd = cnn.CreateCommand()) {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", session1);
                DbDataAdapter adapter = fact.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                dt1 = ds.Tables[0];
            }

            using (DbCommand cmd = cnn.CreateCommand()) {
                // Recurring promotions (SpDateType property '2') are inserted with no date-range
                // test; the year, month and day deletes below filter them.
                string cmdFormat = @"INSERT INTO [{0}](SPromoID,TakeEffectDate,LapseDate,SpDateType,GroupID,BalanceDiscount)
                        SELECT DISTINCT A.SPromoID,A.TakeEffectDate,A.LapseDate,2 SpDateType,0,BalanceDiscount
                        FROM SPromoEx A
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'
                        WHERE A.Cancel=0 AND A.Posted=1 AND A.SPromoTypeID=26
                            AND NOT EXISTS(SELECT 1 FROM [{1}] WHERE A.SPromoID = SPromoID )
                    ";
                cmd.CommandText = string.Format(cmdFormat, session1, noTable);
                cmd.ExecuteNonQuery();
            }
            DataTable dt2 = null;
            using (DbCommand cmd = cnn.CreateCommand()) {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", session1);
                DbDataAdapter adapter = fact.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                dt2 = ds.Tables[0];
            }
            bool tableGoodsSpecial = false;
            if (!tableGoodsSpecial) {
                using (DbCommand cmd = cnn.CreateCommand()) {
                    // Keeps only promotions that have a price row for this exact goods number and
                    // colour.
                    string cmdFormat = @"DELETE FROM [{0}] WHERE [{0}].SPromoID NOT IN (SELECT SPromoID FROM SPromoExSpType26 WHERE Goods_No=? AND ColorID =?)
                        ";
                    cmd.CommandText = string.Format(cmdFormat, session1);
                    DbParameter param3 = fact.CreateParameter();
                    param3.Value = goodsNo;
                    DbParameter param4 = fact.CreateParameter();
                    param4.Value = colorId;
                    cmd.Parameters.Add(param3);
                    cmd.Parameters.Add(param4);
                    cmd.ExecuteNonQuery();
                }
            }
            DataTable dt3 = null;
            using (DbCommand cmd = cnn.CreateCommand()) {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", session1);
                DbDataAdapter adapter = fact.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                dt3 = ds.Tables[0];
            }

            // Without a VIP value, promotions marked OnlyVip = '1' are removed; a VIP value is
            // checked per row later by CheckVip.
            if (string.IsNullOrEmpty(vip)) {
                using (DbCommand cmd = cnn.CreateCommand()) {
                    string cmdFormat = @"DELETE FROM [{0}] WHERE EXISTS(SELECT 0 FROM SPromoExProp WHERE Name = 'OnlyVip' AND Value = '1' AND SPromoID=[{0}].SPromoID)
                        ";
                    cmd.CommandText = string.Format(cmdFormat, session1);
                    cmd.ExecuteNonQuery();
                }
            }
            // A recurring promotion survives only if its year list, and then its month list and
            // day list, each contain the requested date's part; a missing list removes it.
            using (DbCommand cmd = cnn.CreateCommand()) {
                string cmdFormat = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Year]=?)
                        ";
                cmd.CommandText = string.Format(cmdFormat, session1);
                DbParameter param = fact.CreateParameter();
                param.Value = date.Year;
                cmd.Parameters.Add(param);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand()) {
                string cmdFormat = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Month]=?)
                        ";
                cmd.CommandText = string.Format(cmdFormat, session1);
                DbParameter param = fact.CreateParameter();
                param.Value = date.Month;
                cmd.Parameters.Add(param);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand()) {
                string cmdFormat = @"DELETE FROM [{0}]
                            WHERE SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Day]=?)
                        ";
                cmd.CommandText = string.Format(cmdFormat, session1);
                DbParameter param = fact.CreateParameter();
                param.Value = date.Day;
                cmd.Parameters.Add(param);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand()) {
                // Maps .NET weekdays to the stored numbering, Monday = 1 to Sunday = 7; for
                // example Sunday becomes 7, not DayOfWeek's 0.
                int dweek = -1;
                switch (date.DayOfWeek) {
                    case DayOfWeek.Monday: dweek = 1; break;
                    case DayOfWeek.Tuesday: dweek = 2; break;
                    case DayOfWeek.Wednesday: dweek = 3; break;
                    case DayOfWeek.Thursday: dweek = 4; break;
                    case DayOfWeek.Friday: dweek = 5; break;
                    case DayOfWeek.Saturday: dweek = 6; break;
                    case DayOfWeek.Sunday: dweek = 7; break;
                }
                // The weekday rule applies to both promotion types, but only to promotions that
                // have weekday rows; those without any are kept.
                string cmdFormat = @"DELETE FROM [{0}]
                            WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExWeek B
                                    WHERE B.SPromoID=[{0}].SPromoID AND [Week]=?)
                        ";
                cmd.CommandText = string.Format(cmdFormat, session1);
                DbParameter param = fact.CreateParameter();
                param.Value = dweek;
                cmd.Parameters.Add(param);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand()) {
                // Times compare as zero-padded "HH:mm" text with both ends included, so 09:05
                // falls within 08:30–12:00. Promotions with no time rows are kept.
                string time = date.ToString("HH:mm");
                string cmdFormat = @"DELETE FROM [{0}] 
                            WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExTime B
                                    WHERE B.SPromoID=[{0}].SPromoID AND B.StartTime<=? AND B.EndTime>=?)
                        ";
                cmd.CommandText = string.Format(cmdFormat, session1);
                DbParameter param1 = fact.CreateParameter();
                param1.Value = time;
                cmd.Parameters.Add(param1);
                DbParameter param2 = fact.CreateParameter();
                param2.Value = time;
                cmd.Parameters.Add(param2);
                cmd.ExecuteNonQuery();
            }

            DataTable dt4 = null;
            using (DbCommand cmd = cnn.CreateCommand()) {
                cmd.CommandText = string.Format("SELECT * FROM [{0}]", session1);
                DbDataAdapter adapter = fact.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                dt4 = ds.Tables[0];
            }
            // A second temporary table is filled with the single goods and colour pair being
            // priced.
            string session2 = "##" + System.Guid.NewGuid().ToString("N");
            using (DbCommand cmd = cnn.CreateCommand()) {
                string cmdFormat = @"CREATE TEMP TABLE '{0}' ('GoodsID' VARCHAR, 'ColorID' VARCHAR)";
                cmd.CommandText = string.Format(cmdFormat, session2);
                cmd.ExecuteNonQuery();
            }
            using (DbCommand cmd = cnn.CreateCommand()) {
                string cmdFormat = @"INSERT INTO [{0}]('GoodsID','ColorID') VALUES(?,?)";
                cmd.CommandText = string.Format(cmdFormat, session2);
                DbParameter param = fact.CreateParameter();
                param.Value = goodsNo;
                DbParameter param1 = fact.CreateParameter();
                param1.Value = colorId;
                cmd.Parameters.Add(param);
                cmd.Parameters.Add(param1);
                cmd.ExecuteNonQuery();
            }

            // Fill accepts its rows, so Delete only marks them as deleted and the loop over the
            // collection can go on; AcceptChanges after the loop removes them.
            foreach (DataRow row in dt4.Rows) {
                string sp = (string)row["SPromoID"];
                if (!SPromoEx.CheckCustomer(sp, customerID)) {
                    row.Delete();
                    continue;
                }
                int id = 0;
                if (!CheckConditionGoods(fact, cnn, sp, goodsNo, out id)) {
                    row.Delete();
                    continue;
                }
                if (!SPromoEx.CheckVip(sp, vip)) {
                    row.Delete();
                    continue;
                } else row["GroupID"] = id;
            }
            dt4.AcceptChanges();
            return dt4;
        }
        /// <summary>
        /// Builds a temporary table of type 26 promotions that are limited to a list of customer
        /// IDs that does not contain customerID, and returns its name for use in NOT IN and NOT
        /// EXISTS checks.
        /// </summary>
        private static string GetSpromoCustomerNotTable(DbProviderFactory fact, DbConnection cnn, string customerID) {
            string session1 = "##" + System.Guid.NewGuid().ToString("N");
            using (DbCommand cmd = cnn.CreateCommand()) {
                string cmdFormat = @"CREATE TEMP TABLE '{0}' ('SPromoID' VARCHAR  PRIMARY KEY, 'ID' INTEGER)";
                cmd.CommandText = string.Format(cmdFormat, session1);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand()) {
                // Only promotions whose customer rows form one group using one field name are
                // kept; ID is 0 when that field is customer_id and 1 otherwise.
                string cmdFormat = @"INSERT INTO [{0}](SPromoID,ID)
                                SELECT A.SPromoID, MAX(CASE WHEN A.FieldName = 'customer_id' THEN 0 ELSE 1 END) AS ID
                                FROM SPromoExCustomer A INNER JOIN SPromoEx B ON A.SPromoID = B.SPromoID
                                WHERE B.SPromoTypeID = 26 AND B.Posted = 1 AND B.Cancel = 0 
                                GROUP BY A.SPromoID
                                HAVING COUNT(DISTINCT A.GroupID) = 1 AND COUNT(DISTINCT A.FieldName) = 1
                                ";
                cmd.CommandText = string.Format(cmdFormat, session1);
                cmd.ExecuteNonQuery();
            }
            using (DbCommand cmd = cnn.CreateCommand()) {
                // Drops promotions limited by some field other than customer_id, so those are not
                // excluded here.
                string strCmd = string.Format("DELETE FROM [{0}] WHERE ID = 1", session1);
                cmd.CommandText = strCmd;
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = cnn.CreateCommand()) {
                // Removes the promotions that list this customer. Values are trimmed before
                // comparing, and SPromoID is compared without regard to case.
                string cmdFormat = @"DELETE FROM [{0}]
                           WHERE [{0}].SPromoID COLLATE NOCASE IN (
                              SELECT SPromoExCustomer.SPromoID FROM SPromoExCustomer 
                              WHERE FieldName = 'customer_id' AND TRIM(Value) = ?
                              )";
                cmd.CommandText = string.Format(cmdFormat, session1);
                DbParameter param = fact.CreateParameter();
                param.Value = customerID;
                cmd.Parameters.Add(param);
                cmd.ExecuteNonQuery();
            }
            // The table name is returned to be used in later SQL on the same connection.
            return session1;
        }
    }
}
