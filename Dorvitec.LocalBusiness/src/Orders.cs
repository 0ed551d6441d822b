/*
 * Stores and reads orders in a SQLite database, with each order spread over three tables: an
 * Orders header row, OrderGoods lines and OrderDetail rows. Each method here that queries directly
 * opens its own connection from Common's provider factory and the Common.DataBaseName file, so no
 * connection or state is carried between calls. Reads fill DataTables through a data adapter, and
 * the detail readers unpack the comma-separated Data column into numbered columns S1..Sn.
 * WriteOrder(DataSet) packs those columns back into Data, deletes the order's old rows, loads the
 * new rows into TEMP copies of the tables, copies them into the real tables and commits.
 * UpdateTable uses the same CREATE TABLE templates to create the real tables when they are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Torvoza.Core;
using System.Data.Common;
using System.Data.SQLite;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Instance methods hold no fields, so a new Orders can be created per call; only the constants
    /// below are shared, and they belong to the type.
    /// </summary>
    public class Orders
    {
        /// <summary>
        /// Put in front of the table names when WriteOrder formats the CREATE TABLE templates as
        /// TEMP tables, so tmp_Orders, tmp_OrderGoods and tmp_OrderDetail never clash with the real
        /// tables of the same schema.
        /// </summary>
        private const string TempTablePrefix = "tmp_";

        /// <summary>
        /// Bundles one order into a DataSet of three tables named Orders, OrderGoods and
        /// OrderDetail, which are the names WriteOrder(DataSet) looks up.
        /// </summary>
        public System.Data.DataSet SelectByID(string orderID)
        {
            DataSet res = new DataSet();
            // Copied because the table returned by GetOrder still belongs to the DataSet that
            // filled it, and a DataTable cannot be added to a second DataSet.
            DataTable tableOrders= GetOrder(orderID).Copy();
            tableOrders.TableName = "Orders";
            res.Tables.Add(tableOrders);

            DataTable tableOrderGoods = GetOrderGoods(orderID).Copy();
            tableOrderGoods.TableName = "OrderGoods";
            res.Tables.Add(tableOrderGoods);

            // The int-typed S1..Sn unpacking is used here, so the OrderDetail table has the layout
            // that WriteOrder(DataSet) packs back into Data.
            DataTable tableOrderDetail = GetOrderDetailByorderId(orderID).Copy();
            tableOrderDetail.TableName = "OrderDetail";
            res.Tables.Add(tableOrderDetail);

            return res;
        }

        /// <summary>
        /// Removes the order's rows from all three tables by way of DeleteOrder.
        /// </summary>
        public void DeleteByID(string orderId)
        {
            DeleteOrder(orderId);
        }

        /// <summary>
        /// Marks the order as posted by the given user on the given date by way of PostOrder.
        /// </summary>
        public void Post(string orderId,string user,DateTime date)
        {
            PostOrder(orderId, user, date);
        }

        /// <summary>
        /// Replaces one order with the contents of dsOrder. dsOrder must hold an Orders table, and
        /// its OrderDetail table must carry columns S1 to Sn, where n is DictSizeBusiness's maximum
        /// size count. The OrderID of the first Orders row decides which existing rows are deleted
        /// before the new ones are written.
        /// </summary>
        public void WriteOrder(DataSet dsOrder)
        {
            // Rows[0] is read below for the order ID, so an empty Orders table makes the method
            // return without touching the database.
            if (dsOrder.Tables["Orders"].Rows.Count < 1)
            {
                return;
            }

            #region 删除原先自动生成的S1,S2等字段

            // n, the number of size columns that the detail readers add and that this method joins
            // back into a single Data string.
            int colMaxCount = new DictSizeBusiness().GetMaxSizeCount();

            // A copy is changed so the caller's OrderDetail table keeps its S columns; this packed
            // copy, not the original, is what is written to tmp_OrderDetail.
            DataTable tableOrderDetail = dsOrder.Tables["OrderDetail"].Copy();
            tableOrderDetail.Columns.Add("Data");

            StringBuilder sb = new StringBuilder();
            // For each row the S values are joined with commas in column order, and a null or
            // DBNull value counts as 0. With n = 3 and S1=2, S2 empty and S3=5, Data becomes
            // "2,0,5".
            foreach (DataRow row in tableOrderDetail.Rows)
            {
                // Reset for each row because one builder is reused for every row and later for the
                // SQL text.
                sb.Length = 0;
                for (int i = 1; i <= colMaxCount; i++)
                {
                    // A missing S column throws here, so the incoming table must carry all n
                    // columns.
                    object val = row["S" + i.ToString()];
                    if (val == DBNull.Value || val == null) 
                        val = 0;
                    sb.AppendFormat(",{0}", val);
                 
                }
                // Every value is written with a leading comma, so the first character is dropped.
                // With n = 0 the builder stays empty and Data becomes an empty string.
                if(sb.Length >0)
                    sb.Remove(0, 1);
                row["Data"] = sb.ToString();
            }
            // The S columns are removed once packed, so the copy carries Data in their place.
            for (int i = 1; i <= colMaxCount; i++)
            {
                tableOrderDetail.Columns.Remove("S" + i.ToString());
            }

            #endregion

            // Read as text from the first header row. Every delete below trims it and upper-cases
            // it, which matches the UPPER(RTRIM(OrderID)) form used to compare the stored IDs.
            string orderId = dsOrder.Tables["Orders"].Rows[0]["OrderID"].ToString();

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                // A SQLite connection string naming the database file in Common.DataBaseName;
                // every method that connects builds the same string.
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                // The deletes, the temp-table loads and the final inserts share one transaction
                // that is committed only at the end. An exception before Commit leaves the using
                // block, and the transaction is disposed without being committed.
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        #region 删除表单前先删除先其关联数据

                        // The order's existing header, goods and detail rows are removed first, so
                        // the inserts below replace them rather than duplicate them or collide
                        // with the OrderID primary key.
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [Orders]");
                        sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=?;");
                        // The query uses a positional ? placeholder, so the parameter needs no
                        // name.
                        DbParameter delOrdersParam = factory.CreateParameter();
                        delOrdersParam.Value = orderId.Trim().ToUpper();
                        cmd.Parameters.Add(delOrdersParam);
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [OrderGoods]");
                        sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=?;");
                        DbParameter delOrderGoodsParam = factory.CreateParameter();
                        delOrderGoodsParam.Value = orderId.Trim().ToUpper();
                        cmd.Parameters.Add(delOrderGoodsParam);
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [OrderDetail]");
                        sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=?;");
                        DbParameter delOrderDetailParam = factory.CreateParameter();
                        delOrderDetailParam.Value = orderId.Trim().ToUpper();
                        cmd.Parameters.Add(delOrderDetailParam);
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        #endregion

                        #region 创建临时表，并从Web表单向其导入数据,这一步主要是为了发生异常时回滚

                        // Builds tmp_Orders from the OrderTable template: {0} becomes TEMP, {1}
                        // the tmp_ prefix and {2} empty, giving CREATE TEMP TABLE [tmp_Orders]
                        // with the real table's columns.
                        cmd.CommandText = string.Format(OrderTable, "TEMP", TempTablePrefix, "");
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);

                        // Same substitution for tmp_OrderGoods. Because it shares the real table's
                        // column list, SELECT * can copy it back unchanged below.
                        cmd.CommandText = string.Format(OrderGoodsTable, "TEMP", TempTablePrefix, "");
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);

                        // tmp_OrderDetail keeps the AUTOINCREMENT AutoID column. The final insert
                        // leaves that column out, so the real table assigns its own IDs.
                        cmd.CommandText = string.Format(OrderDetailTable, "TEMP", TempTablePrefix, "");
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);

                        // Each table that dsOrder supplies is passed to Common.UpdateData with the
                        // temp table's name and the open connection. Tables missing from dsOrder
                        // are skipped here and again in the insert step.
                        if(dsOrder.Tables.Contains("Orders"))
                            Common.UpdateData(factory, conn, TempTablePrefix + "Orders", dsOrder.Tables["Orders"]);

                        if(dsOrder.Tables.Contains("OrderGoods"))
                            Common.UpdateData(factory, conn, TempTablePrefix + "OrderGoods", dsOrder.Tables["OrderGoods"]);
                        
                        // The packed copy with Data, not the caller's table with S columns, is the
                        // one written.
                        if(dsOrder.Tables.Contains("OrderDetail"))
                            Common.UpdateData(factory, conn, TempTablePrefix + "OrderDetail", tableOrderDetail);

                        #endregion

                        #region 临时表测试成功,再写数据回原表(临时表测试实际上是测试数据正确性)

                        // The INSERT ... SELECT statements are joined into one command text and
                        // run with a single ExecuteNonQuery, which copies the temp rows into the
                        // real tables.
                        sb.Length = 0;
                        if( dsOrder.Tables.Contains("Orders"))
                            sb.AppendLine(string.Format("INSERT INTO [Orders] SELECT * FROM [{0}Orders];", TempTablePrefix));
                        if(dsOrder.Tables.Contains("OrderGoods"))
                            sb.AppendLine(string.Format("INSERT INTO [OrderGoods] SELECT * FROM [{0}OrderGoods];", TempTablePrefix));
                        // OrderDetail is copied by named columns without AutoID, so the real table
                        // gives the new detail rows fresh AutoID values.
                        if(dsOrder.Tables.Contains("OrderDetail"))
                            sb.AppendLine(string.Format("INSERT INTO [OrderDetail](OrderID,OrderGoodsID,ColorID,Long,Data) SELECT OrderID,OrderGoodsID,ColorID,Long,Data FROM [{0}OrderDetail];", TempTablePrefix));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        #endregion
                    }

                    // Reached only when every statement above has succeeded.
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Marks an order as dealt by setting Dealed to 1 on its header row. That removes the order
        /// from the to-deal lists and counts and makes it a candidate for DeleteDealedOrder.
        /// </summary>
        public void DealOrder(string orderId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                bool deleteOrder = false;

                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        int paramCount;
                        // The delete text has three ? markers and the update text one. paramCount
                        // tells the loop below how many copies of the ID to bind, one per marker.
                        if (deleteOrder)
                        {
                            sb.AppendLine("DELETE FROM [Orders]");
                            sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=UPPER(?);");

                            sb.AppendLine("DELETE FROM [OrderGoods]");
                            sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=UPPER(?);");

                            sb.AppendLine("DELETE FROM [OrderDetail]");
                            sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=UPPER(?);");
                            paramCount = 3;
                        }
                        else
                        {
                            sb.AppendLine("UPDATE [Orders] SET [Dealed]=1");
                            sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=UPPER(?);");
                            paramCount = 1;
                        }

                        for (int i = 0; i < paramCount; i++)
                        {
                            DbParameter param = factory.CreateParameter();
                            // Only trimmed here; the SQL wraps the placeholder in UPPER, so case
                            // still does not affect the match.
                            param.Value = orderId.Trim();
                            cmd.Parameters.Add(param);
                        }
                        
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }

                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Sets Manual_ID on the header row of the given order. The ID is trimmed and upper-cased
        /// first, so the match ignores case and trailing spaces. The single UPDATE runs without a
        /// transaction, and an ID with no match changes nothing and raises no error.
        /// </summary>
        public void WriteOrder(string orderId, string Manual_ID)
        {
            orderId = orderId.Trim().ToUpper();

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Positional parameters bind in the order they are added, so Manual_ID must
                    // come first and OrderID second, matching the order of the ? markers.
                    DbParameter manualIdParam = factory.CreateParameter();
                    manualIdParam.Value = Manual_ID;
                    cmd.Parameters.Add(manualIdParam);

                    DbParameter orderIdParam = factory.CreateParameter();
                    orderIdParam.Value = orderId;
                    cmd.Parameters.Add(orderIdParam);

                    StringBuilder sb = new StringBuilder();
                    sb.Append("UPDATE [Orders] SET Manual_ID=?");
                    sb.AppendLine();
                    sb.Append("WHERE UPPER(RTRIM(OrderID))=?");
                    cmd.CommandText = sb.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 取得待处理单列表
        /// </summary>
        public DataTable GetToDealOrderList()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Dealed IS NULL is tested separately because for a NULL Dealed, Dealed <> 1
                    // is unknown rather than true, and never-dealt orders would be dropped.
                    cmd.CommandText = "SELECT * FROM [Orders] WHERE Dealed IS NULL OR Dealed <> 1";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    // Fill puts the result in the DataSet's first table; that table is returned
                    // and the DataSet is discarded.
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得指定客户的待处理单列表
        /// </summary>
        public DataTable GetToDealOrderList(string customerId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    cmd.Parameters.Add(param);

                    // The stored Customer_ID is right-trimmed in SQL but the argument is bound as
                    // given, so an argument with trailing spaces matches nothing.
                    cmd.CommandText = "SELECT * FROM [Orders] WHERE (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
        /// <summary>
        /// 取得待处理单数
        /// </summary>
        public int GetToDealOrderListCount()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM [Orders] WHERE Dealed IS NULL OR Dealed <> 1";

                    int count = 0;
                    // COUNT(*) returns a single row. Its value is converted through its text, and
                    // a failed parse leaves count at 0.
                    object obj = cmd.ExecuteScalar();
                    int.TryParse(obj.ToString(), out count);
                    return count;
                }
            }
        }

       /// <summary>
       /// 指定客户的,取得待处理单数
       /// </summary>
        public int GetToDealOrderListCount(string customerId)
        {
            // Unlike the list variant, this count trims the argument, so trailing spaces on either
            // side do not stop a match.
            customerId = customerId.Trim();

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    cmd.Parameters.Add(param);

                    cmd.CommandText = "SELECT COUNT(*) FROM [Orders] WHERE (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=?";

                    int count = 0;
                    object obj = cmd.ExecuteScalar();
                    int.TryParse(obj.ToString(), out count);
                    return count;
                }
            }
        }

        /// <summary>
        /// Returns the header row whether or not the order has been dealt.
        /// </summary>
        public DataTable GetOrder(string orderId)
        {
            return GetOrder(orderId, false);
        }

        public DataTable GetOrder(string orderId, bool excludeDealed)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = orderId.Trim().ToUpper();
                    cmd.Parameters.Add(param);

                    // The LEFT JOIN keeps the order when no customer matches, with CustomerAbv and
                    // CustomerName null. OperatorName and PostUserName are constant empty strings
                    // that only give the result those columns.
                    cmd.CommandText = @"SELECT a.*,ct.Abbrev CustomerAbv,ct.Customer_na CustomerName,'' OperatorName,'' PostUserName
                        FROM [Orders] a 
                            LEFT JOIN Customer ct ON a.Customer_ID=ct.Customer_ID
                        WHERE UPPER(RTRIM(a.orderId))=?";
                    // With excludeDealed true, an order whose Dealed is 1 gives an empty table.
                    if (excludeDealed)
                        cmd.CommandText += " AND (a.Dealed IS NULL OR a.Dealed <> 1)";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Returns the goods lines of an order joined with Goods, adding name, pattern, item, size
        /// class and three prices. DpPrice comes from UnitPrice, and DpPriceByBatch and
        /// DpPriceByRetail come from Goods columns chosen per customer.
        /// </summary>
        public DataTable GetOrderGoods(string orderId)
        {
            orderId = orderId.Trim().ToUpper();
            // Both price columns default to UnitPrice, which stays in use when the order has no
            // header row and therefore no customer.
            string priceField = "UnitPrice";
            string balancePriceField = "UnitPrice";
            // The order's customer is looked up first. The ID is embedded as a SQL literal with
            // its single quotes doubled, and only the first returned row is used.
            DataTable tableCustomerIds = GenericBusiness.GetTableData("Orders", "Customer_ID", " AND UPPER(RTRIM(OrderID))='" + orderId.Replace("'", "''") + "'");
            string customerId = string.Empty;
            if (tableCustomerIds.Rows.Count >= 1)
            {
                customerId = tableCustomerIds.Rows[0][0].ToString();
                // CustomerBusiness names the Goods columns that hold this customer's retail and
                // batch prices. The names are pasted into the SELECT text because column names
                // cannot be bound as parameters.
                priceField = new CustomerBusiness().GetDpPriceFieldNameByCustomer(customerId);
                balancePriceField = new CustomerBusiness().GetBalanceDpPriceFieldNameByCustomer(customerId);
            }

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = orderId.Trim().ToUpper();
                    cmd.Parameters.Add(param);
                    // With the defaults, g.UnitPrice is selected three times under the aliases
                    // DpPrice, DpPriceByBatch and DpPriceByRetail. The LEFT JOIN keeps goods lines
                    // whose Goods_No is absent from Goods, with the goods columns null.
                    cmd.CommandText = @"SELECT a.*,g.Goods_Name,g.UnitPrice DpPrice,g.Pattern, g.Item,g." + balancePriceField + " DpPriceByBatch,g." + priceField + " DpPriceByRetail,g.Size_Class " +
                        "FROM [OrderGoods] a " +
                        " LEFT JOIN Goods g ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(g.Goods_No)) " +
                        "WHERE UPPER(RTRIM(a.orderId))=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Returns the detail rows of a single goods line, with the color name from vGoodsColor and
        /// the Data text unpacked into string columns S1..Sn.
        /// </summary>
        public DataTable GetOrderDetail(string OrderGoodsId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = OrderGoodsId;
                    cmd.Parameters.Add(param);
                    // The INNER JOIN drops detail rows that have no goods line. The color is
                    // matched on both goods number and color ID, ignoring case and trailing
                    // spaces, while OrderGoodsID itself is compared exactly.
                    cmd.CommandText = "SELECT b.*,clr.Color " +
                        "FROM [OrderDetail] b " +
                        "INNER JOIN OrderGoods a ON a.OrderGoodsID=b.OrderGoodsID " +
                        "LEFT JOIN vGoodsColor clr ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(clr.Goods_No)) AND UPPER(RTRIM(b.ColorId))=UPPER(RTRIM(clr.ColorID)) " +
                        "WHERE b.OrderGoodsID=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    #region 处理Data字段

                    int colMaxCount = new DictSizeBusiness().GetMaxSizeCount();
                    DataTable tableOrderDetail = ds.Tables[0].Copy();
                    // These columns are added without a type, so the S values stay strings, unlike
                    // in GetOrderDetailByorderId, which types them as int.
                    for (int i = 1; i <= colMaxCount; i++)
                    {
                        tableOrderDetail.Columns.Add("S" + i.ToString());
                    }
                    
                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow row in tableOrderDetail.Rows)
                    {
                        object obj = row["Data"];
                        // A null Data leaves every S column of that row null.
                        if (obj == DBNull.Value || obj == null)
                        {
                            continue;
                        }
                        // The i-th comma-separated piece goes into Si: Data "2,0,5" gives S1="2",
                        // S2="0" and S3="5". A Data value with more pieces than n throws when it
                        // reaches the missing column.
                        string[] pcss = obj.ToString().Split(',');
                        for (int i = 1; i <= pcss.Length; i++)
                        {
                            row["S" + i.ToString()] = pcss[i - 1];
                        }
                    }
                    // Marks the unpacked values as unchanged, so the returned rows carry no
                    // pending modifications.
                    tableOrderDetail.AcceptChanges();

                    // Data is dropped after unpacking, so S1..Sn are the only form of the
                    // quantities in the result.
                    tableOrderDetail.Columns.Remove("Data");
                    #endregion

                    return tableOrderDetail;
                }
            }
        }

        /// <summary>
        /// Works like GetOrderDetail but covers every goods line of an order, matched through
        /// OrderGoods.OrderID while ignoring case and trailing spaces, and with S columns typed as
        /// int.
        /// </summary>
        public DataTable GetOrderDetailByorderId(string orderId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = orderId.Trim().ToUpper();
                    cmd.Parameters.Add(param);
                    cmd.CommandText = "SELECT b.*,clr.Color " +
                        "FROM [OrderDetail] b " +
                        "INNER JOIN OrderGoods a ON a.OrderGoodsID=b.OrderGoodsID " +
                        "LEFT JOIN vGoodsColor clr ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(clr.Goods_No)) AND UPPER(RTRIM(b.ColorId))=UPPER(RTRIM(clr.ColorID)) " +
                        "WHERE UPPER(RTRIM(a.orderId))=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    #region 处理Data字段

                    int colMaxCount = new DictSizeBusiness().GetMaxSizeCount();
                    DataTable tableOrderDetail = ds.Tables[0].Copy();
                    for (int i = 1; i <= colMaxCount; i++)
                    {
                        // Typed as int, so callers get numeric quantities; SelectByID passes this
                        // layout on to the DataSet that WriteOrder(DataSet) takes.
                        tableOrderDetail.Columns.Add("S" + i.ToString(), typeof(int));
                    }

                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow row in tableOrderDetail.Rows)
                    {
                        object obj = row["Data"];
                        if (obj == DBNull.Value || obj == null)
                        {
                            continue;
                        }
                        string[] pcss = obj.ToString().Split(',');
                        for (int i = 1; i <= pcss.Length; i++)
                        {
                            // Each piece goes through the ConvertToInt extension before it is
                            // stored in the int column.
                            row["S" + i.ToString()] = pcss[i-1].ConvertToInt();
                        }
                    }
                    tableOrderDetail.AcceptChanges();

                    tableOrderDetail.Columns.Remove("Data");
                    #endregion

                    return tableOrderDetail;
                }
            }
        }

        /// <summary>
        /// Deletes the header rows of dealt orders dated before the given day. Goods and detail
        /// rows of those orders are not touched by this statement.
        /// </summary>
        public void DeleteDealedOrder(DateTime date)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("DELETE FROM [Orders]");
                        // strftime turns Order_Date into yyyy-MM-dd text and the parameter uses
                        // the same pattern, so the text comparison follows calendar order and rows
                        // on the given day are kept. Rows whose Order_Date gives NULL from
                        // strftime compare as unknown and are not deleted.
                        sb.AppendLine("WHERE strftime('%Y-%m-%d',Order_Date)<?");
                        sb.AppendLine("AND dealed=1;");

                        DbParameter delOrderParam = factory.CreateParameter();
                        delOrderParam.Value = date.ToString("yyyy-MM-dd");
                        cmd.Parameters.Add(delOrderParam);

                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }

                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// True when at least one header row has this OrderID, compared after trimming and ignoring
        /// case.
        /// </summary>
        public bool IsExistsOrderId(string orderId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = orderId.Trim().ToUpper();
                    cmd.Parameters.Add(param);

                    cmd.CommandText = "SELECT COUNT(*) FROM [Orders] WHERE UPPER(RTRIM(OrderID))=?";

                    int count = 0;
                    object obj = cmd.ExecuteScalar();
                    // A null or DBNull result leaves count at 0, so the method returns false.
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out count);
                    }
                    return count >= 1;
                }
            }
        }

        /// <summary>
        /// Deletes the order's header, goods and detail rows in one transaction, one statement per
        /// table in that order. Each statement matches the ID after trimming and upper-casing it.
        /// </summary>
        public void DeleteOrder(string orderId)
        {
           DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("DELETE FROM [Orders]");
                        sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=?;");

                        DbParameter delOrderParam = factory.CreateParameter();
                        delOrderParam.Value = orderId.Trim().ToUpper();
                        cmd.Parameters.Add(delOrderParam);

                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        StringBuilder sbDelOrderGoods = new StringBuilder();
                        sbDelOrderGoods.AppendLine("DELETE FROM [OrderGoods]");
                        sbDelOrderGoods.AppendLine("WHERE UPPER(RTRIM(OrderID))=?;");

                        DbParameter delOrderGoodsParam = factory.CreateParameter();
                        delOrderGoodsParam.Value = orderId.Trim().ToUpper();
                        cmd.Parameters.Add(delOrderGoodsParam);

                        cmd.CommandText = sbDelOrderGoods.ToString();
                        cmd.ExecuteNonQuery();

                        StringBuilder sbDelOrderDetail = new StringBuilder();
                        sbDelOrderDetail.AppendLine("DELETE FROM [OrderDetail]");
                        sbDelOrderDetail.AppendLine("WHERE UPPER(RTRIM(OrderID))=?;");

                        DbParameter delOrderDetailParam = factory.CreateParameter();
                        delOrderDetailParam.Value = orderId.Trim().ToUpper();
                        cmd.Parameters.Add(delOrderDetailParam);

                        cmd.CommandText = sbDelOrderDetail.ToString();
                        cmd.ExecuteNonQuery();
                    }

                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 审核
        /// </summary>
        public void PostOrder(string orderId,string user,DateTime date)
        {
           // Sets Posted to 1 and records PostedDate and PostUser on the order's header row; the
           // single UPDATE runs in a transaction that is committed afterwards.
           DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("UPDATE [Orders] SET [Posted]=1,PostedDate=?,PostUser=?");
                        sb.AppendLine("WHERE UPPER(RTRIM(OrderID))=UPPER(?);");

                        DbParameter dateParam = factory.CreateParameter();
                        // The time of day is dropped and the date is stored as yyyy-MM-dd text.
                        dateParam.Value = date.Date.ToString("yyyy-MM-dd");
                        cmd.Parameters.Add(dateParam);

                        DbParameter userParam = factory.CreateParameter();
                        userParam.Value = user.Trim();
                        cmd.Parameters.Add(userParam);

                        // Bound third to match the third ? marker. The ID is only trimmed, because
                        // the SQL applies UPPER to it.
                        DbParameter orderIdParam = factory.CreateParameter();
                        orderIdParam.Value = orderId.Trim();
                        cmd.Parameters.Add(orderIdParam);

                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 取得Guid单号
        /// </summary>
        public DataTable GetGuidOrderList()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Picks rows whose right-trimmed OrderID is 36 characters long, the length of
                    // a GUID written as 32 hex digits and four hyphens; the characters themselves
                    // are not checked.
                    cmd.CommandText = "SELECT * FROM [Orders] WHERE LENGTH(RTRIM(OrderID))=36";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得指定客户的Guid单号
        /// </summary>
        public DataTable GetGuidOrderList(string customerId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    cmd.Parameters.Add(param);

                    // Adds the customer filter; as in the other customer queries, the stored
                    // Customer_ID is right-trimmed but the argument is bound as given.
                    cmd.CommandText = "SELECT * FROM [Orders] WHERE LENGTH(RTRIM(OrderID))=36 AND RTRIM(Customer_ID)=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 取得指定客户的订单列表
        /// </summary>
        public DataTable GetOrderList(string customerId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    cmd.Parameters.Add(param);

                    // Returns all of the customer's orders, dealt or not.
                    cmd.CommandText = "SELECT * FROM [Orders] WHERE RTRIM(Customer_ID)=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        #region 建表的几个常量Order/OrderGoods/OrderDetail
        /// <summary>
        /// Template for the Orders table. {0} is TEMP or empty, {1} a name prefix and {2} empty or
        /// IF NOT EXISTS, as WriteOrder and UpdateTable fill them in. OrderID is the primary key,
        /// so each ID has one header row.
        /// </summary>
        public const string OrderTable = @"CREATE {0} TABLE {2} [{1}Orders] (
            [OrderID] VARCHAR(50)  NULL PRIMARY KEY,
            [Customer_ID] VARCHAR(50)  NULL,
            [Order_Date] DATE  NULL,
            [Manual_ID] VARCHAR(50)  NULL,
            [Type] VARCHAR(50)  NULL,
            [Operator] VARCHAR(50)  NULL,
            [Remark] VARCHAR(500)  NULL,
            [Posted] BOOLEAN  NULL,
            [PostedDate] DATE  NULL,
            [PostUser] VARCHAR(50)  NULL,
            [Modi_Date] DATE  NULL,
            [Flag] BOOLEAN,
            [Mode] VARCHAR(50)  NULL,
            [Input_Date] DATE  NULL,
            [OrderType] VARCHAR(50)  NULL,
            [Input_Time] DATE  NULL,
            [IsAgent] BOOLEAN,
            [Accounts] VARCHAR(50)  NULL,
            [Bank] VARCHAR(50)  NULL,
            [Dealed] INTEGER
            )";
        /// <summary>
        /// Template for goods lines, with the same placeholders. OrderID links a line to its
        /// header, and OrderGoodsID is the key that OrderDetail refers to.
        /// </summary>
        public const string OrderGoodsTable = @"CREATE {0} TABLE {2} [{1}OrderGoods] (
            [OrderGoodsID] VARCHAR(50)  NULL PRIMARY KEY,
            [OrderID] VARCHAR(50)  NOT NULL,
            [Goods_No] VARCHAR(50)  NOT NULL,
            [Deliver_Date] DATE  NULL,
            [UnitPrice] NUMERIC  NULL,
            [Quantity] INTEGER  NULL,

            [modifydate] DATE  NULL,
            [ApplyID] VARCHAR(50)  NULL,
            [MarketGoods_No] VARCHAR(50)  NULL,
            [Purchase_ID] VARCHAR(50)  NULL,
            [AgentOrderID] VARCHAR(50)  NULL,

            [Discount] NUMERIC  NULL,
            [NotTaxPrice] NUMERIC  NULL,
            [TaxRate] NUMERIC  NULL,
            [Explain] VARCHAR(50)  NULL
            )";
        /// <summary>
        /// Template for detail rows. Data holds the comma-separated size quantities that the
        /// readers split into S columns and WriteOrder(DataSet) joins back; SQLite does not enforce
        /// the declared VARCHAR length.
        /// </summary>
        public const string OrderDetailTable = @"CREATE {0} TABLE {2} [{1}OrderDetail] (
            [AutoID] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT,
            [OrderID] VARCHAR(50)  NOT NULL,
            [OrderGoodsID] VARCHAR(50)  NOT NULL,
            [ColorID] VARCHAR(50)  NULL,
            [Long] VARCHAR(50)  NULL,
            [Data] VARCHAR(500)  NULL
            )";
        #endregion

        /// <summary>
        /// Creates the three real tables when they do not exist, formatting each template with no
        /// TEMP, no prefix and IF NOT EXISTS. Existing tables, including their columns, are left as
        /// they are, and each statement runs on its own command without a transaction.
        /// </summary>
        public static void UpdateTable()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format(OrderTable, "", "","IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format(OrderGoodsTable, "", "","IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format(OrderDetailTable, "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }

}
