/*
 * Picks the special-price promotions that apply to a sale at a given day and time, returned as a
 * DataTable ordered by Priority then SPromoID. With no detail lines it returns every posted,
 * non-cancelled promotion with its IsManual flag and applies no other filter. Otherwise it builds
 * a candidate list in a SQLite temp table and narrows it by date kind, promotion type, return
 * lines, VIP, calendar, weekday and time-of-day rules. It then copies the sale lines into a second
 * temp table and runs the VIP, customer, condition-goods, content-goods and per-type checks on
 * each candidate, with optional plugin methods found by reflection. Both temp tables live on the
 * one connection that every helper receives. Finally it fills SameID with the IDs each promotion
 * may be combined with, refreshes IsManual, and may reduce overlaps through FilterOnlyHighest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Torvoza.Common;
using Torvoza.Core;
using System.Windows.Forms;

namespace Dorvitec.LocalBusiness
{
    public partial class SPromoEx
    {
        /// <summary>
        /// 按指定日期获取特价活动
        /// </summary>
        /// <param name="date">指定日期</param>
        /// <param name="customerID">顾客ID</param>
        /// <param name="dtDetail">销售商品明细</param>
        /// <param name="vip">顾客是否VIP,值为空表示非VIP,不空视为VIP</param>
        /// <returns>有效的特价活动</returns>
        public static DataTable GetSPromoExList(DateTime date, string customerID, DataTable dtDetail, string vip)
        {
            // Keeps the calendar day of the argument but takes the time from the current clock;
            // later steps need that time for the weekday and HH:mm filters.
            DateTime dtNow = System.DateTime.Now;
            // Example: a date argument at midnight, read while the clock shows 14:05:30, becomes
            // that same day at 14:05:30.
            date = date.Date.AddHours(dtNow.Hour).AddMinutes(dtNow.Minute).AddSeconds(dtNow.Second);

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                // A fresh connection is opened for this call, so the temp tables created below
                // belong to it and are dropped when the using block disposes it.
                connection.ConnectionString = "Data Source="+Common.DataBaseName;
                connection.Open();

                //创建临时表
                string templateID = "##" + Guid.NewGuid().ToString("N");
                // The temp table name is "##" plus 32 hex digits from a new Guid, so concurrent
                // calls do not share candidate rows.
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // SPromoID is the primary key, so each promotion can be inserted only once; a
                    // second insert of the same ID makes the statement fail. IsManual is not set
                    // by the inserts and is filled later for the survivors.
                    string template = @"CREATE TEMP TABLE '{0}' (
                        'SPromoID' VARCHAR PRIMARY KEY,'Manual_ID' VARCHAR,
                        'SPromoTypeID' INTEGER,'SPromoType' VARCHAR,'Description' VARCHAR,'Remark' VARCHAR,
                        'SpDateType' INTEGER,'Priority' INTEGER,'SameID' VARCHAR,'BalanceDiscount' NUMERIC,
                        'IsManual' INTEGER
                    )";
                    cmd.CommandText = string.Format(template, templateID);
                    cmd.ExecuteNonQuery();
                }

                //生成临时表数据
                if (dtDetail.Rows.Count == 0)
                {
                    //无条件情况下加载所有特价活动
                    DataSet ds = new DataSet();
                    // With no sale lines, every posted, non-cancelled promotion is returned with
                    // an empty SameID and IsManual 0. No date, time, VIP or customer filter is
                    // applied. This result has no SpDateType column, the same shape the full path
                    // returns after removing it.
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark,
                            A.Priority,'' SameID,A.BalanceDiscount,0 IsManual
                        FROM SPromoEx A
                            INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID
                        WHERE A.Cancel=0 AND A.Posted=1";
                        DbDataAdapter da = factory.CreateDataAdapter();
                        da.SelectCommand = cmd;
                        da.Fill(ds);
                    }

                    DataTable dt = ds.Tables[0];
                    foreach (DataRow row in dt.Rows)
                    {
                        using (DbCommand cmd = connection.CreateCommand())
                        {
                            // The single "?" is a positional parameter bound to this row's
                            // SPromoID; a Value that ConvertToBool reads as true sets IsManual to
                            // 1.
                            cmd.CommandText = "SELECT Value FROM SpromoExProp WHERE SPromoID=? AND Name='IsManual'";
                            DbParameter paramSPromoID = factory.CreateParameter();
                            paramSPromoID.Value = row["SPromoID"];
                            cmd.Parameters.Add(paramSPromoID);
                            if (ConvertService.ConvertToBool(cmd.ExecuteScalar()))
                                row["IsManual"] = 1;
                        }
                    }
                    // Clears the Modified state left by the IsManual updates, so callers get rows
                    // marked unchanged.
                    dt.AcceptChanges();

                    return dt;
                }

                //日活动
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Daily promotions (property SpDateType = '1'). Both parameters get the same
                    // midnight text of the sale day, so a promotion qualifies when it took effect
                    // at or before that midnight and lapses after it. Promotions flagged
                    // IsUnitPriceType = '1' are never inserted.
                    string sql = @"INSERT INTO [{0}](SPromoID,Manual_ID,SPromoTypeID,SPromoType,Description,Remark,SpDateType,Priority,SameID,BalanceDiscount)
                        SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 1 SpDateType,A.Priority,'',A.BalanceDiscount
                        FROM SPromoEx A
                            INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'
                        WHERE A.Cancel=0 AND A.Posted=1
                            AND A.TakeEffectDate<=? AND A.LapseDate>?
                            AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')
                    ";
                    cmd.CommandText = string.Format(sql, templateID);
                    DbParameter paramTakeEffectDate = factory.CreateParameter();
                    paramTakeEffectDate.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                    cmd.Parameters.Add(paramTakeEffectDate);
                    DbParameter paramLapseDate = factory.CreateParameter();
                    paramLapseDate.Value = date.Date.ToString("yyyy-MM-dd 00:00:00");
                    cmd.Parameters.Add(paramLapseDate);

                    cmd.ExecuteNonQuery();
                }

                //月日滚动特价活动
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Month/day rolling promotions (SpDateType = '2') are inserted with no
                    // date-range test. Their year, month and day rows are checked by the DELETE
                    // statements further down.
                    string sql = @"INSERT INTO [{0}](SPromoID,Manual_ID,SPromoTypeID,SPromoType,Description,Remark,SpDateType,Priority,SameID,BalanceDiscount)
                        SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 2 SpDateType,A.Priority,'',A.BalanceDiscount
                        FROM SPromoEx A
                            INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID
                            INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'
                        WHERE A.Cancel=0 AND A.Posted=1
                            AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')
                    ";
                    cmd.CommandText = string.Format(sql, templateID);
                    cmd.ExecuteNonQuery();
                }
                
                //除去特价换购
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Type 17 candidates are removed here for every sale, before any per-type
                    // check runs.
                    string sql = @"DELETE FROM [{0}] WHERE SPromoTypeID=17";
                    cmd.CommandText = string.Format(sql, templateID);
                    cmd.ExecuteNonQuery();
                }

                //如果含有退货,除去赠送
                if (dtDetail != null && dtDetail.Rows.Count > 0 && dtDetail.Columns.Contains("lSale"))
                {
                    // If any detail line has a trimmed lSale value in this list, every type 12
                    // candidate is dropped. Lines with other lSale values do not affect the
                    // candidates.
                    if (dtDetail.AsEnumerable().Where(x => new List<string>() { "换购", "赠送退货", "内购退货", "退货", "换货","团退" }.Contains(ConvertService.ConvertToString(x["lSale"]).Trim())).Count() > 0)
                    {
                        using (DbCommand cmd = connection.CreateCommand())
                        {
                            string sql = @"DELETE FROM [{0}] WHERE SPromoTypeID=12";
                            cmd.CommandText = string.Format(sql, templateID);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                //非VIP则删除VIPOnly的促销
                if (string.IsNullOrEmpty(vip))
                {
                    // Without a VIP value, candidates whose OnlyVip property is '1' are deleted.
                    // CheckVip inside the main loop tests VIP again for each remaining promotion.
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        string sql = @"DELETE FROM [{0}] WHERE EXISTS(SELECT * FROM SPromoExProp B WHERE B.SPromoID=[{0}].SPromoID AND Name='OnlyVip' AND Value='1')";
                        cmd.CommandText = string.Format(sql, templateID);
                        cmd.ExecuteNonQuery();
                    }
                }

                //除去不符合年月约定的活动
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // This delete and the two after it apply only to SpDateType 2. A rolling
                    // promotion survives only if it has a matching row in each of SPromoExYear,
                    // SPromoExMonth and SPromoExDay.
                    string sql = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Year]=?)
                        ";
                    // Example: on the 15th of March, a rolling promotion needs a year row for the
                    // current year, a month row of 3 and a day row of 15; missing any one of them
                    // removes it.
                    cmd.CommandText = string.Format(sql, templateID);
                    DbParameter paramYear = factory.CreateParameter();
                    paramYear.Value = date.Year;
                    cmd.Parameters.Add(paramYear);
                    cmd.ExecuteNonQuery();
                }
                using (DbCommand cmd = connection.CreateCommand())
                {
                    string sql = @"DELETE FROM [{0}]
                            WHERE [{0}].SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Month]=?)
                        ";
                    cmd.CommandText = string.Format(sql, templateID);
                    DbParameter paramMonth = factory.CreateParameter();
                    paramMonth.Value = date.Month;
                    cmd.Parameters.Add(paramMonth);
                    cmd.ExecuteNonQuery();
                }
                using (DbCommand cmd = connection.CreateCommand())
                {
                    string sql = @"DELETE FROM [{0}]
                            WHERE SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B
                                WHERE B.SPromoID=[{0}].SPromoID AND [Day]=?)
                        ";
                    cmd.CommandText = string.Format(sql, templateID);
                    DbParameter paramDay = factory.CreateParameter();
                    paramDay.Value = date.Day;
                    cmd.Parameters.Add(paramDay);
                    cmd.ExecuteNonQuery();
                }
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Maps .NET's DayOfWeek, where Sunday is 0, to the 1 = Monday … 7 = Sunday
                    // numbering used in SPromoExWeek. All seven cases are covered, so -1 never
                    // reaches the query.
                    int dayOfWeek = -1;
                    switch (date.DayOfWeek)
                    {
                        case DayOfWeek.Monday:
                            dayOfWeek = 1;
                            break;
                        case DayOfWeek.Tuesday:
                            dayOfWeek = 2;
                            break;
                        case DayOfWeek.Wednesday:
                            dayOfWeek = 3;
                            break;
                        case DayOfWeek.Thursday:
                            dayOfWeek = 4;
                            break;
                        case DayOfWeek.Friday:
                            dayOfWeek = 5;
                            break;
                        case DayOfWeek.Saturday:
                            dayOfWeek = 6;
                            break;
                        case DayOfWeek.Sunday:
                            dayOfWeek = 7;
                            break;
                    }

                    // The weekday filter applies to both date kinds. A promotion with no
                    // SPromoExWeek rows is unrestricted; one with rows must list today's number.
                    // Example: on a Sunday, a promotion listing only 1 to 5 is deleted.
                    string sql = @"DELETE FROM [{0}]
                            WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExWeek B
                                    WHERE B.SPromoID=[{0}].SPromoID AND [Week]=?)
                        ";
                    cmd.CommandText = string.Format(sql, templateID);
                    DbParameter paramWeek1 = factory.CreateParameter();
                    paramWeek1.Value = dayOfWeek;
                    cmd.Parameters.Add(paramWeek1);
                    cmd.ExecuteNonQuery();
                }

                //除去不符合时间约定的活动
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // The time is compared as zero-padded HH:mm text, and both ends of the window
                    // are inclusive. Example: 14:05 passes a 09:00–14:05 row. Promotions without
                    // SPromoExTime rows are not filtered by time.
                    string timeOfDay = date.ToString("HH:mm");
                    string sql = @"DELETE FROM [{0}] 
                            WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=[{0}].SPromoID)
                                AND NOT EXISTS(SELECT * FROM SPromoExTime B
                                    WHERE B.SPromoID=[{0}].SPromoID AND B.StartTime<=? AND B.EndTime>=?)
                        ";
                    cmd.CommandText = string.Format(sql, templateID);
                    DbParameter paramTime1 = factory.CreateParameter();
                    paramTime1.Value = timeOfDay;
                    cmd.Parameters.Add(paramTime1);
                    DbParameter paramTime2 = factory.CreateParameter();
                    paramTime2.Value = timeOfDay;
                    cmd.Parameters.Add(paramTime2);
                    cmd.ExecuteNonQuery();
                }

                DataTable dtPromo = null;
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // This order (Priority, then SPromoID) sets the order in which the loop below
                    // checks promotions. It is also the order of the returned table, which
                    // FilterOnlyHighest relies on.
                    cmd.CommandText = string.Format(@"SELECT DISTINCT SPromoID,Manual_ID,SPromoTypeID,SPromoType,Description,Remark,
                            SpDateType,Priority,SameID,BalanceDiscount,IsManual
                        FROM [{0}]
                        ORDER BY Priority,SPromoID", templateID);
                    DbDataAdapter da = factory.CreateDataAdapter();
                    da.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    // Fill accepts its rows, so row.Delete() in the loop below only marks a row
                    // Deleted and leaves it in the collection. That makes deleting while the
                    // foreach runs workable; the marked rows are purged at the AcceptChanges after
                    // the loop.
                    dtPromo = ds.Tables[0];
                }

                //Create Temp Sales Detail table
                var templateSales = "##" + Guid.NewGuid().ToString("N");
                // The caller's detail table is copied. Lines whose SpecPrice is true are filtered
                // out; lines with false or null SpecPrice are kept. The filtered rows are then
                // written into a second temp table that every later check reads through
                // templateSales.
                var tempDt = dtDetail.Copy();
                tempDt.DefaultView.RowFilter = "SpecPrice = False Or SpecPrice Is Null";
                tempDt = tempDt.DefaultView.ToTable();
                (new GenericBusiness()).WriteTableToDB(factory, connection, null, tempDt, templateSales, true, true);

                using (var cmd = connection.CreateCommand())
                {
                    // Index on GoodsID for the per-promotion queries that run against the sales
                    // temp table.
                    cmd.CommandText = string.Format(@"CREATE INDEX [IX_{0}_GoodsID] ON [{0}](GoodsID)", templateSales);
                    cmd.ExecuteNonQuery();
                }

                //添加 _IsCondition/_IsContent列
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Adds the _IsCondition and _IsContent columns to the sales temp table; it is
                    // handed to the condition and content checks below.
                    string sql = @"
                        ALTER TABLE [{0}] ADD _IsCondition INTEGER;
                        ALTER TABLE [{0}] ADD _IsContent INTEGER;
                    ";
                    cmd.CommandText = string.Format(sql, templateSales);
                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Adds helper columns to the sales temp table. Both this ALTER batch and the
                    // UPDATE that follows must run before the promotion loop.
                    string sql = @"ALTER TABLE [{0}] ADD _IsSPromoExSpType3 INT;
                        ALTER TABLE [{0}] ADD _Amount1 NUMERIC;
                        ALTER TABLE [{0}] ADD _Amount2 NUMERIC;
                        ALTER TABLE [{0}] ADD _Amount3 NUMERIC;
                        ALTER TABLE [{0}] ADD _AutoID INT;
                    ";
                    cmd.CommandText = string.Format(sql, templateSales);
                    cmd.ExecuteNonQuery();


                    sql = "";
                    // Stores a snapshot of each line before any promotion runs: _AutoID is the
                    // SQLite ROWID, _Amount1 the original Amount, _Amount2 UnitPrice × Quantity,
                    // and _Amount3 RetailPrice × Quantity. Example: UnitPrice 5 and Quantity 3
                    // give _Amount2 = 15.
                    sql += "UPDATE [{0}] SET _AutoID = ROWID";
                    sql += "     ,_Amount1 = Amount";
                    sql += "     ,_Amount2 = UnitPrice*Quantity";
                    sql += "     ,_Amount3 = RetailPrice*Quantity";
                    cmd.CommandText = string.Format(sql, templateSales);
                    cmd.ExecuteNonQuery();
                }


                #region 加载扩展的类
                // Resolved by assembly-qualified name; Type.GetType returns null when the plugin
                // assembly cannot be loaded, and the code then falls back to the built-in checks.
                Type _SPromoExType = Type.GetType("Dorvitec.LocalBusiness.Plugin.SPromoEx,Dorvitec.LocalBusiness.Plugin");
                #endregion


                // Each candidate passes through the checks in a fixed order: VIP, customer,
                // condition goods, content goods, preparation, per-type check, plugin extension.
                // The first failure marks the row Deleted and moves to the next promotion.
                foreach (DataRow row in dtPromo.Rows)
                {
                    var spromoID = (string)row["SPromoID"];
                    var spromoType = ConvertService.ConvertToInt(row["SPromoTypeID"]);
                    var spDateType = ConvertService.ConvertToInt(row["SpDateType"]);

                    //验证VIP
                    if (!CheckVip(spromoID, vip))
                    {
                        // Rows deleted here stay in the table until AcceptChanges, but as Deleted
                        // they drop out of the DataView filter and the overlap loops that follow.
                        row.Delete();
                        continue;
                    }

                    //验证顾客条件
                    bool checkCustomer = false;
                    #region 如果原本的类有相应的函数,就加载,否则就默认加载基础的

                    // If the plugin has a public method named CheckCustomer plus the type number
                    // (for example CheckCustomer5), its result decides the customer test.
                    // Otherwise, or when no plugin type exists, the built-in CheckCustomer is
                    // used.
                    bool Resultcustomer = _SPromoExType != null;
                    if (Resultcustomer)
                    {
                        // A new plugin instance is created for each promotion in the loop.
                        var SPromoExInstance = Activator.CreateInstance(_SPromoExType);
                        if (SPromoExInstance != null)
                        {
                            var methodInfocustomer = _SPromoExType.GetMethod(string.Format("CheckCustomer{0}", spromoType));
                            Resultcustomer = methodInfocustomer != null;
                            if (Resultcustomer)
                            {
                                checkCustomer = (bool)methodInfocustomer.Invoke(SPromoExInstance, new object[] { spromoID, customerID });
                            }
                        }
                    }
                    if (!Resultcustomer)
                    {
                        checkCustomer = CheckCustomer(spromoID, customerID);
                    }
                    #endregion
                    if (!checkCustomer)
                    {
                        row.Delete();
                        continue;
                    }

                    //指定条件的商品成立
                    //  存在两种情况(完全符合/部分符合)
                    //      部分符合 => 当前符合数 >= 约定符合数
                    //      完全符合 => 当前符合数 = 约定符合数 && 非约定的商品=0
                    var IsConditionAll = false;              //在指定条件的商品必须全部符合时为真
                    // The counts and flags returned through the out parameters are not used for a
                    // decision here; they are passed on to PrepareExecSPromoEx.
                    var _IsConditionAll = 0;                 //约定数
                    var dtDecoded = new List<string>();      //已判定的商品免判
                    // The dtDecoded list is passed by ref, so goods that CheckConditionGoods has
                    // already judged come back in it. That list also goes to PrepareExecSPromoEx.
                    var checkCondition = CheckConditionGoods(factory, connection, spromoID, templateSales, ref dtDecoded, out _IsConditionAll, out IsConditionAll);
                    if (!checkCondition)
                    {
                        row.Delete();
                        continue;
                    }

                    //指定内容的商品成立
                    var IsContentAll = false;              //在指定内容的商品必须全部符合时为真
                    var _IsContentAll = 0;                 //约定数
                    var dtDecoded1 = new List<string>();      //已判定的商品免判
                    // Content goods are checked with a separate decoded list. A promotion must
                    // satisfy both the condition check and the content check to continue.
                    var checkContent = CheckContentGoods(factory, connection, spromoID, templateSales, ref dtDecoded1, out _IsContentAll, out IsContentAll);
                    if (!checkContent)
                    {
                        row.Delete();
                        continue;
                    }

                    // Runs before the per-type check, with the results of both goods checks,
                    // against the same sales temp table that the per-type check then reads.
                    PrepareExecSPromoEx(factory, connection, spromoID, templateSales, vip, IsConditionAll, IsContentAll, _IsConditionAll, _IsContentAll, dtDecoded, dtDecoded1);

                    //验证活动列表--开始--以下各自实现即可

                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = string.Format(@"SELECT * FROM [{0}]", templateSales);
                        var da = factory.CreateDataAdapter();
                        da.SelectCommand = cmd;

                        var ds = new DataSet();
                        da.Fill(ds);
                        var tmpDt = ds.Tables[0];
                    }

                    // Dispatches to the checker class of each known type; type 24 is also given
                    // the original detail table. Type numbers without a case, such as 7 or 18, go
                    // to the default branch.
                    switch (spromoType)
                    {
                        case 1: if (!SPromoEx1.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 2: if (!SPromoEx2.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 3: if (!SPromoEx3.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 4: if (!SPromoEx4.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 5: if (!SPromoEx5.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 6: if (!SPromoEx6.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 8: if (!SPromoEx8.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 9: if (!SPromoEx9.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 10: if (!SPromoEx10.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 11: if (!SPromoEx11.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 12: if (!SPromoEx12.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 13: if (!SPromoEx13.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 14: if (!SPromoEx14.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 15: if (!SPromoEx15.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 16: if (!SPromoEx16.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 17: if (!SPromoEx17.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 19: if (!SPromoEx19.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 20: if (!SPromoEx20.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 21: if (!SPromoEx21.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 22: if (!SPromoEx22.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 23: if (!SPromoEx23.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        case 24: if (!SPromoEx24.CheckSPromoEx(factory, connection, spromoID, templateSales, vip, dtDetail)) { row.Delete(); continue; } break;
                        case 25: if (!SPromoEx25.CheckSPromoEx(factory, connection, spromoID, templateSales, vip)) { row.Delete(); continue; } break;
                        default:
                            //否则判断是不是有新的扩展方法
                            #region 除此予以下的编号之外,其他编号需要添加接收函数
                            bool _Result = false;
                            // For a type without a built-in checker, the plugin must define
                            // CheckSPromoEx plus the type number. If the plugin type or method is
                            // missing, _Result stays false and the promotion is removed.
                            var pluginType = Type.GetType("Dorvitec.LocalBusiness.Plugin.SPromoEx,Dorvitec.LocalBusiness.Plugin");
                            if (pluginType != null)
                            {
                                var SPromoExInstance = Activator.CreateInstance(pluginType);
                                if (SPromoExInstance != null)
                                {
                                    var methodInfo = pluginType.GetMethod(string.Format("CheckSPromoEx{0}", spromoType));
                                    if (methodInfo != null)
                                    {
                                        _Result = (bool)methodInfo.Invoke(SPromoExInstance, new object[] { factory, connection, spromoID, templateSales, vip });

                                    }
                                }
                            }
                            if (!_Result)
                            {
                                row.Delete();
                                continue;
                            }
                            #endregion
                            break;
                    }




                    #region  验证特价扩展

                    // After a promotion passes its type check, an optional plugin method
                    // CheckSPromoExExtend plus the type number can still reject it. If that method
                    // is absent, the promotion stays.
                    var SPromoExType = Type.GetType("Dorvitec.LocalBusiness.Plugin.SPromoEx,Dorvitec.LocalBusiness.Plugin");
                    if (SPromoExType != null)
                    {
                        var SPromoExInstance = Activator.CreateInstance(SPromoExType);
                        if (SPromoExInstance != null)
                        {
                            var methodInfo = SPromoExType.GetMethod(string.Format("CheckSPromoExExtend{0}", spromoType));
                            if (methodInfo != null)
                            {
                                var bl = (bool) methodInfo.Invoke(SPromoExInstance, new object[] {factory, connection, spromoID, templateSales, vip});

                                if(!bl)row.Delete();
                            }
                        }
                    }
                    #endregion





                    //验证活动列表--结束
                }


                //多个促销价活动只保留排序最前的一个
                if (ConvertService.ConvertToBool((new OptionsBusiness()).GetValue("SPromoEx2UseLast")))
                {
                    // When the SPromoEx2UseLast option is true, only the first surviving type 2
                    // promotion in Priority ascending, SPromoID descending order is kept. Example:
                    // IDs A (priority 1), B (priority 1) and C (priority 3) sort as B, A, C, and
                    // only B remains.
                    DataView dv = new DataView(dtPromo);
                    dv.RowFilter = "SPromoTypeID=2";
                    dv.Sort = "Priority ASC,SPromoID DESC";
                    int i = dv.Count;
                    // Deleting from the last view row down to index 1 leaves the earlier indexes
                    // in place while rows drop out of the view; index 0 is never deleted.
                    for (int n = i - 1; n > 0; n--)
                    {
                        dv[n].Delete();
                    }
                }

                //除去不符合重叠选项的活动
                dtPromo.Columns.Remove("SpDateType");
                // Removes SpDateType so this result has the same columns as the empty-detail
                // result. AcceptChanges then purges every row deleted above, so the loops below
                // see only surviving promotions.
                dtPromo.AcceptChanges();
                foreach (DataRow row in dtPromo.Rows)
                {
                    // SameID starts as the empty string from the insert. Here each row first gets
                    // its own ID, and the overlap partners are appended after it.
                    string spid = (string)row["SPromoID"];
                    string sameID = (string)row["SameID"];
                    if (!sameID.Contains(spid))
                    {
                        if (string.IsNullOrEmpty(sameID)) row["SameID"] = spid;
                        else
                        {
                            row["SameID"] = spid + "," + sameID;
                        }
                    }

                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        // For each overlap partner that is still in the list, the partner's ID is
                        // appended to this row and this row's ID is appended to the partner.
                        // Example: with P1 listing P2 and P1 before P2, P1 ends as "P1,P2"; P2
                        // first gets "P1" and then, on its own turn, becomes "P2,P1".
                        cmd.CommandText = @"SELECT SPromoID,OverlapSPromoID FROM SPromoExOverlap WHERE SPromoID=?";
                        DbParameter paramSPromoID = factory.CreateParameter();
                        paramSPromoID.Value = spid;
                        cmd.Parameters.Add(paramSPromoID);

                        DbDataAdapter da = factory.CreateDataAdapter();
                        da.SelectCommand = cmd;
                        DataSet ds = new DataSet();
                        da.Fill(ds);

                        DataTable dtOverlap = ds.Tables[0];
                        foreach (DataRow r in dtOverlap.Rows)
                        {
                            string ospid = (string)r["OverlapSPromoID"];
                            // Partners that were filtered out earlier are ignored, so SameID
                            // refers only to promotions in the returned table.
                            if (dtPromo.AsEnumerable().Any(x => x.Field<string>("SPromoID") == ospid))
                            {
                                string temp = ConvertService.ConvertToString(row["SameID"]);
                                if (!temp.Contains(ospid)) row["SameID"] = temp + "," + ospid;

                                var dr = dtPromo.AsEnumerable().Where(x => x.Field<string>("SPromoID") == ospid);
                                foreach (var item in dr)
                                {
                                    string temp1 = ConvertService.ConvertToString(item["SameID"]);
                                    if (string.IsNullOrEmpty(temp1))
                                    {
                                        item["SameID"] = spid;
                                    }
                                    else
                                    {
                                        item["SameID"] = temp1 + "," + spid;
                                    }
                                }
                            }
                        }
                    }
                }

                foreach (DataRow row in dtPromo.Rows)
                {
                    var spromoID = (string)row["SPromoID"];

                    using (DbCommand cmd = connection.CreateCommand())
                    {

                        // IsManual is set for every surviving row, to 1 when the IsManual property
                        // reads as true and to 0 otherwise.
                        cmd.CommandText = "SELECT Value FROM SpromoExProp WHERE SPromoID=? AND Name='IsManual'";
                        DbParameter paramSPromoID = factory.CreateParameter();
                        paramSPromoID.Value = spromoID;
                        cmd.Parameters.Add(paramSPromoID);
                        if (ConvertService.ConvertToBool(cmd.ExecuteScalar()))
                            row["IsManual"] = 1;
                        else
                            row["IsManual"] = 0;

                    }

                    using (DbCommand cmd = connection.CreateCommand())
                    {

                        // An OverlayAll promotion is appended to every row's SameID that does not
                        // yet contain it, so it can combine with all the others. Example: a row
                        // with "P2,P1" becomes "P2,P1,P3" when P3 has OverlayAll.
                        cmd.CommandText = "SELECT Value FROM SpromoExProp WHERE SPromoID=? AND Name='OverlayAll'";
                        DbParameter paramSPromoID = factory.CreateParameter();
                        paramSPromoID.Value = spromoID;
                        cmd.Parameters.Add(paramSPromoID);
                        if (ConvertService.ConvertToBool(cmd.ExecuteScalar()))
                        {
                            foreach (DataRow r in dtPromo.Rows)
                            {
                                var temp = ConvertService.ConvertToString(r["SameID"]);
                                if (!temp.Contains(spromoID)) r["SameID"] = temp + "," + spromoID;
                            }
                        }

                    }


                }

                // Accepts the SameID and IsManual edits, so the caller receives rows with no
                // pending changes.
                dtPromo.AcceptChanges();

                OptionsBusiness bll = new OptionsBusiness();
                // With the SpromoOverlapOnlyHighest option set to "1", overlaps are reduced so
                // that each promotion type keeps a single combinable entry.
                if (bll.GetValue("SpromoOverlapOnlyHighest").Equals("1"))
                {
                    var r = FilterOnlyHighest(dtPromo);
                    dtPromo = r;
                }

                return dtPromo;
            }


        }


        /// <summary>
        /// 只需要最高优惠
        /// </summary>
        /// <param name="dtList"></param>
        /// <returns></returns>
        private static DataTable FilterOnlyHighest(DataTable dtList)
        {
            // Works on a copy. Walking rows in table order, which is Priority order from the
            // caller, the first row of each SPromoTypeID that has a non-empty SameID keeps it.
            // Each later row of the same type has its SameID cleared and its ID recorded. Every
            // recorded ID is then cut out of the other rows' SameID lists.
            List<string> ids = new List<string>();
            List<int> ssts = new List<int>();

            // SN and Selected are temporary columns on the copy; both are removed before
            // returning, so the result has the same columns as the input.
            DataTable tbl = dtList.Copy();
            tbl.Columns.Add("SN", typeof(int));
            tbl.Columns.Add("Selected", typeof(bool));
            var i = 1;
            foreach (DataRow var in tbl.Rows)
            {
                var["SN"] = i;
                var["Selected"] = false;
                // Rows with an empty SameID are skipped entirely and do not claim their type. In
                // the caller's path every row already holds at least its own ID.
                if (!string.IsNullOrEmpty((var["SameID"].ToString())))
                {

                    if (!ssts.Contains(Convert.ToInt16(var["SPromoTypeID"])))
                    {
                        ssts.Add(Convert.ToInt16(var["SPromoTypeID"]));
                        var["Selected"] = true;
                    }
                    else
                    {
                        // Example: for two type 2 rows P1 then P3, P3 is recorded and its SameID
                        // is cleared, and P1's later reaches the second loop.
                        ids.Add(var["SpromoID"].ToString());
                        var["SameID"] = "";
                    }

                }
                i += 1;
            }

            foreach (string id in ids)
            {
                // Finds rows whose SameID contains the recorded ID and removes ",id" from them.
                // Example: "P1,P3" with id P3 becomes "P1".
                DataRow[] vars = tbl.Select(string.Format("SameID LIKE '%{0}%'", id));
                foreach (var item in vars)
                {
                    item["SameID"] = item["SameID"].ToString().Replace("," + id, "").Replace(",,", "");
                }
            }

            tbl.Columns.Remove(tbl.Columns["SN"]);
            tbl.Columns.Remove(tbl.Columns["Selected"]);

            return tbl;
        }
    }
}
