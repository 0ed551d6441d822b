/*
 * Stores and reads stock-count records in a local SQLite database across three tables: a PdStock
 * header, PdStockGoods lines and PdStockDetail rows. In memory a detail row holds its size
 * quantities in columns S1..Sn, but in the database they sit in one comma-joined Data column.
 * WritePdStock packs them, and GetPdStockDetail and GetPdStockDetailByPdStockId unpack them, all
 * sized by DictSizeBusiness.GetMaxSizeCount, so that count must agree between writing and reading.
 * Each method opens its own connection from Common.NewDbProviderFactory and Common.DataBaseName,
 * and the class keeps no state between calls. Most lookups match PdStockID with UPPER(RTRIM(...))
 * against a trimmed, upper-cased argument, so case and trailing spaces do not matter.
 */
using System;
using System.Data;
using System.Text;
using Base.DAO;
using Dorvitec.Business;
using Dorvitec.Business.DataAdapter;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Every public method runs on its own freshly opened connection, so callers need no set-up and
    /// can call them in any order.
    /// </summary>
    public class PdStockBusiness
    {
        /// <summary>
        /// Inserted into CREATE {0} TABLE, so the staging tables are SQLite temporary tables, which
        /// only the creating connection can see and which are dropped when that connection closes.
        /// </summary>
        private const string TEMP = "TEMP";
        /// <summary>
        /// Prefixes the three staging table names; the final INSERT ... SELECT statements build the
        /// same names from it, so both places must use this constant.
        /// </summary>
        private const string TempTablePrefix = "jdoe_";

        /// <summary>
        /// Replaces one whole record with the rows in dsPdStock: it deletes the stored header,
        /// goods and detail rows for the ID, loads the new rows into temporary tables, then copies
        /// them into the real tables in one batch.
        /// </summary>
        public void WritePdStock(DataSet dsPdStock)
        {
            // A PdStock table must be present; when it has no rows the method returns before
            // touching the database, so any stored rows stay as they are.
            if (dsPdStock.Tables["PdStock"].Rows.Count <= 0)
                return;

            // The number of S columns packed here must match the count the detail readers use to
            // unpack the Data string.
            int maxSizeCount = new DictSizeBusiness().GetMaxSizeCount();

            #region PdStockDetail数据格式化

            //克隆PdStockDetail
            DataTable dtPdStockDetail = dsPdStock.Tables.Contains("PdStockDetail") ? dsPdStock.Tables["PdStockDetail"].Copy() : new DataTable();
            //添加Data字段
            dtPdStockDetail.Columns.Add("Data");
            //Data字段存放S1..Sn数值
            StringBuilder sbData = new StringBuilder();
            // Works on a copy, so the caller's PdStockDetail table keeps its S columns. Each row
            // must carry S1..S(maxSizeCount), because a missing column makes the row indexer
            // throw.
            foreach (DataRow row in dtPdStockDetail.Rows)
            {
                //清空
                sbData.Length = 0;
                //合并S1..Sn
                for (int i = 1; i <= maxSizeCount; i++)
                {
                    // DBNull and null become 0, so Data always holds exactly maxSizeCount parts.
                    // For example, with 3 sizes and S1=2, S2=null, S3=5, the loop builds ",2,0,5"
                    // and trimming the first comma leaves "2,0,5".
                    object temp = row["S" + i.ToString()];
                    if (temp == DBNull.Value || temp == null)
                        temp = 0;

                    sbData.AppendFormat(",{0}", temp);
                }
                //去掉最前面的逗号
                if (sbData.Length >= 1)
                    sbData.Remove(0, 1);
                //赋值
                row["Data"] = sbData.ToString();
            }
            //删除S1..Sn
            for (int i = 1; i <= maxSizeCount; i++)
            {
                // When the input has no PdStockDetail table, dtPdStockDetail is an empty table
                // holding only Data, so the removal is skipped to avoid removing columns that do
                // not exist.
                if (dsPdStock.Tables.Contains("PdStockDetail"))
                    dtPdStockDetail.Columns.Remove("S" + i.ToString());
            }

            #endregion

            // The ID comes from the first header row only, and the three DELETE statements below
            // clear every table for that one ID.
            string pdStockId = dsPdStock.Tables["PdStock"].Rows[0]["PdStockId"].ToString();

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source="+Common.DataBaseName;
                conn.Open();

               
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        #region 删除数据库中的原始数据

                        StringBuilder sb = new StringBuilder();

                        /*删除库存主表*/
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [PdStock]");
                        // Positional "?" placeholders bind to the command's parameters in the
                        // order they were added.
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=?;");
                        //参数
                        DbParameter param = factory.CreateParameter();
                        // Trimmed and upper-cased to match the UPPER(RTRIM(PdStockID)) form of the
                        // stored column, so " ab1" and "AB1 " both match a stored "AB1".
                        param.Value = pdStockId.Trim().ToUpper();
                        comm.Parameters.Add(param);
                        //语句
                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();

                        /*删除库存汇总表*/
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [PdStockGoods]");
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=?;");

                        param = factory.CreateParameter();
                        param.Value = pdStockId.Trim().ToUpper();
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();

                        /*删除库存明细表*/
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [PdStockDetail]");
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=?;");

                        param = factory.CreateParameter();
                        param.Value = pdStockId.Trim().ToUpper();
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();
                        #endregion

                        #region 创建临时表

                        //PdStock临时表
                        comm.CommandText = string.Format(@"CREATE {0} TABLE [{1}PdStock] (
            [PdStockID] VARCHAR(50)  NULL PRIMARY KEY,
            [Manual_ID] VARCHAR(50) COLLATE NOCASE  NULL,
            [Warehouse_No] VARCHAR(50) COLLATE NOCASE NULL,
            [Customer_ID] VARCHAR(50) COLLATE NOCASE NULL,
            [Type] SHORT DEFAULT '2' NULL,
            [PdStock_Date] DATE  NULL,
            [Operator] VARCHAR(50)  NULL,
            [Posted] BOOLEAN  NULL,
            [PostedDate] DATE  NULL,
            [PostUser] VARCHAR(50)  NULL,
            [PdTimes] VARCHAR(50)  NULL,
            [Input_Date] DATE  NULL,
            [Remark] VARCHAR(500)  NULL,
            [Dealed] INTEGER,
            [JiZhang] BOOLEAN,
            [JiZhangDate] DATE  NULL,
            [JiZhangOperator] VARCHAR(50)  NULL,
            [PartStocktake] INTEGER
            )", TEMP, TempTablePrefix);
                        // Column order here has to match the real PdStock table, because the copy
                        // further down uses INSERT ... SELECT * and pairs columns by position. It
                        // includes the JiZhang, JiZhangDate, JiZhangOperator and PartStocktake
                        // columns that UpdateTable adds.
                        comm.ExecuteNonQuery();

                        Thread.Sleep(1);

                        //PdStockGoods临时表
                        comm.CommandText = string.Format(@"CREATE {0} TABLE [{1}PdStockGoods] (
[PdStockGoodsID] VARCHAR(50)  NULL PRIMARY KEY,
[PdStockID] VARCHAR(50)  NOT NULL,
[Location] VARCHAR(50) COLLATE NOCASE NULL,
[Goods_No] VARCHAR(50) COLLATE NOCASE NOT NULL,
[Grade] VARCHAR(50)  NULL,
[Quantity] INTEGER  NULL,
[Explain] VARCHAR(500)  NULL
)", TEMP, TempTablePrefix);
                        // Same positional rule as the PdStock staging table: the real PdStockGoods
                        // table must list these seven columns in this order for SELECT * to line
                        // up.
                        comm.ExecuteNonQuery();

                        Thread.Sleep(1);

                        //PdStockDetail临时表
                        comm.CommandText = string.Format(@"CREATE {0} TABLE [{1}PdStockDetail] (
[AutoID] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT,
[PdStockID] VARCHAR(50)  NOT NULL,
[PdStockGoodsID] VARCHAR(50)  NOT NULL,
[ColorID] VARCHAR(50)  NULL,
[Long] VARCHAR(50)  NULL,
[Data] VARCHAR(500)  NULL
)", TEMP, TempTablePrefix);
                        // AutoID is left out of the copy into PdStockDetail further down, so the
                        // real table gives each row a new AutoID of its own.
                        comm.ExecuteNonQuery();

                        Thread.Sleep(1);
                        #endregion

                        #region 插入数据

                        // Each input table is passed to Common.UpdateData together with the name
                        // of its staging table. Detail rows go through the packed copy rather than
                        // the caller's table.
                        if (dsPdStock.Tables.Contains("PdStock"))
                            Common.UpdateData(factory, conn, TempTablePrefix + "PdStock", dsPdStock.Tables["PdStock"]);

                        if (dsPdStock.Tables.Contains("PdStockGoods"))
                            Common.UpdateData(factory, conn, TempTablePrefix + "PdStockGoods", dsPdStock.Tables["PdStockGoods"]);

                        if (dsPdStock.Tables.Contains("PdStockDetail"))
                            Common.UpdateData(factory, conn, TempTablePrefix + "PdStockDetail", dtPdStockDetail);

                        #endregion

                        #region 插入真实表

                        // All copy statements are joined into one command text and run in a single
                        // ExecuteNonQuery. A table missing from the input adds no statement, so
                        // its real table stays empty for this ID after the deletes above.
                        sb.Length = 0;

                        if (dsPdStock.Tables.Contains("PdStock"))
                            sb.AppendLine(string.Format("INSERT INTO [PdStock] SELECT * FROM [{0}PdStock];", TempTablePrefix));

                        if (dsPdStock.Tables.Contains("PdStockGoods"))
                            sb.AppendLine(string.Format("INSERT INTO [PdStockGoods] SELECT * FROM [{0}PdStockGoods];", TempTablePrefix));

                        // The column list lets the real table assign AutoID, so the staging
                        // table's AutoID values are never copied.
                        if (dsPdStock.Tables.Contains("PdStockDetail"))
                            sb.AppendLine(string.Format("INSERT INTO [PdStockDetail](PdStockID,PdStockGoodsID,ColorID,Long,Data) SELECT PdStockID,PdStockGoodsID,ColorID,Long,Data FROM [{0}PdStockDetail];", TempTablePrefix));

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();

                        #endregion
                    }
                    // Commit is reached only after every statement succeeds; an exception skips
                    // it, and the using block disposes the transaction uncommitted.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Marks one record as handled by setting Dealed to 1. Such records then drop out of the
        /// to-deal lists and counts and become eligible for DeleteDealedPdStock.
        /// </summary>
        public void DealPdStock(string pdStockId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        /*标记为已处理*/
                        sb.AppendLine("UPDATE [PdStock] SET [Dealed]=1");
                        // UPPER is applied in SQL here because the argument is only trimmed in C#.
                        // A null pdStockId throws on Trim before the database is reached.
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=UPPER(?);");

                        DbParameter param = factory.CreateParameter();
                        param.Value = pdStockId.Trim();
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Sets only Manual_ID on an existing header; no other column or table is changed, and no
        /// row is added if the ID is absent.
        /// </summary>
        public void WritePdStock(string pdStockId,string manual_Id)
        {
            pdStockId = pdStockId.Trim().ToUpper();

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    StringBuilder sb = new StringBuilder();
                    // The first placeholder binds to Manual_ID and the second to the ID, so the
                    // parameters below are added in that order.
                    sb.Append("UPDATE [PdStock] SET Manual_ID=?");
                    sb.AppendLine();
                    sb.Append("WHERE UPPER(RTRIM(PdStockID))=?");

                    DbParameter param = factory.CreateParameter();
                    // A null manual_Id is stored as an empty string rather than as NULL.
                    param.Value = manual_Id ?? string.Empty;
                    comm.Parameters.Add(param);

                    param = factory.CreateParameter();
                    param.Value = pdStockId;
                    comm.Parameters.Add(param);

                    comm.CommandText = sb.ToString();
                    comm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns every header not yet marked as handled, across all customers.
        /// </summary>
        public DataTable GetToDealPdStockList()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    // "Dealed <> 1" is NULL, not true, for a NULL Dealed, so the IS NULL branch is
                    // what brings in records that were never marked.
                    comm.CommandText = "SELECT * FROM [PdStock] WHERE Dealed IS NULL OR Dealed <> 1";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }
        /// <summary>
        /// Filters the to-deal list by customer. Trailing spaces are trimmed from the stored
        /// Customer_ID only; the argument is compared exactly as passed.
        /// </summary>
        public DataTable GetToDealPdStockList(string customerId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    comm.Parameters.Add(param);

                    // The WHERE clause has a single placeholder, which binds to the one parameter
                    // added above even though the text is set afterwards.
                    comm.CommandText = "SELECT * FROM [PdStock] WHERE (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=?";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Counts the same rows that GetToDealPdStockList() returns.
        /// </summary>
        public int GetToDealPdStockListCount()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "SELECT COUNT(*) FROM [PdStock] WHERE Dealed IS NULL OR Dealed <> 1";
                    int count = 0;
                    object temp = comm.ExecuteScalar();
                    // COUNT(*) always returns one row. If the value does not parse, TryParse
                    // leaves count at 0.
                    int.TryParse(temp.ToString(), out count);

                    return count;
                }
            }
        }
        /// <summary>
        /// Counts the same rows as GetToDealPdStockList(customerId), except that this overload
        /// trims the argument first, so " C01 " counts as "C01" here.
        /// </summary>
        public int GetToDealPdStockListCount(string customerId)
        {
            customerId =customerId.Trim();
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    comm.Parameters.Add(param);

                    comm.CommandText = "SELECT COUNT(*) FROM [PdStock] WHERE (Dealed IS NULL OR Dealed <> 1) AND RTRIM(Customer_ID)=?";

                    int count = 0;
                    object temp = comm.ExecuteScalar();
                    int.TryParse(temp.ToString(), out count);

                    return count;
                }
            }
        }

        /// <summary>
        /// Returns the header whatever its Dealed state.
        /// </summary>
        public DataTable GetPdStock(string pdStockId)
        {
            return GetPdStock(pdStockId, false);
        }
        /// <summary>
        /// Returns the header row for one ID joined with the customer's abbreviation and name. The
        /// Warehouse_Na, OperatorName and PostUserName columns are blank placeholders for the
        /// caller to fill.
        /// </summary>
        public DataTable GetPdStock(string pdStockId, bool excludeDealed)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = pdStockId.Trim().ToUpper();
                    comm.Parameters.Add(param);

                    // With a LEFT JOIN the header row is returned even when no Customer row
                    // matches; CustomerAbv and CustomerName are then DBNull.
                    comm.CommandText = @"SELECT a.*,'' Warehouse_Na,ct.Abbrev CustomerAbv,ct.Customer_na CustomerName,'' OperatorName,'' PostUserName
                        FROM [PdStock] a 
                            LEFT JOIN Customer ct ON a.Customer_ID=ct.Customer_ID
                        WHERE UPPER(RTRIM(a.PdStockID))=?";

                    if (excludeDealed)
                        comm.CommandText += " AND (a.Dealed IS NULL OR a.Dealed <> 1)";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    // Sets the three blank placeholder columns to string. ADO.NET lets a column's
                    // type change only while the table holds no data.
                    ds.Tables[0].Columns["Warehouse_Na"].DataType = typeof(string);
                    ds.Tables[0].Columns["OperatorName"].DataType = typeof(string);
                    ds.Tables[0].Columns["PostUserName"].DataType = typeof(string);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Returns the goods lines of one record joined with Goods. The price columns are chosen
        /// per customer: DpPriceByBatch uses the customer's balance price field and DpPriceByRetail
        /// the customer's unit price field.
        /// </summary>
        public DataTable GetPdStockGoods(string pdStockId)
        {
            pdStockId = pdStockId.Trim().ToUpper();

            //根据客户来取字段
            string field = "UnitPrice";
            string balanceField = "UnitPrice";
            // Looks up the header's customer with an inline filter string; doubling each single
            // quote keeps the quoted ID intact.
            DataTable dtPdStock = GenericBusiness.GetTableData("PdStock", "Customer_ID", " AND UPPER(RTRIM(PdStockID))='" + pdStockId.Replace("'", "''") + "'");
            string customerId = string.Empty;
            if (dtPdStock.Rows.Count >= 1)
            {
                // Without a header row both price fields stay UnitPrice, so DpPrice,
                // DpPriceByBatch and DpPriceByRetail then all read g.UnitPrice.
                customerId = dtPdStock.Rows[0][0].ToString();
                //单价
                field = new CustomerBusiness().GetDpPriceFieldNameByCustomer(customerId);
                //结算价
                balanceField = new CustomerBusiness().GetBalanceDpPriceFieldNameByCustomer(customerId);
            }

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = pdStockId.Trim().ToUpper();
                    comm.Parameters.Add(param);

                    // Column names cannot be bound as parameters, so the field names returned by
                    // CustomerBusiness are concatenated into the SQL text. Goods are matched
                    // case-insensitively and ignoring trailing spaces.
                    comm.CommandText = "SELECT a.*,g.Goods_Name,g.UnitPrice DpPrice,g.Pattern, g.Item,"
                        + "g." + balanceField + " DpPriceByBatch,"
                        + "g." + field + " DpPriceByRetail,g.Size_Class "
                        + "FROM [PdStockGoods] a  LEFT JOIN Goods g ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(g.Goods_No)) WHERE UPPER(RTRIM(a.PdStockID))=?";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    // Only when the result is empty is Quantity set to int; the type may change
                    // only while the table holds no data.
                    if (ds.Tables[0].Rows.Count == 0)
                        ds.Tables[0].Columns["Quantity"].DataType = typeof(int);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Returns the detail rows of one goods line with the color name, and unpacks Data back
        /// into S columns. PdStockGoodsID is compared exactly, with no trimming or case folding.
        /// </summary>
        public DataTable GetPdStockDetail(string pdStockGoodsId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = pdStockGoodsId;
                    comm.Parameters.Add(param);

                    // The INNER JOIN drops detail rows that have no goods line. The LEFT JOIN
                    // keeps rows whose color is missing from vGoodsColor, with Color left as
                    // DBNull.
                    comm.CommandText = "SELECT b.*,clr.Color FROM [PdStockDetail] b"
                        + " INNER JOIN PdStockGoods a ON a.PdStockGoodsID=b.PdStockGoodsID"
                         + " LEFT JOIN vGoodsColor clr ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(clr.Goods_No)) AND UPPER(RTRIM(b.ColorId))=UPPER(RTRIM(clr.ColorID))"
                        + " WHERE b.PdStockGoodsID=?";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    //添加运行时S1..Sn列
                    int maxSizeCount = new DictSizeBusiness().GetMaxSizeCount();
                    DataTable dt = ds.Tables[0].Copy();
                    // The S columns added here have no type given, so they hold the split parts as
                    // strings.
                    for (int i = 1; i <= maxSizeCount; i++)
                    {
                        dt.Columns.Add("S" + i.ToString());
                    }
                    //拆分Data字段,给S1..Sn赋值
                    foreach (DataRow row in dt.Rows)
                    {
                        // A row with a NULL Data keeps DBNull in every S column.
                        object data = row["Data"];
                        if (data == DBNull.Value || data == null)
                            continue;

                        string[] splits = data.ToString().Split(new char[] { ',' });
                        // Part i goes to column S(i), so "2,0,5" fills S1..S3. A Data value with
                        // more parts than maxSizeCount refers to a column that was not added, and
                        // the indexer throws.
                        for (int i = 1; i <= splits.Length; i++)
                        {
                            row["S" + i.ToString()] = splits[i - 1];
                        }
                    }
                    // Marks every row Unchanged, so the S values filled in above do not count as
                    // edits in later change tracking.
                    dt.AcceptChanges();

                    //删除Data字段
                    dt.Columns.Remove("Data");

                    return dt;
                }
            }
        }

        /// <summary>
        /// 根据盘点单编号,取得明细
        /// </summary>
        /// <param name="pdStockId"></param>
        /// <returns></returns>
        public DataTable GetPdStockDetailByPdStockId(string pdStockId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = pdStockId.Trim().ToUpper();
                    comm.Parameters.Add(param);

                    comm.CommandText = "SELECT b.*,clr.Color FROM [PdStockDetail] b"
                        + " INNER JOIN PdStockGoods a ON a.PdStockGoodsID=b.PdStockGoodsID"
                        + " LEFT JOIN vGoodsColor clr ON UPPER(RTRIM(a.Goods_No))=UPPER(RTRIM(clr.Goods_No)) AND UPPER(RTRIM(b.ColorId))=UPPER(RTRIM(clr.ColorID))"
                        + " WHERE UPPER(RTRIM(a.PdStockID))=?";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    //添加运行时S1..Sn列
                    int maxSizeCount = new DictSizeBusiness().GetMaxSizeCount();
                    DataTable dt = ds.Tables[0].Copy();
                    for (int i = 1; i <= maxSizeCount; i++)
                    {
                        // Unlike GetPdStockDetail, the S columns here are typed decimal and each
                        // part is passed through ConvertToInt before it is stored.
                        dt.Columns.Add("S" + i.ToString(), typeof(decimal));
                    }
                    //拆分Data字段,给S1..Sn赋值
                    foreach (DataRow row in dt.Rows)
                    {
                        object data = row["Data"];
                        if (data == DBNull.Value || data == null)
                            continue;

                        string[] splits = data.ToString().Split(new char[] { ',' });
                        for (int i = 1; i <= splits.Length; i++)
                        {
                            // The same positional rule applies: part i fills S(i), so Data must
                            // not hold more than maxSizeCount parts.
                            row["S" + i.ToString()] = Torvoza.Core.ConvertService.ConvertToInt(splits[i - 1]);
                        }
                    }
                    dt.AcceptChanges();

                    //删除Data字段
                    dt.Columns.Remove("Data");

                    // For an empty result, Color and AutoID are given fixed types so the table's
                    // schema does not depend on returned data.
                    if (dt.Rows.Count == 0)
                    {
                        dt.Columns["Color"].DataType = typeof(string);
                        dt.Columns["AutoID"].DataType = typeof(int);
                    }

                    return dt;
                }
            }
        }

        /// <summary>
        /// Removes headers that are marked as handled and dated strictly before the given day. Only
        /// PdStock rows are affected by this statement; PdStockGoods and PdStockDetail are not
        /// touched.
        /// </summary>
        public void DeleteDealedPdStock(DateTime date)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("DELETE FROM [PdStock]");
                        // Both sides are yyyy-MM-dd text, so string comparison follows calendar
                        // order; a record dated on the cutoff day itself is kept. A NULL or
                        // unparsable PdStock_Date gives NULL from strftime and that row is kept.
                        sb.AppendLine("WHERE strftime('%Y-%m-%d',PdStock_Date)<?");
                        sb.AppendLine("AND dealed=1;");

                        DbParameter param = factory.CreateParameter();
                        // Only the date part of the argument is used, so its time of day has no
                        // effect.
                        param.Value = date.ToString("yyyy-MM-dd");
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Reports whether any header matches the ID, ignoring case and trailing spaces.
        /// </summary>
        public bool IsExistsPdStockId(string pdStockId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = pdStockId.Trim().ToUpper();
                    comm.Parameters.Add(param);

                    comm.CommandText = "SELECT COUNT(*) FROM [PdStock] WHERE UPPER(RTRIM(PdStockID))=?";

                    int count = 0;
                    object obj = comm.ExecuteScalar();
                    if (obj != DBNull.Value && obj != null)
                    {
                        int.TryParse(obj.ToString(), out count);
                    }

                    // ">= 1" rather than "== 1", because several stored IDs can fold to the same
                    // trimmed upper-case value.
                    return count >= 1;
                }
            }
        }

        /// <summary>
        /// Deletes the header, goods and detail rows for one ID inside one transaction, matching
        /// the ID the same way WritePdStock does when it clears rows before a rewrite.
        /// </summary>
        public void DeletePdStock(string pdStockId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        /*删除库存主表*/
                        sb.AppendLine("DELETE FROM [PdStock]");
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=?;");

                        DbParameter param = factory.CreateParameter();
                        param.Value = pdStockId.Trim().ToUpper();
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();

                        /*删除库存汇总表*/
                        sb = new StringBuilder();
                        sb.AppendLine("DELETE FROM [PdStockGoods]");
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=?;");

                         param = factory.CreateParameter();
                        param.Value = pdStockId.Trim().ToUpper();
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();

                        /*删除库存明细表*/
                        sb = new StringBuilder();
                        sb.AppendLine("DELETE FROM [PdStockDetail]");
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=?;");

                        param = factory.CreateParameter();
                        param.Value = pdStockId.Trim().ToUpper();
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Marks one record as posted and records the posting day and user.
        /// </summary>
        public void PostPdStock(string pdStockId, string user, DateTime date)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();
                        /*过账*/
                        sb.AppendLine("UPDATE [PdStock] SET [Posted]=1,PostedDate=?,PostUser=?");
                        sb.AppendLine("WHERE UPPER(RTRIM(PdStockID))=UPPER(?);");

                        DbParameter param = factory.CreateParameter();
                        // The time of day is dropped, so PostedDate holds only yyyy-MM-dd.
                        param.Value = date.Date.ToString("yyyy-MM-dd");
                        comm.Parameters.Add(param);

                        param = factory.CreateParameter();
                        param.Value = user.Trim();
                        comm.Parameters.Add(param);

                        param = factory.CreateParameter();
                        // Bound to the third placeholder, which SQL wraps in UPPER, so the value
                        // is only trimmed here. Null user or pdStockId throws on Trim before
                        // anything runs.
                        param.Value = pdStockId.Trim();
                        comm.Parameters.Add(param);

                        comm.CommandText = sb.ToString();
                        comm.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Selects headers whose trimmed ID is exactly 36 characters long, the length of a
        /// hyphenated GUID string, across all customers.
        /// </summary>
        public DataTable GetGuidPdStockList()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "SELECT * FROM [PdStock] WHERE LENGTH(RTRIM(PdStockID))=36";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }
        /// <summary>
        /// Adds the same trailing-space-trimmed customer filter as the other per-customer queries;
        /// the argument is not trimmed.
        /// </summary>
        public DataTable GetGuidPdStockList(string customerId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    comm.Parameters.Add(param);

                    comm.CommandText = "SELECT * FROM [PdStock] WHERE LENGTH(RTRIM(PdStockID))=36 AND RTRIM(Customer_ID)=?";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }
        /// <summary>
        /// Returns all headers of one customer, handled or not, posted or not.
        /// </summary>
        public DataTable GetPdStockList(string customerId)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = customerId;
                    comm.Parameters.Add(param);

                    comm.CommandText = "SELECT * FROM [PdStock] WHERE RTRIM(Customer_ID)=?";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = comm;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }


        /// <summary>
        /// Adds the JiZhang, JiZhangDate, JiZhangOperator and PartStocktake columns to PdStock when
        /// they are missing. Each one is checked on its own, so repeated calls only add what is
        /// absent.
        /// </summary>
        public static void UpdateTable()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                // The added columns go on the end of the table, which keeps the real column order
                // matching the PdStock staging table in WritePdStock for its positional SELECT *
                // copy.
                if (!(new GenericBusiness().ExistsField("PdStock", "JiZhang")))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE PdStock ADD JiZhang BOOLEAN;";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                    }
                }

                if (!(new GenericBusiness().ExistsField("PdStock", "JiZhangDate")))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE PdStock ADD JiZhangDate DATETIME;";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                    }
                }

                if (!(new GenericBusiness().ExistsField("PdStock", "JiZhangOperator")))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE PdStock ADD JiZhangOperator VARCHAR;";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                    }
                }
                if (!(new GenericBusiness().ExistsField("PdStock", "PartStocktake")))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        string sql = "ALTER TABLE PdStock ADD PartStocktake INTEGER;";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
