/*
 * Copies barcode rows from DataSets into the local Barcode table and answers lookups against it.
 * Each write stages the incoming "Barcode" table in a temporary work_Barcode table on its own
 * connection. It then deletes Barcode rows whose barcode appears in the staged set and inserts the
 * staged rows, inside one transaction, so a repeated barcode replaces the stored row instead of
 * adding a second one. The customer overload also stages "UpdateTimeList" and replaces that
 * customer's rows for module "Barcode". Reads open a new connection on Common.DataBaseName, trim
 * and upper-case the incoming barcode, and return DataTables, a timestamp or a yes/no answer that
 * GoodsBusiness refines.
 */
using Torvoza.Common;
using Torvoza.Core;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Holds no fields. Each method either delegates or opens its own factory and connection, so
    /// instances can be created wherever needed.
    /// </summary>
    public class BarcodeBusiness
    {
        /// <summary>
        /// Passes trimNo as false. Nothing is written to UpdateTimeList.
        /// </summary>
        public void WriteBarcode(DataSet dsBarcode)
        {
            WriteBarcode(dsBarcode, false);
        }

        /// <summary>
        /// A single UPDATE with no WHERE clause trims every row of Barcode, outside any
        /// transaction. The lookups below compare with '=' after trimming only the incoming value,
        /// so a stored barcode that still carries spaces would not be found.
        /// </summary>
        public void TrimBarcode()
        {

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    string C9_SQL = @"update barcode set barcode=trim(barcode),goods_no=trim(goods_no),colorid=trim(colorid),long=trim(long),size=trim(size)";

                    cmd.CommandText = C9_SQL;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
                   
            }
        }


        /// <summary>
        /// Returns at once when the "Barcode" table is empty. A DataSet with no table by that name
        /// makes the indexer return null, and the Rows access then throws.
        /// </summary>
        public void WriteBarcode(DataSet dsBarcode,bool trimNo)
        {
            if (dsBarcode.Tables["Barcode"].Rows.Count == 0)
            {
                return;
            }
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string strTempTableName = "TEMP";
                        // The work table is TEMP, so only this connection sees it and it
                        // disappears when the connection closes. Barcode is its NOT NULL primary
                        // key with NOCASE collation, so two incoming rows whose barcodes differ
                        // only in case violate that key when staged.
                        cmd.CommandText = string.Format("CREATE {0} TABLE '{1}Barcode' ('Goods_No' VARCHAR COLLATE NOCASE, 'ColorID' VARCHAR COLLATE NOCASE, 'Long' VARCHAR COLLATE NOCASE, 'Size' VARCHAR COLLATE NOCASE, 'Barcode' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL , 'UpdateTimeStamp' BINARY(8), '_UpdateTimestamp' REAL);", strTempTableName, "work_");
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}Barcode ON {0}Barcode(Barcode ASC)", "work_");
                        // From here on the command is enlisted in tran, so the delete and insert
                        // below commit or roll back together.
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;
                        StringBuilder sb = new StringBuilder();                        
                        // conn is passed in rather than a new connection because the temporary
                        // work_Barcode table exists only on this connection.
                        Common.UpdateData(factory, conn, "work_Barcode", dsBarcode.Tables["Barcode"]);
                        System.Threading.Thread.Sleep(1);
                        sb.Length = 0;
                        // Removes every stored row whose barcode is in the staged set, which turns
                        // the insert that follows into a replace keyed on barcode. Example:
                        // Barcode holds A and B and the staged set holds B and C; after the delete
                        // only A is left, and after the insert the table holds A, the new B, and
                        // C.
                        sb.AppendLine("DELETE FROM [Barcode]");
                        sb.AppendLine(string.Format("WHERE EXISTS (SELECT Barcode FROM [{0}Barcode] a", "work_"));
                        sb.AppendLine(" WHERE [Barcode].Barcode=a.Barcode);");
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        sb.Length = 0;
                        // Copies both timestamp columns along with the goods columns. Any column
                        // added to the work table must also be listed here to reach Barcode.
                        sb.AppendLine(string.Format("INSERT INTO [Barcode](Goods_No,ColorId,Long,Size,Barcode,UpdateTimeStamp,_UpdateTimeStamp) SELECT Goods_No,ColorId,Long,Size,Barcode,UpdateTimeStamp,_UpdateTimeStamp FROM [{0}Barcode] A", "work_"));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                    }
                    // If any step throws before this line, disposing the uncommitted transaction
                    // rolls it back, and Barcode is left as it was.
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// The DataSet must also contain an "UpdateTimeList" table with Key and UpdateTimestamp
        /// columns. It is staged alongside the barcodes, and the customer's UpdateTimeList rows for
        /// module "Barcode" are replaced by it in the same transaction.
        /// </summary>
        public void WriteBarcode(DataSet dsBarcode, bool trimNo, string customerID)
        {
            if (dsBarcode.Tables["Barcode"].Rows.Count == 0)
            {
                return;
            }
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string strTempTableName = "TEMP";
                        cmd.CommandText = string.Format("CREATE {0} TABLE '{1}Barcode' ('Goods_No' VARCHAR COLLATE NOCASE, 'ColorID' VARCHAR COLLATE NOCASE, 'Long' VARCHAR COLLATE NOCASE, 'Size' VARCHAR COLLATE NOCASE, 'Barcode' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL , 'UpdateTimeStamp' BINARY(8), '_UpdateTimestamp' REAL);", strTempTableName, "work_");
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        // The staged list carries only Key and a timestamp. ModuleID and
                        // Customer_ID are supplied as parameters when the rows are copied into
                        // UpdateTimeList.
                        cmd.CommandText = string.Format("CREATE {0} TABLE '{1}UpdateTimeList' ('Key' VARCHAR COLLATE NOCASE, 'UpdateTimestamp' REAL);", strTempTableName, "work_");
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}Barcode ON {0}Barcode(Barcode ASC)", "work_");
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;
                        StringBuilder sb = new StringBuilder();

                        // Groups a copy of the incoming rows by barcode and counts each group.
                        // Example: rows A, A, B give {A, 2} and {B, 1}, and only A passes the
                        // filter below.
                        DataTable dt = dsBarcode.Tables["Barcode"].Copy();
                        var bc_dict = from x in dt.AsEnumerable()
                            group x by new {t1 = x.Field<string>("Barcode")}
                            into m
                            select new {Barcode = m.Key.t1,  rowcount = m.Count()};

                        // String grouping is case-sensitive, so barcodes that differ only in case
                        // are not reported here, although work_Barcode's NOCASE key treats them as
                        // equal.
                        var  bc_list= bc_dict.Where(c => c.rowcount > 1).ToList();

                        foreach (var bc in bc_list)
                        {
                            // Each repeated barcode is logged with its count and shown in a modal
                            // message box. The write then carries on; nothing here stops it.
                            GenericCommon.WriteTextLog("重复的BarCode:" + bc.Barcode+",重复次数:"+bc.rowcount.ToString());
                            MessageBox.Show(bc.Barcode);
                        }


                        Common.UpdateData(factory, conn, "work_Barcode", dsBarcode.Tables["Barcode"]);
                        System.Threading.Thread.Sleep(1);
                        // Staged on the same connection as work_Barcode, for the same reason: only
                        // this connection can see the TEMP table.
                        Common.UpdateData(factory, conn, "work_UpdateTimeList", dsBarcode.Tables["UpdateTimeList"]);
                        System.Threading.Thread.Sleep(1);
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [Barcode]");
                        sb.AppendLine(string.Format("WHERE EXISTS (SELECT Barcode FROM [{0}Barcode] a", "work_"));
                        sb.AppendLine(" WHERE [Barcode].Barcode=a.Barcode);");
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        sb.Length = 0;
                        sb.AppendLine(string.Format("INSERT INTO [Barcode](Goods_No,ColorId,Long,Size,Barcode,UpdateTimeStamp,_UpdateTimeStamp) SELECT Goods_No,ColorId,Long,Size,Barcode,UpdateTimeStamp,_UpdateTimeStamp FROM [{0}Barcode] A", "work_"));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        sb.Length = 0;
                        // Deletes the customer's existing "Barcode" entries whose key matches a
                        // staged key. Both sides are trimmed and null is read as empty, so a
                        // stored null key and a staged '' key count as the same entry.
                        sb.AppendLine("DELETE FROM [UpdateTimeList]");
                        sb.AppendLine(string.Format("WHERE EXISTS (SELECT * FROM [{0}UpdateTimeList] a", "work_"));
                        sb.AppendLine(" Where TRIM(IFNULL([UpdateTimeList].Key, '')) = TRIM(IFNULL(a.Key, '')) And ModuleID = ? And Customer_ID = ?);");
                        cmd.CommandText = sb.ToString();
                        // The '?' placeholders bind by position: the first takes ModuleID
                        // "Barcode" and the second takes the customer ID, in the order they appear
                        // in the SQL.
                        DbParameter p1 = factory.CreateParameter();
                        p1.Value = "Barcode";
                        cmd.Parameters.Add(p1);
                        DbParameter p2 = factory.CreateParameter();
                        p2.Value = customerID;
                        cmd.Parameters.Add(p2);
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                        sb.Length = 0;
                        // No column list is given, so UpdateTimeList's columns must be ModuleID,
                        // Customer_ID, Key and the timestamp, in that order. Keys are trimmed on
                        // the way in, which keeps the trimmed comparison in the delete above
                        // consistent.
                        sb.AppendLine(string.Format("INSERT INTO [UpdateTimeList] SELECT ? AS ModuleID, ? AS Customer_ID, TRIM(Key), UpdateTimeStamp FROM [{0}UpdateTimeList];", "work_"));
                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Add(p1);
                        cmd.Parameters.Add(p2);
                        cmd.ExecuteNonQuery();
                        System.Threading.Thread.Sleep(1);
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Returns one row per brand with the largest _UpdateTimeStamp among that brand's barcodes.
        /// Goods with a null brand are grouped under ''. Barcodes with no matching Goods row are
        /// left out by the inner join.
        /// </summary>
        public DataTable GetMaxTimestampByBrand(string customerID)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            long _Result = 0;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("SELECT IFNULL(Brand, '') AS [Brand], MAX(a._UpdateTimeStamp) AS UpdateTimeStamp ");
                    sb.AppendLine("FROM [Barcode] a");
                    sb.AppendLine("INNER JOIN [Goods] b ON a.Goods_No = b.Goods_No");
                    sb.AppendLine("Group By IFNULL(Brand, '')");
                    cmd.CommandText = sb.ToString();
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    // Fill produces a single result table. It stays usable after the using blocks
                    // close the connection.
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Reads the newest _UpdateTimestamp over the whole Barcode table. When the table is empty
        /// MAX yields NULL, and the returned value is whatever ConvertToInt64 makes of that.
        /// </summary>
        public long GetMaxBarcodeTimestamp()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            long _Result = 0;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT MAX(_UpdateTimestamp) FROM Barcode";
                    _Result = cmd.ExecuteScalar().ConvertToInt64();
                }
            }
            return _Result;
        }

        /// <summary>
        /// The brand is trimmed and upper-cased before the '=' comparison, so it matches only
        /// brands stored in that form unless Goods.Brand compares case-insensitively. A null brand
        /// throws on Trim.
        /// </summary>
        public long GetMaxBarcodeTimestamp(string brand)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            long _Result = 0;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("SELECT MAX(a._UpdateTimestamp) FROM Barcode a");
                    sb.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                    sb.AppendLine("WHERE g.Brand=?");
                    cmd.CommandText = sb.ToString();
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = brand.Trim().ToUpper();
                    cmd.Parameters.Add(p1);
                    _Result = cmd.ExecuteScalar().ConvertToInt64();
                }
            }
            return _Result;
        }

        /// <summary>
        /// 根据Barcode查询是否存在条码
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public DataTable GetBarcode(string barcode)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter p1 = factory.CreateParameter();
                    // Example: " ab12 " is looked up as "AB12". The method returns an empty table,
                    // not null, when nothing matches.
                    p1.Value = barcode.Trim().ToUpper();
                    cmd.Parameters.Add(p1);
                    cmd.CommandText = "SELECT * FROM [Barcode] WHERE Barcode=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 根据当前登录用户查询条码是否被授权(包末码有用)
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public DataTable GetBarcode(string barcode, string user)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {                   
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = barcode.Trim().ToUpper();
                    DbParameter p2 = factory.CreateParameter();
                    p2.Value = user.ToUpper().Trim();
                    // The parameters bind positionally, so the user must come first: rb.UserNo=?
                    // appears in the join before Barcode=? in the WHERE clause. Swapping these two
                    // Add calls would swap the values.
                    cmd.Parameters.Add(p2);
                    cmd.Parameters.Add(p1);
                    // The colour comes from DictGoodsColor when that goods has its own entry, and
                    // from DictColor otherwise. The LEFT JOINs keep barcodes that lack a size or
                    // colour entry, with those columns null. The RightBrand join lets through
                    // goods whose brand the user holds, or any brand when the user has the '全部'
                    // row. The GROUP BY collapses the duplicates that arise when a user matches
                    // through both a specific brand and that row.
                    string C9_SQL = @"SELECT bar.Barcode Barcode,bar.Goods_No Goods_No,bar.ColorID ColorID,bar.Long Long,bar.Size Size,
                                        g.Goods_Name Goods_Name,
                                        CASE WHEN dgc.Color IS NULL THEN dc.Color ELSE dgc.Color END Color,
                                        s.FieldName SizeFieldName,g.Size_Class Size_Class,
                                        g.UnitPrice DpPrice,g.Item Item
                                   FROM [Barcode] bar
                                        INNER JOIN Goods g ON bar.Goods_No=g.Goods_No
                                        INNER JOIN RightBrand rb ON (g.Brand=rb.Brand OR rb.Brand='全部') AND rb.UserNo=?
                                        LEFT JOIN DictSize s ON g.Size_Class=s.Size_Class AND bar.Size=s.Size
                                        LEFT JOIN DictGoodsColor dgc ON bar.Goods_No=dgc.Goods_No AND bar.ColorID=dgc.ColorID
                                        LEFT JOIN DictColor dc ON bar.ColorID=dc.ColorID                                        
                                   WHERE Barcode=?
                                   GROUP BY bar.Barcode,bar.Goods_No,bar.ColorID,bar.Long,bar.Size,
                                            g.Goods_Name,CASE WHEN dgc.Color IS NULL THEN dc.Color ELSE dgc.Color END,
                                            s.FieldName,g.Size_Class,g.UnitPrice,g.Item
                                        
                    ";
                    cmd.CommandText = C9_SQL;
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
         
        /// <summary>
        /// To Comfirm whether a barcode exists.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public bool IsExistBarcode(string user,string barcode)
        {
            // Returns false when no Barcode row matches. Otherwise it checks the first row only,
            // in a fixed order: the goods for this user, then its colour, length and size. The
            // first failing check returns false.
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = barcode.ToUpper().Trim();
                    cmd.Parameters.Add(p1);
                    cmd.CommandText = "SELECT Goods_No,ColorID,Long,Size FROM [Barcode] WHERE Barcode=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    DataTable dt = ds.Tables[0];
                    if (dt.Rows.Count == 0)
                    {
                        return false;
                    }
                    DataRow row = dt.Rows[0];
                    // Each value is trimmed and upper-cased before it is handed to GoodsBusiness,
                    // the same normalisation applied to the incoming barcode.
                    string goods = row["Goods_No"].ConvertToString().Trim().ToUpper();
                    GoodsBusiness bGoods = new GoodsBusiness();
                    if (!bGoods.IsExistGoods(user, goods))
                    {
                        return false;
                    }
                    string color = row["ColorID"].ConvertToString().Trim().ToUpper();
                    if (!bGoods.IsExistGoodsColor(goods, color))
                    {
                        return false;
                    }
                    string len = row["Long"].ConvertToString().Trim().ToUpper();
                    if (!bGoods.IsExistGoodsLong(goods, len))
                    {
                        return false;
                    }
                    string size = row["Size"].ConvertToString().Trim().ToUpper();
                    if (!bGoods.IsExistGoodsSize(goods, size))
                    {
                        return false;
                    }
                    return true;
                }
            }
        }
        /// <summary>
        /// To Comfirm whether a barcode exists.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public bool IsExistBarcode(string customer_ID, string user, string barcode)
        {
            // Same checks as the two-argument overload, plus an optional brand filter. When
            // customer_ID is non-empty and UpdateTimeList has at least one 'Goods' row for it, the
            // barcode's goods brand must be one of those rows' keys. A null or empty customer_ID,
            // or a customer with no such rows, skips the filter.
            int rows = 0;
            bool IsLocalPurchaising = false; //非本地采购商判断标志
            StringBuilder sbSQL = new StringBuilder();
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    if (!string.IsNullOrEmpty(customer_ID))
                    //非本地采购商,判断品牌中是否包含.
                    {
                        sbSQL.Clear();
                        sbSQL.AppendLine("SELECT COUNT(*) FROM UpdateTimeList");
                        sbSQL.AppendLine("WHERE Customer_ID=?");
                        sbSQL.AppendLine("AND ModuleID = 'Goods'");
                        cmd.CommandText = sbSQL.ToString();
                        // Parameters are cleared before and after the count, so the barcode query
                        // below starts with an empty list and its first '?' receives the barcode.
                        cmd.Parameters.Clear();
                        DbParameter p0 = factory.CreateParameter();
                        p0.Value = customer_ID;
                        cmd.Parameters.Add(p0);
                        object result = cmd.ExecuteScalar();
                        cmd.Parameters.Clear();
                        // COUNT(*) always returns one row, so result has a value. If parsing
                        // fails, rows stays 0 and no brand filter is applied.
                        int.TryParse(result.ToString(), out rows);
                        // Example: a customer with 'Goods' keys X and Y gives rows = 2, and the
                        // query below adds "G.Brand IN (X, Y)".
                        IsLocalPurchaising = (rows >= 1);
                    }
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = barcode.ToUpper().Trim();
                    // The barcode is added before the optional customer parameter because its '?'
                    // comes first in the SQL.
                    cmd.Parameters.Add(p1);
                    sbSQL.Clear();
                    sbSQL.AppendLine("SELECT A.Goods_No,A.ColorID,A.Long,A.Size ");
                    sbSQL.AppendLine("FROM [Barcode] A ");
                    sbSQL.AppendLine("INNER JOIN [Goods] G ON A.Goods_No = G.Goods_No ");
                    sbSQL.AppendLine("WHERE A.Barcode=?");
                    if (IsLocalPurchaising)
                    {
                        sbSQL.AppendLine("AND G.Brand IN (SELECT key FROM UpdateTimeList WHERE Customer_ID=? AND ModuleID = 'Goods')");
                        DbParameter p2 = factory.CreateParameter();
                        p2.Value = customer_ID;
                        cmd.Parameters.Add(p2);
                    }
                    cmd.CommandText = sbSQL.ToString();
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    DataTable dt = ds.Tables[0];
                    if (dt.Rows.Count == 0)
                    {
                        return false;
                    }
                    DataRow row = dt.Rows[0];
                    string goods = row["Goods_No"].ConvertToString().Trim().ToUpper();
                    GoodsBusiness bGoods = new GoodsBusiness();
                    if (!bGoods.IsExistGoods(user, goods))
                    {
                        return false;
                    }
                    string color = row["ColorID"].ConvertToString().Trim().ToUpper();
                    if (!bGoods.IsExistGoodsColor(goods, color))
                    {
                        return false;
                    }
                    string len = row["Long"].ConvertToString().Trim().ToUpper();
                    if (!bGoods.IsExistGoodsLong(goods, len))
                    {
                        return false;
                    }
                    string size = row["Size"].ConvertToString().Trim().ToUpper();
                    if (!bGoods.IsExistGoodsSize(goods, size))
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// 根据当前登录用户查询条码是否被授权(单件码有用)
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public DataTable GetBarcode(string barcode, string customer_ID, string user)
        {
            // The price column depends on the customer, with UnitPrice as the fallback. It is
            // spliced into the SQL with string.Format because a column name cannot be a parameter,
            // so the name returned here must be an existing Goods column.
            string dpPriceField = new CustomerBusiness().GetDpPriceFieldNameByCustomer(customer_ID);
            if (string.IsNullOrEmpty(dpPriceField))
            {
                dpPriceField = "UnitPrice";
            }
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {                   
                    DbParameter p1 = factory.CreateParameter();
                    p1.Value = barcode.Trim().ToUpper(); ;
                    cmd.Parameters.Add(p1);
                    DbParameter p2 = factory.CreateParameter();
                    p2.Value = user.ToUpper().Trim();
                    cmd.Parameters.Add(p2);
                    // Every join here is inner, so a barcode without a vGoodsColor row or a
                    // DictSize entry for its size returns no row. DISTINCT removes duplicates from
                    // multiple RightBrand matches. UserNo is right-trimmed before it is compared,
                    // and the parameters are bound barcode first, then user, matching the order of
                    // the '?' marks.
                    string C9_SQL = string.Format(@"SELECT DISTINCT bar.Barcode Barcode,bar.Goods_No Goods_No,g.Goods_Name Goods_Name
                            ,bar.ColorID ColorID,clr.Color Color,bar.Long Long,bar.Size Size
                            ,g.Size_Class Size_Class,s.FieldName SizeFieldName,g.{0} DpPrice,g.Item Item
                        FROM [Barcode] bar INNER JOIN Goods g ON bar.Goods_No=g.Goods_No
                            INNER JOIN vGoodsColor clr ON bar.Goods_No=clr.Goods_No AND bar.ColorID=clr.ColorID
                            INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND bar.Size=s.Size
                            INNER JOIN RightBrand rb ON g.Brand=rb.Brand OR rb.Brand='全部'
                        WHERE bar.Barcode=? AND RTRIM(rb.UserNo)=?
                    ", dpPriceField);
                    cmd.CommandText = C9_SQL;
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
    

        /// <summary>
        /// Upgrades the schema in place and is static, since it needs no instance. It adds
        /// _UpdateTimestamp when missing and creates an index on Goods_No. It then creates an index
        /// on _UpdateTimestamp, the column that the MAX queries and both writes above use.
        /// </summary>
        public static void UpdateTable()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                

                // The column is added only when GenericBusiness reports it missing, because adding
                // an existing column fails.
                if (!new GenericBusiness().ExistsField("Barcode","_UpdateTimestamp"))
                {
                    //Barcode表新增_UpdateTimestamp列
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string strSql = "ALTER TABLE Barcode ADD _UpdateTimestamp REAL;";
                        cmd.CommandText= strSql;
                        cmd.ExecuteNonQuery();
                    }
                }
          


                // Any exception from this CREATE INDEX is swallowed, so a later run, where the
                // index already exists, does not stop the upgrade.
                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string strSql = "CREATE INDEX ixbarcodegoods_no ON Barcode(Goods_No);";
                        cmd.CommandText = strSql;
                        cmd.ExecuteNonQuery();
                    }

                }
                catch
                {
                    
                }

                using (DbCommand cmd = conn.CreateCommand())
                {
                    // IF NOT EXISTS makes repeated calls harmless without needing a try block.
                    string strSql = "CREATE INDEX IF NOT EXISTS Barcode_Timestamp ON Barcode(_UpdateTimestamp ASC);";
                    cmd.CommandText = string.Format(strSql, strSql);
                    cmd.ExecuteNonQuery();
                }
            }

        }
    }
}
