/*
 * Keeps a local goods catalogue in step with incoming DataSets and answers lookups against it, and
 * the database methods open a fresh connection to Common.DataBaseName for each call. WriteGoods
 * stages incoming goods, colour and length rows in TEMP tables, plus UpdateTimeList rows in the
 * customer overload, then replaces the matching local rows in one transaction. The existence and
 * search methods combine the shut-out flag, RightBrand rights and, for a customer, the brand keys
 * stored in UpdateTimeList. The barcode methods cut scanned codes by the settings and resolve them
 * into rows with a Status code. UpdateTable adds missing Goods columns and rebuilds the
 * vGoodsColor view that the colour lookups read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Data;
using Torvoza.Core;
using System.Data.Common;
using Torvoza.Common.GenericCommon;
using System.Threading;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 商品数据交换
    /// </summary>
    public class GoodsBusiness
    {
        /// <summary>
        /// This value is put into each "CREATE {0} TABLE" statement in WriteGoods, so the staging
        /// tables are created as TEMP tables. The barcode methods write TEMP into their own SQL
        /// instead of using this constant, so changing it does not affect them.
        /// </summary>
        private const string Temporary = "TEMP";
        /// <summary>
        /// This is the prefix for the staging tables and their indexes in WriteGoods, for example
        /// "tmpsync_Goods". The same text is used in the CREATE, UpdateData, DELETE and INSERT
        /// statements, so all of them stay consistent only because they share this one constant.
        /// </summary>
        private const string PreTable = "tmpsync_";

        /// <summary>
        /// 将数据写入本都数据库(无返回值)
        /// </summary>
        public void WriteGoods(DataSet dsGoods)
        {
            // Passes false as trimNo to the two-argument overload, which does all the staging and
            // replace work. No UpdateTimeList rows are read or written on this path, unlike the
            // customer overload.
            WriteGoods(dsGoods, false);
        }
        /// <summary>
        /// 清空商品
        /// </summary>
        public void TrimGoods()
        {
            // The four deletes run on one command without a transaction, so each takes effect on
            // its own. If a later delete throws, the tables already emptied stay empty.
            // UpdateTimeList, DictColor, DictSize and Barcode are not touched.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                // The connection string is built only from Common.DataBaseName. Every method in
                // this class repeats the same line, so a change to how the database is located has
                // to be made in each of them.
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    //清空表
                    cmd.CommandText = "DELETE FROM Goods";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM GoodsColor";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM DictGoodsColor";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM GoodsLong";
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// 将数据写入本都数据库
        /// </summary>
        public void WriteGoods(DataSet dsGoods, bool trimNo)
        {
            // Only the first table's row count is checked; an empty first table ends the sync
            // here, even if the colour or length tables hold rows.
            if (dsGoods.Tables[0].Rows.Count == 0) return;
            // Everything runs on this single connection. The TEMP staging tables exist only on it,
            // so Common.UpdateData is given the same conn, and the later INSERT … SELECT
            // statements can then see the staged rows.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    DataTable dtGoodsColumns = null;
                    //获取商品字段
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // LIMIT 0 returns no rows but still gives the result its columns, so
                        // dtGoodsColumns holds only the names of the local Goods columns as they
                        // are now, including any that UpdateTable has added.
                        cmd.CommandText = "SELECT * FROM [Goods] LIMIT 0";
                        DbDataAdapter adp = fact.CreateDataAdapter();
                        adp.SelectCommand = cmd;
                        DataSet dsColumns = new DataSet();
                        adp.Fill(dsColumns);
                        dtGoodsColumns = dsColumns.Tables[0];
                    }
                    //创建Goods列
                    StringBuilder sbFieldsGoods = new StringBuilder();
                    // The incoming Goods columns are walked in their own order. For example,
                    // incoming Goods_No, Brand and Foo checked against a local table without Foo
                    // give ",[Goods_No],[Brand]" before the leading comma is removed.
                    foreach (DataColumn dcTemp in dsGoods.Tables["Goods"].Columns)
                    {
                        if (dtGoodsColumns.Columns.Contains(dcTemp.ColumnName))
                        {
                            sbFieldsGoods.AppendFormat(",[{0}]", dcTemp.ColumnName);
                        }
                    }
                    // Only columns present both in the incoming Goods table and in the local Goods
                    // table are copied, so server columns the local schema lacks are dropped
                    // without error. Remove(0, 1) strips the leading comma; if no column matches,
                    // the builder is empty and Remove throws.
                    string goodsFields = sbFieldsGoods.Remove(0, 1).ToString();

                    //创建临时商品表
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Each sync stages its rows in TEMP tables named with the "tmpsync_"
                        // prefix. These live only for this connection and vanish when it closes,
                        // so no cleanup step is needed.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}Goods' ('Goods_No' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL ,'Brand' VARCHAR COLLATE NOCASE,'Category' VARCHAR COLLATE NOCASE,'Range' VARCHAR COLLATE NOCASE,'Pattern' VARCHAR COLLATE NOCASE,'Year' VARCHAR COLLATE NOCASE,'Season' VARCHAR COLLATE NOCASE,'Material' VARCHAR COLLATE NOCASE,'Style' VARCHAR COLLATE NOCASE,'Sex' VARCHAR COLLATE NOCASE,'Item' VARCHAR COLLATE NOCASE,'Authorisation' VARCHAR COLLATE NOCASE,'Goods_Name' VARCHAR COLLATE NOCASE,'Size_Class' VARCHAR COLLATE NOCASE,'Unit' VARCHAR COLLATE NOCASE,'NewOld' VARCHAR COLLATE NOCASE,'UnitPrice' NUMERIC,'Picture' VARCHAR COLLATE NOCASE,'Input_Date' DATETIME,'ProducingArea' VARCHAR COLLATE NOCASE,'ExecuteStandard' VARCHAR COLLATE NOCASE,'Material1' VARCHAR COLLATE NOCASE,'Material2' VARCHAR COLLATE NOCASE,'Material3' VARCHAR COLLATE NOCASE,'InsideMaterial' VARCHAR COLLATE NOCASE,'FillMaterial' VARCHAR COLLATE NOCASE,'Reserve1' VARCHAR COLLATE NOCASE,'Reserve2' VARCHAR COLLATE NOCASE,'Reserve3' VARCHAR COLLATE NOCASE,'Reserve4' VARCHAR COLLATE NOCASE,'ManuFacturer' VARCHAR COLLATE NOCASE,'Supply_No' VARCHAR COLLATE NOCASE,'WholeSalePrice' NUMERIC,'GoodsRemark' VARCHAR COLLATE NOCASE,'HelpRemember' VARCHAR COLLATE NOCASE,'SizeTypeID' VARCHAR COLLATE NOCASE,'DpPrice2' NUMERIC, 'DpPrice3' NUMERIC, 'DpPrice4' NUMERIC, 'DpPrice5' NUMERIC, 'DpPrice6' NUMERIC, 'DpPrice7' NUMERIC, 'DpPrice8' NUMERIC, 'DpPrice9' NUMERIC, 'DpPrice10' NUMERIC, 'DpPrice11' NUMERIC, 'DpPrice12' NUMERIC, 'BuPrice' NUMERIC, 'QiPrice' NUMERIC, 'PuPrice' NUMERIC, 'MaiPrice' NUMERIC, 'ShutOut' INTEGER, 'TaxRate' NUMERIC, 'UpdateTimestamp' BINARY(8), '_UpdateTimestamp' REAL,'Property' VARCHAR COLLATE NOCASE,'XingZhi' VARCHAR COLLATE NOCASE,'Category2' VARCHAR COLLATE NOCASE,'Designer' VARCHAR COLLATE NOCASE,'GoodsDate' VARCHAR COLLATE NOCASE,'EstimatedDeliveryDate' DATETIME,'Definition1' VARCHAR COLLATE NOCASE,'Definition2' VARCHAR COLLATE NOCASE,'Definition3' VARCHAR COLLATE NOCASE,'Definition4' VARCHAR COLLATE NOCASE,'Definition5' VARCHAR COLLATE NOCASE,'Definition6' VARCHAR COLLATE NOCASE,'Definition7' VARCHAR COLLATE NOCASE,'Definition8' VARCHAR COLLATE NOCASE);", Temporary, PreTable);
                        // Goods_No is the primary key of the staging table and is compared without
                        // case (NOCASE), so two incoming Goods rows whose numbers differ only in
                        // letter case cannot both be staged. goodsFields is later selected from
                        // this table, so a column that is in both the incoming and the local Goods
                        // but missing from this definition makes the final INSERT fail.
                        cmd.ExecuteNonQuery();
                        // Each step is followed by a 1 ms sleep of the calling thread. The sleeps
                        // do not change which statements run or in what order.
                        Thread.Sleep(1);

                        // The colour, dictionary-colour and length staging tables have no primary
                        // key, so repeated incoming pairs are staged as they arrive. The later
                        // anti-joins compare only with rows already in the local tables, not with
                        // other staged rows, so a pair repeated in the incoming table is inserted
                        // as often as it appears.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}GoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL );", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}DictGoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL , 'Color' VARCHAR COLLATE NOCASE );", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}GoodsLong' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'Long' VARCHAR COLLATE NOCASE NOT NULL);", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        // The index names carry the same prefix as the staging tables, so they
                        // cannot clash with indexes on the real tables.
                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}Goods ON {0}Goods(Goods_No ASC)", PreTable);
                        // The transaction is attached from here on. The same cmd object keeps it
                        // for every later statement in this block, including the deletes and
                        // inserts against the real tables.
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}GoodsColor ON {0}GoodsColor(Goods_No ASC)", PreTable);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}GoodsLong ON {0}GoodsLong(Goods_No ASC)", PreTable);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}DictGoodsColor ON {0}DictGoodsColor(Goods_No ASC)", PreTable);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        //保存数据至临时表
                        Common.UpdateData(fact, conn, PreTable + "Goods", dsGoods.Tables["Goods"]);
                        Thread.Sleep(1);

                        Common.UpdateData(fact, conn, PreTable + "GoodsColor", dsGoods.Tables["GoodsColor"]);
                        Thread.Sleep(1);

                        Common.UpdateData(fact, conn, PreTable + "DictGoodsColor", dsGoods.Tables["DictGoodsColor"]);
                        Thread.Sleep(1);

                        // All four staging tables are filled before any real table is touched. An
                        // error while staging therefore leaves the local tables as they were.
                        Common.UpdateData(fact, conn, PreTable + "GoodsLong", dsGoods.Tables["GoodsLong"]);
                        Thread.Sleep(1);

                        //清空商品
                        StringBuilder sb = new StringBuilder();
                        sb.Length = 0;
                        // Deleting first and inserting afterwards makes each local row exactly the
                        // staged one. For example, with goods A and B staged and only A already
                        // local, this delete removes one row (count = 1) and the insert below adds
                        // two.
                        sb.AppendLine("DELETE FROM [Goods]");
                        // Existing goods are deleted before the insert rather than updated in
                        // place, so every column missing from goodsFields becomes NULL for re-sent
                        // goods.
                        sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}Goods] a", PreTable));
                        sb.AppendLine(" WHERE [Goods].Goods_No=a.Goods_No);");
                        cmd.CommandText = sb.ToString();
                        // count is the number of goods that already existed locally. The colour,
                        // dictionary-colour and length deletes below run only when it is at least
                        // 1.
                        int count = cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //保存商品
                        sb.Length = 0;
                        // goodsFields is used for both the target and the source column lists, so
                        // the columns line up by name rather than by position.
                        sb.AppendFormat("INSERT INTO [Goods] ({0}) SELECT {0} FROM [{1}Goods];", goodsFields, PreTable);
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新商品颜色
                        sb.Length = 0;
                        // When count is 0 the builder stays empty and no command runs, so
                        // the child tables are left untouched. In that case the LEFT JOIN insert
                        // that follows is what prevents duplicate rows.
                        if (count >= 1)
                        {
                            // Every colour of a re-sent good is removed, not just the changed
                            // ones. An incoming good therefore ends up with exactly the colours in
                            // the incoming set.
                            sb.AppendLine("DELETE FROM [GoodsColor]");
                            sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}Goods] a", PreTable));
                            sb.AppendLine(" WHERE [GoodsColor].Goods_No=a.Goods_No);");
                        }
                        // CommandText is set even when the builder is empty. Only the guarded
                        // ExecuteNonQuery decides whether a statement runs, so the two count
                        // checks in each pair must stay in step.
                        cmd.CommandText = sb.ToString();
                        if (count >= 1) cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新商品颜色
                        sb.Length = 0;
                        // The anti-join on Goods_No and ColorID skips pairs already present. This
                        // matters when count was 0, because nothing was deleted first.
                        sb.AppendLine(string.Format("INSERT INTO  [GoodsColor] SELECT A.* FROM [{0}GoodsColor] A ", PreTable));
                        sb.AppendLine("LEFT OUTER JOIN [GoodsColor] B ON A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID");
                        sb.AppendLine("WHERE B.Goods_No IS NULL;");
                        // INSERT without a column list maps by position. The local GoodsColor must
                        // therefore have exactly Goods_No and then ColorID, like the staging
                        // table, for SELECT A.* to line up.
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        //清空字典商品颜色
                        sb.Length = 0;
                        // Dictionary colours are matched against the staging DictGoodsColor table,
                        // not the staging Goods table. Only goods that arrive with dictionary rows
                        // lose their old ones.
                        if (count >= 1)
                        {
                            sb.AppendLine("DELETE FROM [DictGoodsColor]");
                            sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}DictGoodsColor] a", PreTable));
                            sb.AppendLine(" WHERE [DictGoodsColor].Goods_No=a.Goods_No);");
                        }
                        cmd.CommandText = sb.ToString();
                        if (count >= 1) cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新字典商品颜色
                        sb.Length = 0;
                        // Unlike the colour and length inserts, this copy has no duplicate filter.
                        // A good whose old dictionary rows were not deleted above can end up with
                        // repeated rows.
                        sb.AppendLine(string.Format("INSERT INTO  [DictGoodsColor] SELECT * FROM [{0}DictGoodsColor];", PreTable));
                        // This positional SELECT * requires the local DictGoodsColor to have
                        // Goods_No, ColorID and Color in that order, matching the staging
                        // definition.
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        //清空长度
                        sb.Length = 0;
                        if (count >= 1)
                        {
                            // Lengths are cleared for every re-sent good, so a length dropped on
                            // the server disappears locally as well.
                            sb.AppendLine("DELETE FROM [GoodsLong]");
                            sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}Goods] a", PreTable));
                            sb.AppendLine(" WHERE [GoodsLong].Goods_No=a.Goods_No);");
                        }
                        cmd.CommandText = sb.ToString();
                        if (count >= 1) cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新长度
                        sb.Length = 0;
                        // As with colours, the anti-join on Goods_No and Long keeps an existing
                        // pair from being inserted a second time.
                        sb.AppendLine(string.Format("INSERT INTO [GoodsLong] SELECT A.* FROM [{0}GoodsLong] A", PreTable));
                        sb.AppendLine("LEFT OUTER JOIN [GoodsLong] B ON A.Goods_No = B.Goods_No AND A.Long = B.Long");
                        sb.AppendLine("WHERE B.Goods_No IS NULL;");
                        // This insert is also positional, so the local GoodsLong must have
                        // Goods_No and then Long. A staged pair whose Long already exists for that
                        // goods is skipped by the anti-join.
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                    }
                    // Nothing is committed until every step has succeeded. If any statement
                    // throws, the using block disposes the transaction uncommitted and the real
                    // tables keep their earlier contents.
                    trans.Commit();
                }
            }
        }
        /// <summary>
        /// 将数据写入本都数据库
        /// </summary>
        public void WriteGoods(DataSet dsGoods, bool trimNo, string customerID)
        {
            // Runs the same staging and replace steps as the two-argument overload, plus an
            // UpdateTimeList refresh for ModuleID "Goods" and customerID, all in one transaction.
            // An empty first table returns before any connection is opened.
            if (dsGoods.Tables[0].Rows.Count == 0) return;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    DataTable dtGoodsColumns = null;
                    //获取商品字段
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM [Goods] LIMIT 0";
                        DbDataAdapter adp = fact.CreateDataAdapter();
                        adp.SelectCommand = cmd;
                        DataSet dsColumns = new DataSet();
                        adp.Fill(dsColumns);
                        dtGoodsColumns = dsColumns.Tables[0];
                    }
                    //创建Goods列
                    StringBuilder sbFieldsGoods = new StringBuilder();
                    foreach (DataColumn dcTemp in dsGoods.Tables["Goods"].Columns)
                    {
                        if (dtGoodsColumns.Columns.Contains(dcTemp.ColumnName))
                        {
                            sbFieldsGoods.AppendFormat(",[{0}]", dcTemp.ColumnName);
                        }
                    }
                    // goodsFields is built exactly as in the two-argument overload. A change to
                    // which columns are copied has to be made in both places.
                    string goodsFields = sbFieldsGoods.Remove(0, 1).ToString();

                    //创建临时商品表
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // The staging definitions and indexes here must match those in the
                        // two-argument overload, because both feed the same local tables with the
                        // same INSERT … SELECT statements.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}Goods' ('Goods_No' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL ,'Brand' VARCHAR COLLATE NOCASE,'Category' VARCHAR COLLATE NOCASE,'Range' VARCHAR COLLATE NOCASE,'Pattern' VARCHAR COLLATE NOCASE,'Year' VARCHAR COLLATE NOCASE,'Season' VARCHAR COLLATE NOCASE,'Material' VARCHAR COLLATE NOCASE,'Style' VARCHAR COLLATE NOCASE,'Sex' VARCHAR COLLATE NOCASE,'Item' VARCHAR COLLATE NOCASE,'Authorisation' VARCHAR COLLATE NOCASE,'Goods_Name' VARCHAR COLLATE NOCASE,'Size_Class' VARCHAR COLLATE NOCASE,'Unit' VARCHAR COLLATE NOCASE,'NewOld' VARCHAR COLLATE NOCASE,'UnitPrice' NUMERIC,'Picture' VARCHAR COLLATE NOCASE,'Input_Date' DATETIME,'ProducingArea' VARCHAR COLLATE NOCASE,'ExecuteStandard' VARCHAR COLLATE NOCASE,'Material1' VARCHAR COLLATE NOCASE,'Material2' VARCHAR COLLATE NOCASE,'Material3' VARCHAR COLLATE NOCASE,'InsideMaterial' VARCHAR COLLATE NOCASE,'FillMaterial' VARCHAR COLLATE NOCASE,'Reserve1' VARCHAR COLLATE NOCASE,'Reserve2' VARCHAR COLLATE NOCASE,'Reserve3' VARCHAR COLLATE NOCASE,'Reserve4' VARCHAR COLLATE NOCASE,'ManuFacturer' VARCHAR COLLATE NOCASE,'Supply_No' VARCHAR COLLATE NOCASE,'WholeSalePrice' NUMERIC,'GoodsRemark' VARCHAR COLLATE NOCASE,'HelpRemember' VARCHAR COLLATE NOCASE,'SizeTypeID' VARCHAR COLLATE NOCASE,'DpPrice2' NUMERIC, 'DpPrice3' NUMERIC, 'DpPrice4' NUMERIC, 'DpPrice5' NUMERIC, 'DpPrice6' NUMERIC, 'DpPrice7' NUMERIC, 'DpPrice8' NUMERIC, 'DpPrice9' NUMERIC, 'DpPrice10' NUMERIC, 'DpPrice11' NUMERIC, 'DpPrice12' NUMERIC, 'BuPrice' NUMERIC, 'QiPrice' NUMERIC, 'PuPrice' NUMERIC, 'MaiPrice' NUMERIC, 'ShutOut' INTEGER, 'TaxRate' NUMERIC, 'UpdateTimestamp' BINARY(8), '_UpdateTimestamp' REAL,'Property' VARCHAR COLLATE NOCASE,'XingZhi' VARCHAR COLLATE NOCASE,'Category2' VARCHAR COLLATE NOCASE,'Designer' VARCHAR COLLATE NOCASE,'GoodsDate' VARCHAR COLLATE NOCASE,'EstimatedDeliveryDate' DATETIME,'Definition1' VARCHAR COLLATE NOCASE,'Definition2' VARCHAR COLLATE NOCASE,'Definition3' VARCHAR COLLATE NOCASE,'Definition4' VARCHAR COLLATE NOCASE,'Definition5' VARCHAR COLLATE NOCASE,'Definition6' VARCHAR COLLATE NOCASE,'Definition7' VARCHAR COLLATE NOCASE,'Definition8' VARCHAR COLLATE NOCASE);", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}GoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL );", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}DictGoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL , 'Color' VARCHAR COLLATE NOCASE );", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}GoodsLong' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'Long' VARCHAR COLLATE NOCASE NOT NULL);", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        // The staging UpdateTimeList has only Key and timestamp. ModuleID and
                        // Customer_ID are added as parameters when the rows are copied into the
                        // real table.
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}UpdateTimeList' ('Key' VARCHAR COLLATE NOCASE, 'UpdateTimestamp' REAL);", Temporary, PreTable);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        // No index is created on the staging UpdateTimeList. The key compare in
                        // its delete below therefore scans that table.
                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}Goods ON {0}Goods(Goods_No ASC)", PreTable);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}GoodsColor ON {0}GoodsColor(Goods_No ASC)", PreTable);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}GoodsLong ON {0}GoodsLong(Goods_No ASC)", PreTable);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format(@"CREATE INDEX IX_{0}DictGoodsColor ON {0}DictGoodsColor(Goods_No ASC)", PreTable);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        //保存数据至临时表
                        Common.UpdateData(fact, conn, PreTable + "Goods", dsGoods.Tables["Goods"]);
                        Thread.Sleep(1);

                        Common.UpdateData(fact, conn, PreTable + "GoodsColor", dsGoods.Tables["GoodsColor"]);
                        Thread.Sleep(1);

                        Common.UpdateData(fact, conn, PreTable + "DictGoodsColor", dsGoods.Tables["DictGoodsColor"]);
                        Thread.Sleep(1);

                        Common.UpdateData(fact, conn, PreTable + "GoodsLong", dsGoods.Tables["GoodsLong"]);
                        Thread.Sleep(1);

                        // The incoming DataSet must contain an "UpdateTimeList" table alongside
                        // Goods, GoodsColor, DictGoodsColor and GoodsLong.
                        Common.UpdateData(fact, conn, PreTable + "UpdateTimeList", dsGoods.Tables["UpdateTimeList"]);
                        Thread.Sleep(1);

                        //清空商品
                        StringBuilder sb = new StringBuilder();
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [Goods]");
                        sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}Goods] a", PreTable));
                        sb.AppendLine(" WHERE [Goods].Goods_No=a.Goods_No);");
                        cmd.CommandText = sb.ToString();
                        // count again counts the goods that already existed and guards the
                        // child-table deletes, as in the other overload. The UpdateTimeList delete
                        // and insert below run whatever count is.
                        int count = cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //保存商品
                        sb.Length = 0;
                        sb.AppendFormat("INSERT INTO [Goods] ({0}) SELECT {0} FROM [{1}Goods];", goodsFields, PreTable);
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新商品颜色
                        sb.Length = 0;
                        if (count >= 1)
                        {
                            sb.AppendLine("DELETE FROM [GoodsColor]");
                            sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}Goods] a", PreTable));
                            sb.AppendLine(" WHERE [GoodsColor].Goods_No=a.Goods_No);");
                        }
                        cmd.CommandText = sb.ToString();
                        if (count >= 1) cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新商品颜色
                        sb.Length = 0;
                        sb.AppendLine(string.Format("INSERT INTO  [GoodsColor] SELECT A.* FROM [{0}GoodsColor] A ", PreTable));
                        sb.AppendLine("LEFT OUTER JOIN [GoodsColor] B ON A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID");
                        sb.AppendLine("WHERE B.Goods_No IS NULL;");
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        //清空字典商品颜色
                        sb.Length = 0;
                        if (count >= 1)
                        {
                            sb.AppendLine("DELETE FROM [DictGoodsColor]");
                            sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}DictGoodsColor] a", PreTable));
                            sb.AppendLine(" WHERE [DictGoodsColor].Goods_No=a.Goods_No);");
                        }
                        cmd.CommandText = sb.ToString();
                        if (count >= 1) cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新字典商品颜色
                        sb.Length = 0;
                        sb.AppendLine(string.Format("INSERT INTO  [DictGoodsColor] SELECT * FROM [{0}DictGoodsColor];", PreTable));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        //清空长度
                        sb.Length = 0;
                        if (count >= 1)
                        {
                            sb.AppendLine("DELETE FROM [GoodsLong]");
                            sb.AppendLine(string.Format("WHERE EXISTS (SELECT Goods_No FROM [{0}Goods] a", PreTable));
                            sb.AppendLine(" WHERE [GoodsLong].Goods_No=a.Goods_No);");
                        }
                        cmd.CommandText = sb.ToString();
                        if (count >= 1) cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //更新长度
                        sb.Length = 0;
                        sb.AppendLine(string.Format("INSERT INTO [GoodsLong] SELECT A.* FROM [{0}GoodsLong] A", PreTable));
                        sb.AppendLine("LEFT OUTER JOIN [GoodsLong] B ON A.Goods_No = B.Goods_No AND A.Long = B.Long");
                        sb.AppendLine("WHERE B.Goods_No IS NULL;");
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);

                        //更新时间列表
                        sb.Length = 0;
                        // Only rows for module "Goods" and this customer whose key also appears in
                        // the incoming list are removed. Keys the server no longer sends stay
                        // behind.
                        sb.AppendLine("DELETE FROM [UpdateTimeList]");
                        sb.AppendLine(string.Format("WHERE EXISTS (SELECT * FROM [{0}UpdateTimeList] a", PreTable));
                        // Keys are compared after TRIM and IFNULL, so a NULL key and an empty or
                        // blank key count as the same key.
                        sb.AppendLine(" WHERE TRIM(IFNULL([UpdateTimeList].Key, '')) = TRIM(IFNULL(a.Key, '')) And ModuleID = ? And Customer_ID = ?);");
                        cmd.CommandText = sb.ToString();
                        // The parameters are positional "?" markers, so the order Add is called in
                        // must match their order in the SQL: module first, then customer.
                        DbParameter paraModuleID = fact.CreateParameter();
                        // ModuleID is the fixed text "Goods". IsExistGoods(customer_ID, user,
                        // goods) reads these rows back with the same ModuleID and Customer_ID and
                        // compares Key with Brand.
                        paraModuleID.Value = "Goods";
                        cmd.Parameters.Add(paraModuleID);
                        DbParameter paraCustomerID = fact.CreateParameter();
                        // customerID goes in unchanged, without Trim or ToUpper, so later reads
                        // must pass the same text to find these rows.
                        paraCustomerID.Value = customerID;
                        cmd.Parameters.Add(paraCustomerID);
                        // Deleting before inserting makes a key sent again replace its old
                        // timestamp instead of leaving two rows. For example, a local key 'A' with
                        // timestamp 5 and an incoming 'A' with 9 end as one row with 9, provided
                        // the staged list holds 'A' only once.
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        //保存时间列表
                        sb.Length = 0;
                        // The same two parameter objects are added again for the insert. The
                        // ModuleID and Customer_ID placeholders come first in the SELECT.
                        sb.AppendLine(string.Format("INSERT INTO [UpdateTimeList] SELECT ? AS ModuleID, ? AS Customer_ID, Key, UpdateTimeStamp FROM [{0}UpdateTimeList];", PreTable));
                        // INSERT without a column list maps by position, so the local
                        // UpdateTimeList must have ModuleID, Customer_ID, Key and UpdateTimestamp
                        // in that order for the four selected values to land in the right columns.
                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Add(paraModuleID);
                        cmd.Parameters.Add(paraCustomerID);
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                    }
                    // One commit covers both the goods replacement and the UpdateTimeList refresh.
                    // A failure in the timestamp step therefore also leaves the goods tables
                    // unchanged.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 根据品牌获取最大时间戳
        /// </summary>
        public DataTable GetMaxTimestampByBrand(string customerID)
        {
            // Groups by IFNULL(Brand, ''), so goods with no brand and goods with an empty brand
            // share one row whose Brand is ''. UpdateTimeStamp is the largest _UpdateTimeStamp in
            // each group, and it is NULL when no row in the group has one. The returned table
            // stays usable after the connection closes, because Fill loads the rows into the
            // DataSet.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    StringBuilder sbCommand = new StringBuilder();
                    sbCommand.AppendLine("SELECT IFNULL(Brand, '') AS [Brand], MAX(_UpdateTimeStamp) AS UpdateTimeStamp FROM [Goods] ");
                    sbCommand.AppendLine("Group By IFNULL(Brand, '')");
                    cmd.CommandText = sbCommand.ToString();
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取商品最大时间戳
        /// </summary>
        public long GetMaxGoodsTimestamp()
        {
            // Reads the largest _UpdateTimestamp over all Goods rows. On an empty table MAX gives
            // NULL, and the result is whatever ConvertService.ConvertToInt64 makes of it. The
            // stored value is REAL and goes through that conversion to a long.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            long maxTime = 0;
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT MAX(_UpdateTimestamp) FROM Goods";
                    maxTime = ConvertService.ConvertToInt64(cmd.ExecuteScalar());
                }
            }
            return maxTime;
        }
        /// <summary>
        /// 根据品牌获取最大商品时间戳
        /// </summary>
        public long GetMaxGoodsTimestamp(string brand)
        {
            // Same as the parameterless overload, but limited to one brand. A brand with no goods
            // gives a NULL maximum, which goes through the same conversion. A null brand throws at
            // Trim before any query runs.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            long maxTime = 0;
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    StringBuilder sbCommand = new StringBuilder();
                    sbCommand.AppendLine("SELECT MAX(_UpdateTimestamp) FROM Goods");
                    sbCommand.AppendLine("WHERE Brand=?");
                    cmd.CommandText = sbCommand.ToString();
                    var para = fact.CreateParameter();
                    // The brand is trimmed and upper-cased before the compare, so callers may pass
                    // it in any case or with padding.
                    para.Value = brand.Trim().ToUpper();
                    cmd.Parameters.Add(para);
                    maxTime = ConvertService.ConvertToInt64(cmd.ExecuteScalar());
                }
            }
            return maxTime;
        }

        /// <summary>
        /// 获取指定商品
        /// </summary>
        public DataTable GetGoods(string goods)
        {
            // Returns every Goods column for one goods number and leaves out shut-out goods, where
            // only a ShutOut of NULL or 0 passes. The number is normalised by
            // GenericBusiness.GetGoods rather than the Trim/ToUpper used elsewhere. An unknown or
            // shut-out goods gives an empty table, which the two price methods turn into -1.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraGoods = fact.CreateParameter();
                    paraGoods.Value = GenericBusiness.GetGoods(goods);
                    cmd.Parameters.Add(paraGoods);
                    // The parameter is positional, so adding it before CommandText is set works.
                    // What matters is that the order of the Adds matches the order of the '?'
                    // markers.
                    cmd.CommandText = "SELECT * FROM [Goods] WHERE Goods_No=? AND (shutout is null or shutout=0)";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        ///  是否存在指定商品
        /// </summary>
        public bool IsExistGoods(string user, string goods)
        {
            // Answers with up to three queries: an unrestricted check when user is empty, then the
            // user's '全部' right, then either an unrestricted count or a brand-joined count. Every
            // count ignores shut-out goods. Example: user 'U1' with a RightBrand row ('U1','A')
            // and no '全部' row; goods 'X' of brand 'A' gives a join count of 1 and true, while
            // goods 'Y' of brand 'B' gives false.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraUser = fact.CreateParameter();
                    // user is used with ToUpper before the emptiness check below, so a null user
                    // throws here rather than taking the empty-user branch.
                    paraUser.Value = user.ToUpper().Trim();
                    DbParameter paraGoods = fact.CreateParameter();
                    // goods is also upper-cased and trimmed before use, so a null goods throws
                    // here as well.
                    paraGoods.Value = goods.ToUpper().Trim();
                    int intCount = 0;

                    // An empty user is first given the unrestricted lookup. If that finds nothing,
                    // it still falls through to the rights checks below.
                    if (string.IsNullOrEmpty(user))
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM [Goods] WHERE Goods_No=? AND (shutout is null or shutout=0)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraGoods);
                        object objCount = cmd.ExecuteScalar();
                        // int.TryParse leaves intCount at 0 when the scalar does not parse, which
                        // reads as not found and lets the method go on to the rights checks.
                        int.TryParse(objCount.ToString(), out intCount);
                        if (intCount >= 1) return true;
                    }

                    // intCount is reset so a result from the empty-user check cannot carry into
                    // the rights check.
                    intCount = 0;
                    // '全部' is the brand value that grants every brand. A single matching
                    // RightBrand row is enough.
                    cmd.CommandText = "SELECT COUNT(*) FROM [RightBrand] WHERE UserNo=? AND Brand='全部'";
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(paraUser);
                    object objCountUser = cmd.ExecuteScalar();
                    int.TryParse(objCountUser.ToString(), out intCount);
                    if (intCount >= 1)
                    {
                        // With the '全部' right, the goods only has to exist and not be shut out.
                        // Its brand is not checked, so a goods with a NULL brand also passes.
                        cmd.CommandText = "SELECT COUNT(*) FROM [Goods] WHERE Goods_No=? AND (shutout is null or shutout=0)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraGoods);
                    }
                    else
                    {
                        StringBuilder sbCmdText = new StringBuilder();
                        // The INNER JOIN on Brand means a goods whose Brand is NULL never matches
                        // here, because NULL = NULL is not true in SQL. Such goods are found only
                        // through the '全部' right or the empty-user check.
                        sbCmdText.AppendLine("SELECT COUNT(0) FROM [Goods] g");
                        sbCmdText.AppendLine("INNER JOIN [RightBrand] rb ON g.Brand=rb.Brand");
                        sbCmdText.AppendLine("WHERE rb.UserNo=? AND g.Goods_No=? AND (g.shutout is null or g.shutout=0)");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraUser);
                        cmd.Parameters.Add(paraGoods);
                        cmd.CommandText = sbCmdText.ToString();
                    }
                    object objCountGoods = cmd.ExecuteScalar();
                    intCount = 0;
                    int.TryParse(objCountGoods.ToString(), out intCount);
                    return intCount >= 1;
                }
            }
        }

        /// <summary>
        ///  是否存在指定商品(商品按客户控制)
        /// </summary>
        public bool IsExistGoods(string customer_ID, string user, string goods)
        {
            // Follows the same three steps as IsExistGoods(user, goods), but each goods query is
            // also limited to the customer's brand keys when isCheckGoodsList is set. The builder
            // sb is reused across the queries, so each query clears it first.
            StringBuilder sb = new StringBuilder();
            bool isCheckGoodsList = false;
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraUser = fact.CreateParameter();
                    paraUser.Value = user.ToUpper().Trim();
                    DbParameter paraGoods = fact.CreateParameter();
                    paraGoods.Value = goods.ToUpper().Trim();
                    DbParameter paraCustomer = fact.CreateParameter();
                    // customer_ID goes in as given, without trimming or a case change, which is
                    // the same form in which WriteGoods stores Customer_ID.
                    paraCustomer.Value = customer_ID;
                    int intCount = 0;

                    // The customer's list is the set of UpdateTimeList keys stored for ModuleID
                    // 'Goods' by WriteGoods(dsGoods, trimNo, customerID). A null or empty
                    // customer_ID skips this lookup and leaves isCheckGoodsList false, so
                    // paraCustomer is never bound.
                    if (!string.IsNullOrEmpty(customer_ID))
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT COUNT(*) FROM UpdateTimeList");
                        sb.AppendLine("WHERE Customer_ID=?");
                        sb.AppendLine("AND ModuleID = 'Goods'");
                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraCustomer);
                        object objCount = cmd.ExecuteScalar();
                        int.TryParse(objCount.ToString(), out intCount);
                        // The customer's goods list is applied only when it has at least one row.
                        // An empty list means no customer restriction at all.
                        isCheckGoodsList = intCount >= 1;
                    }

                    if (string.IsNullOrEmpty(user))
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT COUNT(*) FROM [Goods]");
                        sb.AppendLine("WHERE Goods_No=? AND (shutout is null or shutout=0)");
                        sb.AppendLine("");
                        // Each optional brand filter adds one more "?" placeholder, so
                        // paraCustomer is added last, only under the same condition, to keep the
                        // positions aligned.
                        if (isCheckGoodsList)
                        {
                            // Key is compared with Brand as stored, without the TRIM and IFNULL
                            // that the delete in WriteGoods applies to keys. A goods with a NULL
                            // brand never passes this filter.
                            sb.AppendLine("AND Brand IN (SELECT key FROM UpdateTimeList WHERE Customer_ID=? AND ModuleID = 'Goods')");
                        }
                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraGoods);
                        if (isCheckGoodsList) cmd.Parameters.Add(paraCustomer);
                        object objCount = cmd.ExecuteScalar();
                        int.TryParse(objCount.ToString(), out intCount);
                        if (intCount >= 1) return true;
                    }

                    intCount = 0;
                    sb.Clear();
                    sb.AppendLine("SELECT COUNT(*) FROM [RightBrand] WHERE UserNo=? AND Brand='全部'");
                    sb.Append("");
                    // The customer's brand list limits the goods query below, not this right.
                    cmd.CommandText = sb.ToString();
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(paraUser);
                    object objCountUser = cmd.ExecuteScalar();
                    int.TryParse(objCountUser.ToString(), out intCount);
                    // Example: customer 'C1' has keys 'A' and 'B', so isCheckGoodsList is true. A
                    // user with the '全部' right who asks for a goods of brand 'C' then gets false,
                    // because the filter below still applies.
                    if (intCount >= 1)
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT COUNT(*) FROM [Goods] WHERE Goods_No=? AND (shutout is null or shutout=0)");
                        sb.AppendLine("");
                        if (isCheckGoodsList)
                        {
                            sb.AppendLine("AND Brand IN (SELECT key FROM UpdateTimeList WHERE Customer_ID=? AND ModuleID = 'Goods')");
                        }
                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraGoods);
                        if (isCheckGoodsList) cmd.Parameters.Add(paraCustomer);
                    }
                    else
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT COUNT(0) FROM [Goods] g");
                        sb.AppendLine("INNER JOIN [RightBrand] rb ON g.Brand=rb.Brand");
                        // In this brand-joined branch the placeholders are UserNo, Goods_No and
                        // then, when filtering, Customer_ID. The Adds below follow that same
                        // order.
                        sb.AppendLine("WHERE rb.UserNo=? AND g.Goods_No=? AND (g.shutout is null or g.shutout=0)");
                        if (isCheckGoodsList)
                        {
                            sb.AppendLine("AND g.Brand IN (SELECT key FROM UpdateTimeList WHERE Customer_ID=? AND ModuleID = 'Goods')");
                        }
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraUser);
                        cmd.Parameters.Add(paraGoods);
                        if (isCheckGoodsList) cmd.Parameters.Add(paraCustomer);
                        cmd.CommandText = sb.ToString();
                    }
                    object objCountGoods = cmd.ExecuteScalar();
                    intCount = 0;
                    int.TryParse(objCountGoods.ToString(), out intCount);
                    return intCount >= 1;
                }
            }
        }

        //自定义特殊函数
        /// <summary>
        /// 获取商品对应颜色名
        /// </summary>
        public string GetGoodsColor(string goods, string colorId)
        {
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Both values are trimmed and upper-cased, and the Adds follow the '?' order:
                    // goods number first, colour ID second.
                    DbParameter paraGoods = fact.CreateParameter();
                    paraGoods.Value = goods.Trim().ToUpper();
                    cmd.Parameters.Add(paraGoods);
                    DbParameter paraColorId = fact.CreateParameter();
                    paraColorId.Value = colorId.Trim().ToUpper();
                    cmd.Parameters.Add(paraColorId);
                    // vGoodsColor gives the goods-specific colour name when one exists and
                    // otherwise the shared DictColor name (see UpdateTable).
                    cmd.CommandText = "SELECT Color FROM vGoodsColor WHERE Goods_No=? AND ColorId=?";
                    // ExecuteScalar takes the first row. If the view yields more than one row for
                    // the pair, for example from repeated DictGoodsColor rows, only the first name
                    // is returned.
                    object objColor = cmd.ExecuteScalar();
                    // A missing colour and a NULL name both return "" rather than null.
                    if (objColor != DBNull.Value && objColor != null) return objColor.ToString();
                    return "";
                }
            }
        }
        /// <summary>
        /// 获取商品对应颜色
        /// </summary>
        public DataTable GetGoodsColor(string goods)
        {
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraGoods = fact.CreateParameter();
                    paraGoods.Value = goods.Trim().ToUpper();
                    cmd.Parameters.Add(paraGoods);
                    // Returns every GoodsColor column plus the resolved Color column. An unknown
                    // goods gives an empty table, not null.
                    cmd.CommandText = "SELECT * FROM vGoodsColor WHERE Goods_No=?";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
        /// <summary>
        /// 获取商品对应长
        /// </summary>
        public DataTable GetGoodsLong(string goods)
        {
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraGoods = fact.CreateParameter();
                    paraGoods.Value = goods.Trim().ToUpper();
                    cmd.Parameters.Add(paraGoods);
                    // Reads GoodsLong directly, where each row is one allowed Long value for the
                    // goods. The input is trimmed and upper-cased, and the stored value is
                    // compared as it is.
                    cmd.CommandText = "SELECT * FROM [GoodsLong] WHERE Goods_No=?";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }
        /// <summary>
        /// 根据商品获取尺码
        /// </summary>
        public DataTable GetGoodsSize(string goods)
        {
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraGoods = fact.CreateParameter();
                    // The number is normalised like GetGoods rather than with Trim/ToUpper. Unlike
                    // GetGoods, shut-out goods are not excluded here.
                    paraGoods.Value = GenericBusiness.GetGoods(goods);
                    cmd.Parameters.Add(paraGoods);
                    // Sizes come from the good's Size_Class, ordered by DisplayIndex. An unknown
                    // good yields an empty table.
                    cmd.CommandText = "SELECT s.* FROM [DictSize] s INNER JOIN [Goods] g ON s.Size_Class=g.Size_Class WHERE g.Goods_No=? ORDER BY s.DisplayIndex";
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 根据用户获取商品表
        /// </summary>
        public DataTable GetGoodsTableByUser(string user, string goods_no)
        {
            // These four columns are the default projection when no price column is wanted.
            string[] lsField = new string[] { "g.Goods_No", "g.Goods_Name", "g.HelpRemember", "g.GoodsRemark" };
            // No price column is selected on this path. A caller that reads UnitPrice has to go
            // through GetGoodsTableByUserIncludeDbPrice.
            return GetGoodsTableByUser(user, goods_no, lsField);
        }

        /// <summary>
        /// 根据用户获取商品表
        /// </summary>
        public DataTable GetGoodsTableByUserIncludeDbPrice(string customerID, string user, string goods_no)
        {
            // The price column name comes from the customer settings. If Goods lacks it, the
            // default projection is used, with no UnitPrice column.
            string dbPriceFieldName = new CustomerBusiness().GetDpPriceFieldNameByCustomer(customerID);
            if (new GenericBusiness().ExistsField("Goods", dbPriceFieldName))
            {
                // The price field is added without the g. prefix and renamed UnitPrice, so in this
                // branch the result's price column is called UnitPrice whichever DpPrice field the
                // customer uses.
                string[] lsField = new string[] { "g.Goods_No", "g.Goods_Name", "g.HelpRemember", "g.GoodsRemark", dbPriceFieldName + " AS UnitPrice" };
                return GetGoodsTableByUser(user, goods_no, lsField);
            }
            else
            {
                return GetGoodsTableByUser(user, goods_no);
            }
        }

        /// <summary>
        /// 根据用户获取商品表
        /// </summary>
        public DataTable GetGoodsTableByUser(string user, string goods_no, string[] lsFieldName)
        {
            // A null user or goods_no throws at Trim before any SQL is built.
            user = user.Trim().ToUpper();
            // The search text becomes a LIKE pattern matching anywhere: "ab" gives "%AB%". The
            // single-quote doubling is not needed, because the value goes in as a parameter, and a
            // literal quote in the search text is matched as two quotes.
            goods_no = "%" + goods_no.Trim().ToUpper().Replace("'", "''") + "%";
            StringBuilder sbFields = new StringBuilder();
            // Each entry is followed by a comma, and the last comma is removed below. For example,
            // {"g.Goods_No","g.Goods_Name"} gives "g.Goods_No,g.Goods_Name".
            foreach (string tempFName in lsFieldName)
            {
                sbFields.AppendFormat("{0},", tempFName);
            }
            // An empty field list falls back to g.*.
            if (sbFields.Length >= 1)
                sbFields.Remove(sbFields.Length - 1, 1);
            else
                sbFields.Append("g.*");
            StringBuilder sbCommand = new StringBuilder();
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraUser = fact.CreateParameter();
                    paraUser.Value = user.ToUpper().Trim();
                    // The same pattern is bound three times because the SQL has three '?' markers,
                    // for Goods_No, HelpRemember and Goods_Name, and each positional marker needs
                    // its own parameter.
                    DbParameter paraGoodsNo1 = fact.CreateParameter();
                    // Goods_No is matched as stored, while HelpRemember and Goods_Name are trimmed
                    // and upper-cased first. A '%' or '_' typed in the search acts as a LIKE
                    // wildcard, because it is not escaped.
                    paraGoodsNo1.Value = goods_no;
                    DbParameter paraGoodsNo2 = fact.CreateParameter();
                    paraGoodsNo2.Value = goods_no;
                    DbParameter paraGoodsNo3 = fact.CreateParameter();
                    paraGoodsNo3.Value = goods_no;
                    // The '全部' check chooses between two queries. With it, all goods that are not
                    // shut out are searched. Without it, only goods whose brand appears in the
                    // user's RightBrand rows are searched.
                    cmd.CommandText = "SELECT COUNT(*) FROM [RightBrand] WHERE UserNo=? AND Brand='全部'";
                    cmd.Parameters.Add(paraUser);
                    object ojbCount = cmd.ExecuteScalar();
                    int count = 0;
                    int.TryParse(ojbCount.ToString(), out count);

                    if (count >= 1)
                    {
                        // lsFieldName is pasted into the SQL text as is, so callers must pass only
                        // trusted column expressions.
                        cmd.CommandText = "SELECT " + sbFields.ToString() + " FROM [Goods] g WHERE (g.shutout is null or g.shutout=0) \r\n                                    AND (g.Goods_No LIKE ? OR UPPER(TRIM(g.HelpRemember)) LIKE ? OR UPPER(TRIM(g.Goods_Name)) LIKE ?)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraGoodsNo1);
                        cmd.Parameters.Add(paraGoodsNo2);
                        cmd.Parameters.Add(paraGoodsNo3);
                    }
                    else
                    {
                        sbCommand.Length = 0;
                        // DISTINCT removes duplicates that the join could produce if RightBrand
                        // holds the same brand twice for one user.
                        sbCommand.AppendLine("SELECT DISTINCT " + sbFields.ToString() + " FROM [Goods] g");
                        sbCommand.AppendLine("INNER JOIN [RightBrand] rb ON g.Brand=rb.Brand");
                        sbCommand.AppendLine("WHERE (g.shutout is null or g.shutout=0) AND rb.UserNo=? \r\n                                            AND (g.Goods_No LIKE ? OR UPPER(TRIM(g.HelpRemember)) LIKE ? OR UPPER(TRIM(g.Goods_Name)) LIKE ?)");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(paraUser);
                        cmd.Parameters.Add(paraGoodsNo1);
                        cmd.Parameters.Add(paraGoodsNo2);
                        cmd.Parameters.Add(paraGoodsNo3);
                        cmd.CommandText = sbCommand.ToString();
                    }
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }


        /// <summary>
        /// 获取指定商品按客户显示的单价
        /// </summary>
        public decimal GetGoodsDpPriceByCustomer(string customer, string goods)
        {
            // GetGoods leaves out shut-out goods, so a shut-out goods also returns -1 here.
            DataTable dt = GetGoods(goods);
            // -1 means the good was not found or the price column does not exist; 0 means the
            // price is NULL or could not be parsed.
            if (dt.Rows.Count <= 0) return -1.0M;
            string fieldName = new CustomerBusiness().GetDpPriceFieldNameByCustomer(customer);
            if (!dt.Columns.Contains(fieldName)) return -1.0M;
            decimal dRet = 0.0M;
            // Only the first returned row is read. The value is converted through its string form,
            // so a stored 12.5 gives 12.5M, and text that does not parse as a decimal leaves dRet
            // at 0.
            object objValue = dt.Rows[0][fieldName];
            if (objValue == DBNull.Value || objValue == null) return dRet;
            decimal.TryParse(objValue.ToString(), out dRet);
            return dRet;
        }

        /// <summary>
        /// 获取指定商品按客户显示的批发单价
        /// </summary>
        public decimal GetGoodsBatchDpPriceByCustomer(string customer, string goods)
        {
            // This method and GetGoodsDpPriceByCustomer share the same shape and return codes. A
            // change to the codes has to be made in both.
            DataTable dt = GetGoods(goods);
            if (dt.Rows.Count <= 0) return -1.0M;
            // Same rules as GetGoodsDpPriceByCustomer, but uses the customer's batch (balance)
            // price column.
            string fieldName = new CustomerBusiness().GetBalanceDpPriceFieldNameByCustomer(customer);
            if (!dt.Columns.Contains(fieldName)) return -1.0M;
            decimal dRet = 0.0M;
            object objValue = dt.Rows[0][fieldName];
            if (objValue == DBNull.Value || objValue == null) return dRet;
            decimal.TryParse(objValue.ToString(), out dRet);
            return dRet;
        }

        /// <summary>
        /// 清空商品单价
        /// </summary>
        public void ZeroDpPrice()
        {
            // The update has no WHERE clause, so it zeroes these prices on every goods row,
            // shut-out ones included, in a single statement.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Only UnitPrice and DpPrice2 to DpPrice12 are zeroed. WholeSalePrice,
                    // BuPrice, QiPrice, PuPrice and MaiPrice keep their values.
                    cmd.CommandText = "UPDATE Goods SET UnitPrice=0,DpPrice2=0,DpPrice3=0,DpPrice4=0,DpPrice5=0,DpPrice6=0,DpPrice7=0,DpPrice8=0,DpPrice9=0,DpPrice10=0,DpPrice11=0,DpPrice12=0";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 根据设置获得条形码
        /// </summary>
        public static string GetBarcodeByOption(string userNo, string customerId, string barcode)
        {
            // A null or empty barcode is returned unchanged before any settings or options are
            // read.
            if (string.IsNullOrEmpty(barcode)) return barcode;
            string barcodeRet = barcode;
            string barcodeTemp = barcode;
            string intStartNum = "0";
            string intEndNum = "0";
            // The settings table decides the path. No rows means the two option values are used.
            // Any rows means the options are ignored and each row is tried in turn.
            DataTable dtObject = new BarcodeSettingBusiness().GetBarcodeSettingData();
            BarcodeBusiness bcBusiness = new BarcodeBusiness();

            if (dtObject == null || dtObject.Rows.Count == 0)
            {
                OptionsBusiness bll = new OptionsBusiness();
                intStartNum = bll.GetValue("BarcodeStartNum").Trim();
                intEndNum = bll.GetValue("BarcodeEndNum").Trim();
                // Options path: both numbers must be set and non-zero. StartNum is 1-based and
                // EndNum is used as a length capped at what is left after the start, e.g. start 2,
                // end 5 on "ABCDEFG" gives "BCDEF".
                if (intStartNum != "0" && intStartNum != "" && intEndNum != "0" && intEndNum != "")
                {
                    int s1 = ConvertService.ConvertToInt(intEndNum);
                    int start = ConvertService.ConvertToInt(intStartNum) - 1;
                    // This step caps the length at what is left after the start. For example,
                    // "ABC" with start 2 and end 5 gives min(5, 3-1) = 2 and returns "BC".
                    if (s1 > barcode.Length - start)
                    {
                        s1 = barcode.Length - start;
                    }
                    // This path returns the cut without checking the Barcode table, unlike the
                    // settings-row path below.
                    return barcode.Substring(start, s1);
                }
            }
            else
            {
                // Rows are tried in table order, and the first cut that exists as a barcode for
                // the user wins. If none does, the uncut code is returned at the end.
                foreach (DataRow dr in dtObject.Rows)
                {
                    int iLength = ConvertService.ConvertToInt(dr["Length"]);
                    // A Length of 0 or less applies the row to codes of any length. Otherwise only
                    // codes of exactly that length use it.
                    if (iLength >= 1 && barcode.Length != iLength)
                    {
                        continue;
                    }
                    // An empty StartBit is treated as "0", which selects the trailing-drop rule
                    // below.
                    intStartNum = ConvertService.ConvertToString(dr["StartBit"]);
                    if (string.IsNullOrEmpty(intStartNum))
                    {
                        intStartNum = "0";
                    }
                    intEndNum = ConvertService.ConvertToString(dr["EndBit"]);
                    // s1 and s2 are the numeric forms used for cutting, while the string forms
                    // decide which rule applies. A StartBit stored as "00" therefore does not take
                    // the "0" branches.
                    int s1 = ConvertService.ConvertToInt(intStartNum), s2 = ConvertService.ConvertToInt(intEndNum);
                    // A row with both bits 0 leaves the code as it is and is skipped without a
                    // lookup.
                    if (intStartNum == "0" && intEndNum == "0")
                    {
                    }
                    else
                    {
                        // StartBit 0 means EndBit is a count of trailing characters to drop:
                        // "ABCDEFG" with EndBit 2 gives "ABCDE".
                        if (intStartNum == "0")
                        {
                            // A drop count larger than the code leaves barcodeTemp unchanged
                            // instead of cutting. barcodeTemp starts as the full code, so the
                            // lookup then tests the full code or an earlier row's cut.
                            if (barcode.Length - s2 >= 0)
                            {
                                barcodeTemp = barcode.Substring(0, barcode.Length - s2);
                            }
                        }
                        else
                        {
                            // Otherwise StartBit and EndBit are 1-based inclusive positions: 3 and
                            // 5 on "ABCDEFG" give "CDE". When the bounds do not fit, barcodeTemp
                            // keeps its previous value.
                            if (s1 - 1 >= 0 && s2 - s1 + 1 >= 0 && s1 - 1 <= barcodeRet.Length && s2 - s1 + 1 <= barcodeRet.Length && s2 <= barcodeRet.Length)
                            {
                                // The bounds are checked against barcodeRet, which equals the code
                                // as passed in. The end must not pass the code length, so start 3
                                // and end 9 on "ABCDEFG" fail the s2 check and no cut is made.
                                barcodeTemp = barcode.Substring(s1 - 1, s2 - s1 + 1);
                            }
                        }
                        // A cut is accepted only if that barcode exists for the user. Otherwise
                        // the next settings row is tried.
                        if (bcBusiness.IsExistBarcode(userNo, barcodeTemp)) return barcodeTemp;
                    }
                }
            }
            // barcodeRet is never reassigned, so this returns the code exactly as passed in.
            return barcodeRet;
        }
        /// <summary>
        /// 重新按设置设置条形码
        /// </summary>
        public static void ResetBarcodeByOption(string userNo, string customerId, DataTable dtBarcode)
        {
            // The scanned code is kept as OldBarcode, and the new Barcode column holds the cut
            // code used for lookups.
            dtBarcode.Columns["Barcode"].ColumnName = "OldBarcode";//原始条码
            // The table must have a Barcode column and no OldBarcode column, or the rename above
            // throws. The new column is added by name only, which gives a string column.
            dtBarcode.Columns.Add("Barcode");
            foreach (DataRow dr in dtBarcode.Rows)
            {
                // The old code is trimmed and upper-cased before cutting, so the cut code and its
                // lookup use that form, while OldBarcode keeps the original text.
                string oldBarcode = ConvertService.ConvertToString(dr["OldBarcode"]).Trim().ToUpper();
                dr["Barcode"] = GetBarcodeByOption(userNo, customerId, oldBarcode);
            }
            // AcceptChanges marks the rows unchanged so later writers see them as plain data.
            dtBarcode.AcceptChanges();
        }

        /// <summary>
        /// 根据条码表获取商品数据表
        /// </summary>
        public DataSet GetGoodsInfoByBarcode(string userNo, string customerId, DataSet dsBarcode, bool stock)
        {
            // This overload renames columns on the caller's own table. The "条形码" and "数量" columns
            // must exist, and the caller's table is changed.
            DataTable dtBarcode = dsBarcode.Tables[0];
            dtBarcode.Columns["条形码"].ColumnName = "Barcode";
            dtBarcode.Columns["数量"].ColumnName = "Quantity";
            // Cutting happens before any database work, so the table written to the temp table
            // already holds both OldBarcode and the cut Barcode.
            ResetBarcodeByOption(userNo, customerId, dtBarcode);
            // userNo and customerId are trimmed and upper-cased only after ResetBarcodeByOption
            // has been given the raw values.
            userNo = userNo.Trim().ToUpper();
            customerId = customerId.Trim().ToUpper();
            string dpPriceFieldName = new CustomerBusiness().GetDpPriceFieldNameByCustomer(customerId);
            DictSizeBusiness bllDictSize = new DictSizeBusiness();
            int maxSizeCount = bllDictSize.GetMaxSizeCount();
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                #region 获取品牌全部权限标记
                // With the '全部' right, the brand check near the end is skipped. Each resolved line
                // then keeps the Status left by the other checks.
                bool isHasRightBrandSqlServer = false;
                using (DbCommand cmd = conn.CreateCommand())
                {
                    var cmdText = "SELECT COUNT(0) FROM RightBrand WHERE UserNo=? AND Brand='全部'";
                    cmd.CommandText = cmdText;

                    var p0 = fact.CreateParameter();
                    p0.Value = userNo;
                    cmd.Parameters.Add(p0);

                    // COUNT(0) counts rows just as COUNT(*) does, and a single '全部' row is enough.
                    isHasRightBrandSqlServer = ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
                }
                #endregion

                #region 获取客户是否可以负库存
                bool isAllowMinusStock = false;
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // AllowMinusStock is read through ConvertService.ConvertToInt, and a value of
                    // 1 or more counts as allowed.
                    var cmdText = "SELECT AllowMinusStock FROM Customer WHERE Customer_ID=?";
                    cmd.CommandText = cmdText;

                    var p0 = fact.CreateParameter();
                    p0.Value = customerId;
                    cmd.Parameters.Add(p0);

                    isAllowMinusStock = ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
                }
                #endregion

                //将条码表上传到临时表
                string sourceTable = "##" + Guid.NewGuid().ToString("N");
                // Temp table names are '##' followed by a fresh GUID without dashes, so separate
                // calls do not share names, and the names are always written in brackets. The cut
                // barcode table, with OldBarcode, Barcode and Quantity, is written on this
                // connection, and the later joins read those three columns from it.
                new GenericBusiness().WriteTableToDB(fact, conn, null, dtBarcode, sourceTable, true, true);
                //创建目标临时表
                string tempTableName = "##" + Guid.NewGuid().ToString("N");
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Status starts at 0 for every resolved line, and the checks below make it
                    // negative: -4 no goods, -5 no colour, -6 no length, -7 no size, -2 no brand
                    // right. Lines for unknown codes are added later with -1. A 0 in the result
                    // means the line passed every check.
                    var cmdText = string.Format(@"CREATE TEMP TABLE [{0}] (OldBarcode VARCHAR(50),Barcode VARCHAR(50),Counts INTEGER,GoodsID  VARCHAR(50),GoodsName VARCHAR(50)
                            ,Pattern VARCHAR(50),Item VARCHAR(50),UnitPrice NUMERIC,ColorID VARCHAR(50),ColorName VARCHAR(50)
                            ,GoodsLong VARCHAR(50),GoodsSize VARCHAR(50),Money NUMERIC,FieldName VARCHAR(50),StockQuantity INTEGER
                            ,Status INTEGER,Brand VARCHAR(50))
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //从条码表向目标临时表插入数据
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // dpPriceFieldName is pasted into the SQL text, so it must be a real Goods
                    // column; price and money both come from it.
                    var cmdText = string.Format(@"INSERT INTO [{0}]
                        (OldBarcode,Barcode,Counts,GoodsID,GoodsName,Pattern,Item,UnitPrice,ColorID,ColorName,GoodsLong,GoodsSize
                            ,Money,FieldName,StockQuantity,Status,Brand)
                        SELECT a.OldBarcode,a.Barcode,a.Quantity,g.Goods_No,g.Goods_Name,g.Pattern,g.Item
                            ,g.{1},bar.ColorID,clr.Color,bar.Long,bar.Size GoodsSize
                            ,g.{1}*a.Quantity,s.FieldName,0,0,g.Brand
                        FROM [{2}] a
                            INNER JOIN Barcode bar ON a.Barcode=bar.Barcode
                            LEFT JOIN Goods g ON bar.Goods_No=g.Goods_No
                            LEFT JOIN vGoodsColor clr ON bar.Goods_No=clr.Goods_No AND bar.ColorID=clr.ColorID
                            LEFT JOIN DictSize s ON g.Size_Class=s.Size_Class AND bar.Size=s.Size
                    ", tempTableName, dpPriceFieldName, sourceTable);
                    // The INNER JOIN with Barcode keeps only scanned codes that exist as barcodes,
                    // one line per matching Barcode row. Money is price times quantity, so price
                    // 80 and quantity 3 give 240. The LEFT JOINs keep the line when the goods,
                    // colour or size is missing and leave those columns NULL for the checks.
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记没有商品的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Each check sets Status only where it is still 0, so a row keeps the first
                    // failure found, in the order goods, colour, length, size, brand.
                    var cmdText = string.Format(@"UPDATE [{0}] AS a SET Status=-4
                        WHERE a.Status=0 AND NOT EXISTS (SELECT * FROM Goods g WHERE a.GoodsID=g.Goods_No)
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记没有颜色的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The colour check reads vGoodsColor, which lists GoodsColor pairs, so a
                    // colour with no name still passes. A NULL ColorID from the barcode never
                    // matches and gives -5.
                    var cmdText = string.Format(@"UPDATE [{0}] AS a SET Status=-5
                        WHERE a.Status=0 AND NOT EXISTS (SELECT * FROM vGoodsColor clr WHERE a.GoodsID=clr.Goods_No AND a.ColorID=clr.ColorID)
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记还没有长的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Equality with NULL is never true, so a barcode whose Long is NULL is marked
                    // -6. A goods with no GoodsLong rows at all gets -6 on every line that reaches
                    // this check.
                    var cmdText = string.Format(@"UPDATE [{0}] AS a SET Status=-6
                        WHERE a.Status=0 AND NOT EXISTS (SELECT * FROM GoodsLong l WHERE a.GoodsID=l.Goods_No AND a.GoodsLong=l.Long)
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记没有尺码的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // FieldName comes from the DictSize join on the goods' Size_Class and the
                    // barcode's Size. An unmatched size leaves FieldName NULL, and the line
                    // becomes -7.
                    var cmdText = string.Format(@"UPDATE [{0}] AS a SET Status=-7
                        WHERE a.Status=0 AND IFNULL(FieldName,'')=''
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记无此品牌权限的记录
                if (!isHasRightBrandSqlServer)
                {
                    //标记没有此品牌权限的纪录
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // A line whose Brand is NULL cannot match any RightBrand row, so it
                        // becomes -2 for a user without '全部'.
                        var cmdText = string.Format(@"UPDATE [{0}] AS a SET Status=-2
                            WHERE a.Status=0 AND NOT EXISTS (SELECT * FROM RightBrand rb WHERE rb.UserNo=? AND a.Brand=rb.Brand)
                        ", tempTableName);
                        cmd.CommandText = cmdText;
                        var p0 = fact.CreateParameter();
                        p0.Value = userNo;
                        cmd.Parameters.Add(p0);
                        cmd.ExecuteNonQuery();
                    }
                }
                //向目标临时表中插入未在系统中的条码
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Codes missing from Barcode are added with Status -1 and blank goods data, so
                    // every scanned row appears in the result.
                    var cmdText = string.Format(@"INSERT INTO [{0}]
                        (OldBarcode,Barcode,Counts,GoodsID,GoodsName,Pattern,Item,UnitPrice,ColorID,ColorName,GoodsLong,GoodsSize
                            ,Money,FieldName,StockQuantity,Status,Brand)
                        SELECT a.OldBarcode,a.Barcode,a.Quantity,'','','','',0,'','','','',0,'',0,-1,''
                        FROM [{1}] a
                        WHERE NOT EXISTS (SELECT * FROM Barcode bar WHERE a.Barcode=bar.Barcode)
                    ", tempTableName, sourceTable);
                    // These lines are added after all the checks, so their -1 is never
                    // overwritten. Their UnitPrice, Money and StockQuantity are 0 and their text
                    // columns are empty strings.
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //选出目标临时表数据
                DataSet ds = new DataSet();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // OldBarcode is returned as Barcode, so callers see the code as scanned, not
                    // the cut code.
                    var cmdText = string.Format(@"SELECT OldBarcode Barcode,Counts,GoodsID Goods_No,GoodsName Goods_Name,Pattern,Item
                            ,UnitPrice,ColorID,ColorName Color,GoodsLong Long, GoodsSize As Size,Money,FieldName,StockQuantity,Status,Brand
                        FROM [{0}]
                    ", tempTableName);
                    // The columns are renamed to the names callers read, for example GoodsID as
                    // Goods_No, ColorName as Color and GoodsLong as Long.
                    cmd.CommandText = cmdText;
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    adp.Fill(ds);
                }
                //销毁临时表
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Both scratch tables are dropped before returning. If an earlier step throws,
                    // they stay until the connection closes.
                    var cmdText = string.Format(@"DROP TABLE [{0}]", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //销毁临时表
                using (DbCommand cmd = conn.CreateCommand())
                {
                    var cmdText = string.Format(@"DROP TABLE [{0}]", sourceTable);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                // The DataSet holds one table, and its rows come in no stated order because the
                // SELECT has no ORDER BY.
                return ds;
            }
        }

        /// <summary>
        /// 根据条码表获取商品数据表
        /// </summary>
        public DataSet GetGoodsInfoByBarcode(string userNo, string customerId, string warehouseNo, DataSet dsBarcode, bool isCheckStock, bool isCheckCStock, bool isPriceByBatch)
        {
            // This overload works on a copy, so the caller's DataSet keeps its original column
            // names.
            DataTable dtBarcode = dsBarcode.Tables[0].Copy();
            // The optional "仓位" and "箱号" columns are carried through to the result as Location and
            // CartonMark only when present.
            bool isExistsLocation = dtBarcode.Columns.Contains("仓位");
            bool isExistsCartonMark = dtBarcode.Columns.Contains("箱号");
            dtBarcode.Columns["条形码"].ColumnName = "Barcode";
            dtBarcode.Columns["数量"].ColumnName = "Quantity";
            if (isExistsLocation) dtBarcode.Columns["仓位"].ColumnName = "Location";
            if (isExistsCartonMark) dtBarcode.Columns["箱号"].ColumnName = "CartonMark";
            // Cutting runs on the copy, so the caller's table is neither renamed nor given an
            // OldBarcode column.
            ResetBarcodeByOption(userNo, customerId, dtBarcode);
            userNo = userNo.Trim().ToUpper();
            customerId = customerId.Trim().ToUpper();
            // isPriceByBatch switches the price column to the customer's batch price field.
            string dpPriceFieldName = isPriceByBatch ? new CustomerBusiness().GetBalanceDpPriceFieldNameByCustomer(customerId) : new CustomerBusiness().GetDpPriceFieldNameByCustomer(customerId);
            DictSizeBusiness bllDictSize = new DictSizeBusiness();
            int maxSizeCount = bllDictSize.GetMaxSizeCount();
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                #region 获取品牌全部权限标记
                bool isHasRightBrandSqlServer = false;
                using (DbCommand cmd = conn.CreateCommand())
                {
                    var cmdText = "SELECT COUNT(0) FROM RightBrand WHERE UserNo=? AND Brand='全部'";
                    cmd.CommandText = cmdText;

                    var p0 = fact.CreateParameter();
                    p0.Value = userNo;
                    cmd.Parameters.Add(p0);

                    isHasRightBrandSqlServer = ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
                }
                #endregion

                //将条码表上传到临时表
                string sourceTable = "##" + Guid.NewGuid().ToString("N");
                // Location and CartonMark, when present, are written under their new names
                // together with the rest of the copy, and the insert below reads them from there.
                new GenericBusiness().WriteTableToDB(fact, conn, null, dtBarcode, sourceTable, true, true);
                //建条码索引
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The index on the cut Barcode speeds the join against Barcode. The GUID in
                    // the index name keeps it unique.
                    var cmdText = string.Format(@"CREATE INDEX ix_{0}_barcode ON [{1}](Barcode);", Guid.NewGuid().ToString("N"), sourceTable);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //创建目标临时表
                string tempTableName = "##" + Guid.NewGuid().ToString("N");
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Size_Class is an extra column in this overload and is returned to the
                    // caller. Location and CartonMark always exist in this table, but they are
                    // filled and returned only when the input has them.
                    var cmdText = string.Format(@"CREATE TEMP TABLE [{0}] (OldBarcode VARCHAR(50),Barcode VARCHAR(50),Counts INTEGER,GoodsID  VARCHAR(50),GoodsName VARCHAR(50)
                            ,Pattern VARCHAR(50),Item VARCHAR(50),UnitPrice NUMERIC,ColorID VARCHAR(50),ColorName VARCHAR(50)
                            ,GoodsLong VARCHAR(50),GoodsSize VARCHAR(50),Money NUMERIC,FieldName VARCHAR(50),StockQuantity INTEGER
                            ,Status INTEGER,Brand VARCHAR(50),Location VARCHAR(50),CartonMark VARCHAR(50),Size_Class VARCHAR(50))
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //从条码表向目标临时表插入数据
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The {3} and {4} pieces add Location and CartonMark to both the column list
                    // and the select list together, so their positions stay matched.
                    var cmdText = string.Format(@"INSERT INTO [{0}]
                        (OldBarcode,Barcode,Counts,GoodsID,GoodsName,Pattern,Item,UnitPrice,ColorID,ColorName,GoodsLong,GoodsSize
                            ,Money,FieldName,StockQuantity,Status,Brand{3}{4},Size_Class)
                        SELECT a.OldBarcode,a.Barcode,a.Quantity,g.Goods_No,g.Goods_Name,g.Pattern,g.Item
                            ,g.{1},bar.ColorID,clr.Color,bar.Long,bar.Size GoodsSize
                            ,g.{1}*a.Quantity,s.FieldName,0,0,g.Brand{3}{4},g.Size_Class
                        FROM Barcode bar
                            INNER JOIN [{2}] a ON a.Barcode=bar.Barcode
                            LEFT JOIN Goods g ON bar.Goods_No=g.Goods_No
                            LEFT JOIN DictSize s ON g.Size_Class=s.Size_Class AND bar.Size=s.Size
                            LEFT JOIN vGoodsColor clr ON g.Goods_No=clr.Goods_No AND bar.ColorID=clr.ColorID
                    ", tempTableName, dpPriceFieldName, sourceTable, isExistsLocation ? ",Location" : "", isExistsCartonMark ? ",CartonMark" : "");
                    // Here Barcode drives the join and the colour join uses g.Goods_No, so the
                    // colour columns stay NULL when the goods is missing. The first overload joins
                    // the colour on bar.Goods_No instead.
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记没有商品的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Correlated subqueries on the table name are used here, which SQLite accepts
                    // in UPDATE.
                    var cmdText = string.Format(@"UPDATE [{0}] SET Status=-4
                        WHERE Status=0 AND NOT EXISTS (SELECT * FROM Goods WHERE Goods_No=[{0}].GoodsID)
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记没有颜色的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The checks run in the same order as in the first overload, so a line keeps
                    // the first failure found. The colour check here also reads vGoodsColor.
                    var cmdText = string.Format(@"UPDATE [{0}] SET Status=-5
                        WHERE Status=0 AND NOT EXISTS (SELECT * FROM vGoodsColor WHERE Goods_No=[{0}].GoodsID AND ColorID=[{0}].ColorID)
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记还没有长的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    var cmdText = string.Format(@"UPDATE [{0}] SET Status=-6
                        WHERE Status=0 AND NOT EXISTS (SELECT * FROM GoodsLong WHERE Goods_No=[{0}].GoodsID AND Long=[{0}].GoodsLong)
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记没有尺码的记录
                using (DbCommand cmd = conn.CreateCommand())
                {
                    var cmdText = string.Format(@"UPDATE [{0}] SET Status=-7
                        WHERE Status=0 AND (FieldName IS NULL OR FieldName='')
                    ", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //标记无此品牌权限的记录
                if (!isHasRightBrandSqlServer)
                {
                    //标记没有此品牌权限的纪录
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Only users without the '全部' right get this check. A row whose brand is
                        // not in RightBrand for the user becomes -2.
                        var cmdText = string.Format(@"UPDATE [{0}] SET Status=-2
                            WHERE Status=0 AND NOT EXISTS (SELECT * FROM RightBrand WHERE UserNo=? AND Brand=[{0}].Brand)
                        ", tempTableName);
                        cmd.CommandText = cmdText;
                        var p0 = fact.CreateParameter();
                        p0.Value = userNo;
                        cmd.Parameters.Add(p0);
                        cmd.ExecuteNonQuery();
                    }
                }
                //向目标临时表中插入未在系统中的条码
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Unlike the first overload, a scanned code is added as -1 only when no line
                    // with its cut code was produced above, so each code not found gets one blank
                    // line.
                    var cmdText = string.Format(@"INSERT INTO [{0}]
                            (OldBarcode,Barcode,Counts,GoodsID,GoodsName,Pattern,Item,UnitPrice,ColorID,ColorName,GoodsLong,GoodsSize
                                ,Money,FieldName,StockQuantity,Status,Brand)
                            SELECT a.OldBarcode,a.Barcode,a.Quantity,'','','','',0,'','','','',0,'',0,-1,''
                            FROM [{1}] a
                            WHERE NOT EXISTS (SELECT 1 FROM [{0}] b WHERE a.Barcode=b.Barcode)
                        ", tempTableName, sourceTable);
                    // The -1 lines fill only the first group of columns, so their Location,
                    // CartonMark and Size_Class are NULL in the result even when the input had
                    // Location or CartonMark.
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }

                //选出目标临时表数据
                DataSet ds = new DataSet();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Each optional piece starts with a comma, so it follows Brand directly.
                    // Size_Class is always the last column of the result.
                    var cmdText = string.Format(@"SELECT OldBarcode Barcode,Counts,GoodsID As Goods_No,GoodsName As Goods_Name,Pattern,Item,
                            UnitPrice,ColorID,ColorName As Color,GoodsLong Long, GoodsSize As Size,Money,FieldName,StockQuantity,Status,Brand 
                            {1}{2},Size_Class
                        FROM [{0}]
                    ", tempTableName, isExistsLocation ? ",Location" : "", isExistsCartonMark ? ",CartonMark" : "");
                    cmd.CommandText = cmdText;
                    DbDataAdapter adp = fact.CreateDataAdapter();
                    adp.SelectCommand = cmd;
                    adp.Fill(ds);
                }
                //销毁临时表
                using (DbCommand cmd = conn.CreateCommand())
                {
                    var cmdText = string.Format(@"DROP TABLE [{0}]", tempTableName);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                //销毁临时表
                using (DbCommand cmd = conn.CreateCommand())
                {
                    var cmdText = string.Format(@"DROP TABLE [{0}]", sourceTable);
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                return ds;
            }
        }

        /// <summary>
        /// 更新表
        /// </summary>
        public static void UpdateTable()
        {
            // Brings an existing database up to the schema the rest of this class uses, and it can
            // be run repeatedly. Each column is added only when GenericBusiness.ExistsField
            // reports it missing, the view is dropped and recreated, and failures of the two index
            // statements are ignored. These columns match the tail of the staging Goods definition
            // in WriteGoods; until a column exists locally, it is left out of goodsFields and its
            // incoming values are dropped.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                //'新增属性
                if (!new GenericBusiness().ExistsField("Goods", "_UpdateTimestamp"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // ALTER TABLE ADD appends the column at the end. The Goods insert in
                        // WriteGoods names its columns, so their position does not matter there.
                        string cmdText = "ALTER TABLE Goods ADD _UpdateTimestamp REAL;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Property"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Property VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "XingZhi"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD XingZhi VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Category2"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Category2 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Designer"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Designer VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "GoodsDate"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD GoodsDate VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "EstimatedDeliveryDate"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD EstimatedDeliveryDate DATETIME;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition1"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition1 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition2"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition2 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition3"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition3 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition4"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition4 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition5"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition5 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition6"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition6 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition7"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition7 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("Goods", "Definition8"))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "ALTER TABLE Goods ADD Definition8 VARCHAR;";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }

                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Dropping the view first lets its definition change on every run. IF EXISTS
                    // keeps the very first run from failing.
                    string cmdText = "DROP VIEW IF EXISTS vGoodsColor;";
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The goods-specific name from DictGoodsColor overrides the shared DictColor
                    // name. A colour in neither source gets a NULL Color.
                    string cmdText = "CREATE VIEW vGoodsColor AS\r\n                                            SELECT gc.*,CASE WHEN b.Color IS NULL THEN clr.Color ELSE b.Color END Color\r\n                                            FROM [GoodsColor] gc  \r\n                                                LEFT JOIN DictGoodsColor b ON gc.ColorID=b.ColorID AND gc.Goods_No= b.Goods_No\r\n                                                LEFT JOIN DictColor clr ON gc.ColorID=clr.ColorID;";
                    // Each matching DictGoodsColor row produces its own view row. Repeated
                    // dictionary rows therefore show up as repeated colours in GetGoodsColor and
                    // in the barcode joins.
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }

                //索引
                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Index creation fails once the index exists; the empty catch makes repeat
                        // runs pass.
                        string cmdText = "create index ixgoodsbrand on goods(brand asc);";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
                // As with the brand index, any failure here is swallowed, not only the one raised
                // when the index already exists.
                try
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        string cmdText = "create index ixgoodsgoods_no on goods(goods_no);";
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 商品颜色是否存在
        /// </summary>
        public bool IsExistGoodsColor(string goods_No, string colorID)
        {
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraUser = fact.CreateParameter();
                    // paraUser carries the goods number and paraGoods the colour ID. The Adds
                    // follow the placeholder order: Goods_No, then ColorID.
                    paraUser.Value = goods_No.ToUpper().Trim();
                    DbParameter paraGoods = fact.CreateParameter();
                    paraGoods.Value = colorID.ToUpper().Trim();
                    cmd.Parameters.Add(paraUser);
                    cmd.Parameters.Add(paraGoods);
                    // Matches GoodsColor directly, not vGoodsColor, so a colour is valid even when
                    // it has no name.
                    cmd.CommandText = "SELECT COUNT(0) FROM [GoodsColor] WHERE Goods_No=? AND ColorID=?";
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
                }
            }
        }

        /// <summary>
        /// 商品长度是否存在
        /// </summary>
        public bool IsExistGoodsLong(string goods_No, string gLong)
        {
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraGoodsNo = fact.CreateParameter();
                    paraGoodsNo.Value = goods_No.ToUpper().Trim();
                    DbParameter paraLong = fact.CreateParameter();
                    paraLong.Value = gLong.ToUpper().Trim();
                    cmd.Parameters.Add(paraGoodsNo);
                    cmd.Parameters.Add(paraLong);
                    cmd.CommandText = "SELECT COUNT(0) FROM [GoodsLong] WHERE Goods_No=? AND Long=?";
                    // Only the input is trimmed and upper-cased; the stored Goods_No and Long are
                    // compared as they are.
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
                }
            }
        }

        /// <summary>
        /// 商品尺码是否存在
        /// </summary>
        public bool IsExistGoodsSize(string goods_No, string gSize)
        {
            // Counts the DictSize rows of the goods' Size_Class that match the size. Shut-out
            // goods are still accepted here, unlike GetGoods.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection conn = fact.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    DbParameter paraGoodsNo = fact.CreateParameter();
                    paraGoodsNo.Value = goods_No.ToUpper().Trim();
                    DbParameter paraSize = fact.CreateParameter();
                    paraSize.Value = gSize.ToUpper().Trim();
                    cmd.Parameters.Add(paraGoodsNo);
                    cmd.Parameters.Add(paraSize);
                    // RTRIM on Size lets stored sizes with trailing spaces still match the
                    // trimmed, upper-cased input.
                    cmd.CommandText = "SELECT COUNT(0) FROM DictSize s \r\n                                            INNER JOIN Goods g ON s.Size_Class=g.Size_Class\r\n                                        WHERE g.Goods_No=? AND RTRIM(s.Size)=?";
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar()) >= 1;
                }
            }
        }
    }
}
