/*
 * Keeps a local SQLite copy of member cards (CustomerVip) and their children (CustomerVipChildren)
 * in step with downloaded DataSets, and answers lookups and usability checks against that copy.
 * The write methods load incoming rows into per-connection TEMP tables through Common.UpdateData,
 * then delete and re-insert the matching local rows by Vip. One write overload also records a sync
 * point per account and group in UpdateTimeList, which GetMaxCustomerTimestamp(vipUseGroup,
 * customerID) reads back, or seeds from local data, to choose where the next download starts. The
 * read methods first create CustomerVIP if it is absent, so they work on a fresh database, while
 * UpdateTable also creates the indexes and adds columns missing from older tables.
 * IsAccordVipUseGroup, IsExistsVipByPassword and VerifyVip compare trimmed, upper-cased values to
 * decide whether a card may be used.
 */
namespace Dorvitec.LocalBusiness
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Text;
    using Torvoza.Common.GenericCommon;
    using Torvoza.Core;
    using Torvoza.GenericInterface.Utility;

    /// <summary>
    /// The class has no instance fields, only a constant, so a new CustomerVip per call behaves the
    /// same as a shared one. Each method that runs SQL itself opens its own connection to
    /// Common.DataBaseName and closes it before returning. GenericBusiness.GetTableData also reads
    /// the database.
    /// </summary>
    public class CustomerVip
    {
        /// <summary>
        /// Prefix for the per-connection TEMP copies of CustomerVip and CustomerVipChildren. TEMP
        /// tables belong to one SQLite connection and are dropped when it closes, so every method
        /// that stages data creates them again on its own connection.
        /// </summary>
        private const string TempTablePrefix = "tmpsync_";

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal. For example O'Neil
        /// becomes O''Neil. Null is passed through unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            // GetVipInfo doubles quotes inline instead of calling this helper. The parameterised
            // queries pass raw values and do not need it.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 写入客户VIP信息(在线使用)
        /// </summary>
        /// <param name="dsCustomerVipChildren"></param>
        public void WriteCustomerVipChild(DataSet dsCustomerVipChildren)
        {
            // DataTableCollection's string indexer returns null for a missing table.
            // WriteCustomerVip calls this method only after it has checked that
            // CustomerVipChildren is present.
            var dtCustomerVip = dsCustomerVipChildren.Tables["CustomerVip"];
            var dtCustomerVipChildren = dsCustomerVipChildren.Tables["CustomerVipChildren"];
            var sb = new StringBuilder();

            // The factory supplies the connection, adapters and parameters. The SQL text is still
            // SQLite-specific, using TEMP tables, IFNULL, LIMIT and strftime.
            var dbProviderFactory = Common.NewDbProviderFactory();
            using (var conn = dbProviderFactory.CreateConnection())
            {
                // Every method in this class opens the database the same way, using a bare "Data
                // Source=" connection string built from Common.DataBaseName.
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    // The third format argument is the slot that UpdateTable fills with "IF NOT
                    // EXISTS". It is left empty here because the TEMP table is new on this
                    // connection.
                    cmd.CommandText = string.Format(Common.CustomerVipChildren, "TEMP", TempTablePrefix, "");
                    cmd.ExecuteNonQuery();

                    // This index gives the correlated lookup in the children DELETE below an
                    // indexed search on Vip. That DELETE checks the staged members once for each
                    // local child row.
                    cmd.CommandText = string.Format("CREATE INDEX IX_{0}CustomerVipChildren ON {0}CustomerVipChildren(Vip ASC)", TempTablePrefix);
                    cmd.ExecuteNonQuery();
                    // Children are staged first. The replace step below keys off the staged
                    // members, not the staged children.
                    Common.UpdateData(dbProviderFactory, conn, TempTablePrefix + "CustomerVipChildren", dtCustomerVipChildren);

                    // Common.CustomerVipTable takes two format arguments, TEMP and the prefix.
                    // Common.CustomerVipChildren takes a third one, the IF NOT EXISTS slot.
                    cmd.CommandText = string.Format(Common.CustomerVipTable, "TEMP", TempTablePrefix);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = string.Format("CREATE INDEX IX_{0}CustomerVip ON {0}CustomerVip(Vip ASC)", TempTablePrefix);
                    cmd.ExecuteNonQuery();
                    // Staged members decide which children get deleted. A member sent with no
                    // children therefore loses all of its local children.
                    Common.UpdateData(dbProviderFactory, conn, TempTablePrefix + "CustomerVip", dtCustomerVip);
                    
                    sb.Clear();
                    // The old children must be deleted before the insert, or the new rows would
                    // sit beside the old ones. Name is forced to '' because a null Name is not
                    // kept.
                    sb.AppendLine("DELETE FROM [CustomerVipChildren]");
                    // The match is on Vip alone, so a staged member removes every local child row
                    // carrying that Vip, whatever its Name, Sex or BirthDay.
                    sb.AppendLine(string.Format("WHERE EXISTS (SELECT * FROM [{0}CustomerVip] a WHERE [CustomerVipChildren].Vip=a.Vip);", TempTablePrefix));
                    // The insert copies exactly four columns, and any other column in the staged
                    // children is dropped. For example, staged rows (V1, Amy) and (V1, null)
                    // arrive locally as (V1, 'Amy') and (V1, ''). Staged children whose Vip is not
                    // among the staged members are still inserted.
                    sb.AppendFormat("INSERT INTO [CustomerVipChildren] (Vip,Name,Sex,BirthDay) SELECT Vip,IFNULL(Name,''),Sex,BirthDay FROM [{0}CustomerVipChildren];", TempTablePrefix);
                    cmd.CommandText = sb.ToString();
                    // The DELETE and the INSERT travel in one command text and run in that order.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 写入客户VIP信息（离线使用）
        /// </summary>
        /// <param name="dsCustomerVip"></param>
        public void WriteCustomerVip(DataSet dsCustomerVip)
        {
            // The children step runs on its own connection and finishes before the member step
            // starts. A failure later in this method therefore leaves the children already
            // replaced.
            if (dsCustomerVip.Tables.Contains("CustomerVipChildren"))
            {
                WriteCustomerVipChild(dsCustomerVip);
            }

            // An empty member table returns before any connection opens. Children handled above
            // are already written by then.
            if (dsCustomerVip.Tables["CustomerVip"].Rows.Count == 0) return;

            // A member table with no rows has already returned above. From here on there is at
            // least one row to stage.
            var dtCustomerVip = dsCustomerVip.Tables["CustomerVip"];
            // Picture is never copied to the local table.
            if (dtCustomerVip.Columns.Contains("Picture")) dtCustomerVip.Columns.Remove("Picture");
            // The staging and local Name columns are NOT NULL, so a member sent without a name gets "".
            foreach (DataRow row in dtCustomerVip.Select("Name IS NULL")) row["Name"] = "";

            var dbProviderFactory = Common.NewDbProviderFactory();
            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                //获取Customer表结构
                DataTable dtCustomerVipDestination = null;
                using (var cmd = conn.CreateCommand())
                {
                    // LIMIT 0 returns only the column layout of the local table, which is used to
                    // match column names.
                    cmd.CommandText = "SELECT * FROM [CustomerVIP] LIMIT 0";
                    // Fill puts a single empty table into the new DataSet, with the local table's
                    // columns. ds.Tables[0] picks it up.
                    var adapter = dbProviderFactory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    var ds = new DataSet();
                    adapter.Fill(ds);
                    dtCustomerVipDestination = ds.Tables[0];
                }

                var sb = new StringBuilder();
                // Only columns that exist on both sides are copied, so extra downloaded columns
                // are dropped and missing ones keep their local defaults. At least one column must
                // match: Remove(0, 1) cuts the leading comma and needs a non-empty list.
                foreach (DataColumn column in dtCustomerVip.Columns)
                {
                    if (dtCustomerVipDestination.Columns.Contains(column.ColumnName))
                    {
                        // Each name is bracketed so that keyword columns such as Group still work
                        // in the generated list.
                        sb.AppendFormat(",[{0}]", column.ColumnName);
                    }
                }
                // For example, downloaded columns Vip, Name and Extra, with only the first two
                // present locally, give "[Vip],[Name]".
                var columnList = sb.Remove(0, 1).ToString();

                // The transaction wraps the TEMP setup, the staging and the final replace, and is
                // committed only after the replace command has run.
                using (var trans = conn.BeginTransaction())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = string.Format(Common.CustomerVipTable, "TEMP", TempTablePrefix);
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}CustomerVip ON {0}CustomerVip(Vip ASC)", TempTablePrefix);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        // The open connection is passed along because a TEMP table is visible only
                        // on the connection that created it.
                        Common.UpdateData(dbProviderFactory, conn, TempTablePrefix + "CustomerVip", dtCustomerVip);

                        // columnList was copied out of the builder by ToString above, so clearing
                        // the builder here does not change it.
                        sb.Length = 0;
                        // Delete then insert acts as an upsert on Vip. Both statements run in one
                        // command inside the transaction, so a failure leaves the old rows in
                        // place.
                        sb.AppendLine("DELETE FROM [CustomerVip]");
                        sb.AppendLine(string.Format("WHERE EXISTS (SELECT * FROM [{0}CustomerVip] a WHERE [CustomerVip].Vip=a.Vip);", TempTablePrefix));
                        // Name is blanked in the staging copy before the insert, because the local
                        // Name column is NOT NULL.
                        sb.AppendFormat("UPDATE [{0}CustomerVip] SET Name = IFNULL(Name,''); ", TempTablePrefix);
                        // For example, with staged V1 and V2 and local V1 and V3, local V1 is
                        // deleted and V1 and V2 are inserted from staging. V3 stays untouched.
                        sb.AppendFormat("INSERT INTO [CustomerVip] ({0}) SELECT {0} FROM [{1}CustomerVip];", columnList, TempTablePrefix);

                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    // The DELETE, the UPDATE and the INSERT were sent as one command, and only
                    // this call makes their combined result permanent.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Online merge for one account and use group. It replaces the incoming members and their
        /// children, then records the sync point for (CustomerVip, customerID, vipUseGroup) in
        /// UpdateTimeList. The set must contain both the "CustomerVip" and "CustomerVipChildren"
        /// tables.
        /// </summary>
        public void WriteCustomerVip(DataSet dsCustomerVip, string customerID, string vipUseGroup)
        {
            // With no member rows, nothing is written and the stored sync point is left as it was.
            if (dsCustomerVip.Tables["CustomerVip"].Rows.Count == 0) return;

            // Member and child tables are read once up front and reused for staging after the
            // connection is open.
            var dtCustomerVip = dsCustomerVip.Tables["CustomerVip"];
            var dtCustomerVipChildren = dsCustomerVip.Tables["CustomerVipChildren"];
            if (dtCustomerVip.Columns.Contains("Picture")) dtCustomerVip.Columns.Remove("Picture");
            // The staging and local Name columns are NOT NULL, so a member sent without a name gets "".
            foreach (DataRow row in dtCustomerVip.Select("Name IS NULL")) row["Name"] = "";
           
            var dbProviderFactory = Common.NewDbProviderFactory();
            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();

                //获取Customer表结构
                DataTable dtCustomerVipDestination = null;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM [CustomerVIP] LIMIT 0";
                    var adapter = dbProviderFactory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    var ds = new DataSet();
                    adapter.Fill(ds);
                    dtCustomerVipDestination = ds.Tables[0];
                }

                // This uses the same column matching as the offline overload. Only names found in
                // the local table are copied, and at least one must match, or Remove(0, 1) fails
                // on the empty builder.
                var sb = new StringBuilder();
                foreach (DataColumn column in dtCustomerVip.Columns)
                {
                    if (dtCustomerVipDestination.Columns.Contains(column.ColumnName))
                    {
                        sb.AppendFormat(",[{0}]", column.ColumnName);
                    }
                }
                var columnList = sb.Remove(0, 1).ToString();

                using (var trans = conn.BeginTransaction())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // Both TEMP tables are created before either is indexed or loaded. All
                        // three format slots follow the same layout as in WriteCustomerVipChild.
                        cmd.CommandText = string.Format(Common.CustomerVipTable, "TEMP", TempTablePrefix);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = string.Format(Common.CustomerVipChildren, "TEMP", TempTablePrefix, "");
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}CustomerVip ON {0}CustomerVip(Vip ASC)", TempTablePrefix);
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}CustomerVipChildren ON {0}CustomerVipChildren(Vip ASC)", TempTablePrefix);
                        cmd.ExecuteNonQuery();

                        // Members are staged before children. Both deletes below key off the
                        // staged members and run only after both loads are done, so this load
                        // order does not change the result.
                        Common.UpdateData(dbProviderFactory, conn, TempTablePrefix + "CustomerVip", dtCustomerVip);
                        cmd.Transaction = trans;
                        Common.UpdateData(dbProviderFactory, conn, TempTablePrefix + "CustomerVipChildren", dtCustomerVipChildren);
                        cmd.Transaction = trans;

                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [CustomerVip]");
                        // The children delete keys off the staged members. The children are
                        // deleted and inserted in the same transaction as the members.
                        sb.AppendLine(string.Format("WHERE Vip IN (SELECT Vip FROM [{0}CustomerVip]);", TempTablePrefix));
                        // Null Names were already replaced in the DataTable before staging, so the
                        // staged members need no IFNULL step before this insert.
                        sb.AppendFormat("INSERT INTO [CustomerVip] ({0}) SELECT {0} FROM [{1}CustomerVip];", columnList, TempTablePrefix);
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        sb.Length = 0;
                        // A member staged with no children ends up with none locally. Children
                        // staged under a Vip that is not among the staged members are added beside
                        // any local children that Vip already had.
                        sb.AppendLine("DELETE FROM [CustomerVipChildren]");
                        sb.AppendLine(string.Format("WHERE Vip IN (SELECT Vip FROM [{0}CustomerVip]);", TempTablePrefix));
                        sb.AppendFormat("INSERT INTO [CustomerVipChildren] (Vip,Name,Sex,BirthDay) SELECT Vip,Name,Sex,BirthDay FROM [{0}CustomerVipChildren];", TempTablePrefix);
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();

                        /********记录不同的VipUseGroup下更新的时间********/
                        sb.Length = 0;
                        // Only one UpdateTimeList row is kept per module, account and group.
                        // IFNULL lets a stored null Key match an empty vipUseGroup.
                        sb.AppendLine("DELETE FROM [UpdateTimeList]");
                        sb.AppendLine(" Where ModuleID = ? And Customer_ID = ? And IFNULL([UpdateTimeList].Key, '') = ?;");
                        cmd.CommandText = sb.ToString();
                        // The ? placeholders are positional, so parameters must be added in the
                        // order ModuleID, Customer_ID, Key.
                        DbParameter param = dbProviderFactory.CreateParameter();
                        param.Value = "CustomerVip";
                        cmd.Parameters.Add(param);
                        DbParameter param1 = dbProviderFactory.CreateParameter();
                        param1.Value = customerID;
                        cmd.Parameters.Add(param1);
                        DbParameter param2 = dbProviderFactory.CreateParameter();
                        param2.Value = vipUseGroup;
                        cmd.Parameters.Add(param2);
                        cmd.ExecuteNonQuery();

                        sb.Length = 0;
                        sb.AppendLine(string.Format("INSERT INTO [UpdateTimeList] (ModuleID, Customer_ID, Key, UpdateTimeStamp) Values (?, ?, ?, ?)"));
                        cmd.CommandText = sb.ToString();
                        // The same three parameter objects are reused in the same order for the
                        // insert. The fourth one adds the timestamp.
                        cmd.Parameters.Clear();
                        // The parameter objects are re-added after Clear. A parameter cannot be
                        // reused without this, because the collection was emptied.
                        cmd.Parameters.Add(param);
                        cmd.Parameters.Add(param1);
                        cmd.Parameters.Add(param2);
                        DbParameter param3 = dbProviderFactory.CreateParameter();
                        // The sync point is the _UpdateTimeStamp of the last incoming row, so the
                        // download must be sorted by that value in ascending order. For example,
                        // rows stamped 100, 140 and 170 store 170.
                        param3.Value = Convert.ToInt64(dsCustomerVip.Tables["CustomerVip"].Rows[dsCustomerVip.Tables["CustomerVip"].Rows.Count-1]["_UpdateTimeStamp"]);
                        cmd.Parameters.Add(param3);
                        cmd.ExecuteNonQuery();
                        /********记录不同的VipUseGroup下更新的时间结束********/
                    }
                    // The member replace, the children replace and the new UpdateTimeList row
                    // share this single commit.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 获取CustomerVip表中最大更新时间（Timestamp）
        /// </summary>
        /// <returns></returns>
        public long GetMaxCustomerTimestamp()
        {
            var dbProviderFactory = Common.NewDbProviderFactory();

            long result = 0;
            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The three format arguments are "", "" and "IF NOT EXISTS", so this creates
                    // the permanent CustomerVIP table only when it is absent. An existing table is
                    // left as it is, even if it lacks later columns. SQLite table names ignore
                    // case, so CustomerVIP and CustomerVip name the same table. SQLite treats
                    // types such as [varchar](50) as affinity hints, so the lengths are not
                    // enforced.
                    cmd.CommandText = string.Format(
                    @"CREATE {0} TABLE {2} '{1}CustomerVIP' (
             [VIP] [varchar](50) PRIMARY KEY NOT NULL,
	        [BegainDate] [datetime] NOT NULL,
	        [ExpireDate] [datetime] NOT NULL,
	        [Name] [varchar](12) NOT NULL,
	        [Sex] [char](2) NULL,
	        [BirthDate] [datetime] NULL,
	        [Height] [varchar](10) NULL,
	        [Weight] [varchar](10) NULL,
	        [ShoeSize] [varchar](10) NULL,
	        [Tel] [varchar](20) NULL,
	        [Email] [varchar](60) NULL,
	        [Address] [varchar](60) NULL,
	        [Discount] [numeric](6, 3) NULL,
	        [Remark] [varchar](100) NULL,
	        [EngName] [varchar](20) NULL,
	        [IDCard] [varchar](20) NULL,
	        [Work] [varchar](20) NULL,
	        [Earning] [varchar](20) NULL,
	        [MobileTel] [varchar](20) NULL,
	        [EncryptVIP] [varchar](20) NULL,
	        [FrockSize] [varchar](20) NULL,
	        [DownSize] [varchar](20) NULL,
	        [LeiBie] [varchar](20) NULL,
	        [WaistLine] [varchar](20) NULL,
	        [Customer_ID] [varchar](20) NULL,
	        [Group] [varchar](20) NULL,
	        [VipGrade] [varchar](10) NULL,
	        [RGUser] [varchar](20) NULL,
	        [JBUser] [varchar](20) NULL,
	        [PayCardUser] [varchar](20) NULL,
	        [UseStatus] [varchar](20) NULL,
	        [HisIntegral] [numeric](11, 4) NULL,
	        [Information] [varchar](30) NULL,
	        [Imprest] [numeric](9, 2) NULL,
	        [Input_Date] [datetime] NULL,
	        [NativePlace] [varchar](20) NULL,
	        [City] [varchar](20) NULL,
	        [InCity] [varchar](20) NULL,
	        [PostCode] [varchar](20) NULL,
	        [Nationality] [varchar](20) NULL,
	        [PostalCode] [varchar](6) NULL,
	        [MobileTel2] [varchar](15) NULL,
	        [MarketCodeType] [varchar](10) NULL,
	        [AgeBound] [varchar](15) NULL,
	        [FeedBackMode] [varchar](30) NULL,
	        [Status] [varchar](20) NULL,
	        [UpdateTime] [datetime] NULL,
	        [OldVIP] [char](10) NULL,
	        [LossReportTime] [datetime] NULL,
	        [Integral] [numeric](11, 2) NULL,
	        [Flag] [bit] NULL,
	        [Posted] [bit] NULL,
	        [PostedDate] [datetime] NULL,
	        [PostUser] [char](10) NULL,
	        [Passwords] [varchar](40) NULL,
	        [OriginalCustomer] [varchar](20) NULL,
	        [RelationVip] [varchar](20) NULL,
	        [Picture] [varchar](200) NULL,
	        [isExchange] [bit] NULL,
	        [MobileTel3] [varchar](15) NULL,
            'UpdateTimeStamp' BINARY(8),
	        [BusinessManID] [varchar](10) NULL,
            '_UpdateTimestamp' REAL,

            DispatchStatus varchar(50) NULL,
            DispatchUser varchar(50) NULL,
            DispatchDate datetime NULL,

            Reposted [bit] NULL,

            RepostUser varchar(50) NULL,
            RepostDate datetime NULL,
            RepostRemark varchar(500) NULL
        )", "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    // The CustomerVip_Timestamp index that UpdateTable creates lets SQLite answer
                    // this MAX from the index.
                    cmd.CommandText = "SELECT MAX(_UpdateTimestamp) FROM CustomerVip";
                    result = Torvoza.Core.ConvertService.ConvertToInt64(cmd.ExecuteScalar());
                }
            }
            return result;
        }

        /// <summary>
        /// 获取CustomerVip表中最大更新时间（Timestamp）
        /// </summary>
        /// <returns></returns>
        public long GetMaxCustomerTimestamp(string vipUseGroup)
        {
            var dbProviderFactory = Common.NewDbProviderFactory();

            long result = 0;
            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // This is the same CREATE IF NOT EXISTS guard as the parameterless overload,
                    // run before the query so that it cannot fail on a fresh database.
                    cmd.CommandText = string.Format(
                    @"CREATE {0} TABLE {2} '{1}CustomerVIP' (
             [VIP] [varchar](50) PRIMARY KEY NOT NULL,
	        [BegainDate] [datetime] NOT NULL,
	        [ExpireDate] [datetime] NOT NULL,
	        [Name] [varchar](12) NOT NULL,
	        [Sex] [char](2) NULL,
	        [BirthDate] [datetime] NULL,
	        [Height] [varchar](10) NULL,
	        [Weight] [varchar](10) NULL,
	        [ShoeSize] [varchar](10) NULL,
	        [Tel] [varchar](20) NULL,
	        [Email] [varchar](60) NULL,
	        [Address] [varchar](60) NULL,
	        [Discount] [numeric](6, 3) NULL,
	        [Remark] [varchar](100) NULL,
	        [EngName] [varchar](20) NULL,
	        [IDCard] [varchar](20) NULL,
	        [Work] [varchar](20) NULL,
	        [Earning] [varchar](20) NULL,
	        [MobileTel] [varchar](20) NULL,
	        [EncryptVIP] [varchar](20) NULL,
	        [FrockSize] [varchar](20) NULL,
	        [DownSize] [varchar](20) NULL,
	        [LeiBie] [varchar](20) NULL,
	        [WaistLine] [varchar](20) NULL,
	        [Customer_ID] [varchar](20) NULL,
	        [Group] [varchar](20) NULL,
	        [VipGrade] [varchar](10) NULL,
	        [RGUser] [varchar](20) NULL,
	        [JBUser] [varchar](20) NULL,
	        [PayCardUser] [varchar](20) NULL,
	        [UseStatus] [varchar](20) NULL,
	        [HisIntegral] [numeric](11, 4) NULL,
	        [Information] [varchar](30) NULL,
	        [Imprest] [numeric](9, 2) NULL,
	        [Input_Date] [datetime] NULL,
	        [NativePlace] [varchar](20) NULL,
	        [City] [varchar](20) NULL,
	        [InCity] [varchar](20) NULL,
	        [PostCode] [varchar](20) NULL,
	        [Nationality] [varchar](20) NULL,
	        [PostalCode] [varchar](6) NULL,
	        [MobileTel2] [varchar](15) NULL,
	        [MarketCodeType] [varchar](10) NULL,
	        [AgeBound] [varchar](15) NULL,
	        [FeedBackMode] [varchar](30) NULL,
	        [Status] [varchar](20) NULL,
	        [UpdateTime] [datetime] NULL,
	        [OldVIP] [char](10) NULL,
	        [LossReportTime] [datetime] NULL,
	        [Integral] [numeric](11, 2) NULL,
	        [Flag] [bit] NULL,
	        [Posted] [bit] NULL,
	        [PostedDate] [datetime] NULL,
	        [PostUser] [char](10) NULL,
	        [Passwords] [varchar](40) NULL,
	        [OriginalCustomer] [varchar](20) NULL,
	        [RelationVip] [varchar](20) NULL,
	        [Picture] [varchar](200) NULL,
	        [isExchange] [bit] NULL,
	        [MobileTel3] [varchar](15) NULL,
            'UpdateTimeStamp' BINARY(8),
	        [BusinessManID] [varchar](10) NULL,
            '_UpdateTimestamp' REAL,

            DispatchStatus varchar(50) NULL,
            DispatchUser varchar(50) NULL,
            DispatchDate datetime NULL,

            Reposted [bit] NULL,

            RepostUser varchar(50) NULL,
            RepostDate datetime NULL,
            RepostRemark varchar(500) NULL
        )", "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    if (string.IsNullOrEmpty(vipUseGroup))
                    {
                        cmd.CommandText = "SELECT MAX(_UpdateTimestamp) FROM CustomerVip";
                    }
                    else
                    {
                        // Members whose Customer_ID has no Customer row are excluded. The Customer
                        // table is not created in this method, so it must already exist.
                        cmd.CommandText = @"SELECT MAX(_UpdateTimestamp) FROM CustomerVip a
                            WHERE EXISTS(SELECT 0 FROM Customer WHERE Customer_ID=a.Customer_ID AND UPPER(TRIM(VipUseGroup))=?)
                        ";
                        DbParameter param = dbProviderFactory.CreateParameter();
                        // The parameter is trimmed and upper-cased to match
                        // UPPER(TRIM(VipUseGroup)) on the stored side.
                        param.Value = vipUseGroup.Trim().ToUpper();
                        cmd.Parameters.Add(param);
                    }
                    result = Torvoza.Core.ConvertService.ConvertToInt64(cmd.ExecuteScalar());
                }
            }
            return result;
        }

        /// <summary>
        /// 获取CustomerVip表中最大更新时间（Timestamp）
        /// </summary>
        /// <returns></returns>
        public long GetMaxCustomerTimestamp(string vipUseGroup, string customerID)
        {            
            var dbProviderFactory = Common.NewDbProviderFactory();

            long result = 0;
            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format(
                    @"CREATE {0} TABLE {2} '{1}CustomerVIP' (
             [VIP] [varchar](50) PRIMARY KEY NOT NULL,
	        [BegainDate] [datetime] NOT NULL,
	        [ExpireDate] [datetime] NOT NULL,
	        [Name] [varchar](12) NOT NULL,
	        [Sex] [char](2) NULL,
	        [BirthDate] [datetime] NULL,
	        [Height] [varchar](10) NULL,
	        [Weight] [varchar](10) NULL,
	        [ShoeSize] [varchar](10) NULL,
	        [Tel] [varchar](20) NULL,
	        [Email] [varchar](60) NULL,
	        [Address] [varchar](60) NULL,
	        [Discount] [numeric](6, 3) NULL,
	        [Remark] [varchar](100) NULL,
	        [EngName] [varchar](20) NULL,
	        [IDCard] [varchar](20) NULL,
	        [Work] [varchar](20) NULL,
	        [Earning] [varchar](20) NULL,
	        [MobileTel] [varchar](20) NULL,
	        [EncryptVIP] [varchar](20) NULL,
	        [FrockSize] [varchar](20) NULL,
	        [DownSize] [varchar](20) NULL,
	        [LeiBie] [varchar](20) NULL,
	        [WaistLine] [varchar](20) NULL,
	        [Customer_ID] [varchar](20) NULL,
	        [Group] [varchar](20) NULL,
	        [VipGrade] [varchar](10) NULL,
	        [RGUser] [varchar](20) NULL,
	        [JBUser] [varchar](20) NULL,
	        [PayCardUser] [varchar](20) NULL,
	        [UseStatus] [varchar](20) NULL,
	        [HisIntegral] [numeric](11, 4) NULL,
	        [Information] [varchar](30) NULL,
	        [Imprest] [numeric](9, 2) NULL,
	        [Input_Date] [datetime] NULL,
	        [NativePlace] [varchar](20) NULL,
	        [City] [varchar](20) NULL,
	        [InCity] [varchar](20) NULL,
	        [PostCode] [varchar](20) NULL,
	        [Nationality] [varchar](20) NULL,
	        [PostalCode] [varchar](6) NULL,
	        [MobileTel2] [varchar](15) NULL,
	        [MarketCodeType] [varchar](10) NULL,
	        [AgeBound] [varchar](15) NULL,
	        [FeedBackMode] [varchar](30) NULL,
	        [Status] [varchar](20) NULL,
	        [UpdateTime] [datetime] NULL,
	        [OldVIP] [char](10) NULL,
	        [LossReportTime] [datetime] NULL,
	        [Integral] [numeric](11, 2) NULL,
	        [Flag] [bit] NULL,
	        [Posted] [bit] NULL,
	        [PostedDate] [datetime] NULL,
	        [PostUser] [char](10) NULL,
	        [Passwords] [varchar](40) NULL,
	        [OriginalCustomer] [varchar](20) NULL,
	        [RelationVip] [varchar](20) NULL,
	        [Picture] [varchar](200) NULL,
	        [isExchange] [bit] NULL,
	        [MobileTel3] [varchar](15) NULL,
            'UpdateTimeStamp' BINARY(8),
	        [BusinessManID] [varchar](10) NULL,
            '_UpdateTimestamp' REAL,

            DispatchStatus varchar(50) NULL,
            DispatchUser varchar(50) NULL,
            DispatchDate datetime NULL,

            Reposted [bit] NULL,

            RepostUser varchar(50) NULL,
            RepostDate datetime NULL,
            RepostRemark varchar(500) NULL
        )", "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    // The values are embedded as literals, so both are escaped. The filter is
                    // appended after the WHERE clause that GetTableData builds, hence the leading
                    // " And".
                    var strFilter = string.Format(" And ModuleID = '{0}' And Customer_ID = '{1}' And Key = '{2}'", "CustomerVip", EscapeSql(customerID), EscapeSql(vipUseGroup));
                    DataTable dtUpdateTime = GenericBusiness.GetTableData("UpdateTimeList", "*", strFilter);
                    dtUpdateTime.Columns["UpdateTimeStamp"].DataType = typeof(long);
                    if (dtUpdateTime.Rows.Count == 0)
                    {
                        // Because nothing is written in this branch, an empty group keeps
                        // returning 0 until WriteCustomerVip(set, customerID, "") records a row.
                        if (string.IsNullOrEmpty(vipUseGroup))
                        {
                            result = 0;
                        }
                        else
                        {
                            // LEFT JOIN with IFNULL(..., '') also counts members whose account has
                            // no Customer row or an empty VipUseGroup, but only when the group
                            // being matched is ''. Here the group is non-empty, so only members of
                            // accounts in that group are counted.
                            cmd.CommandText = @"SELECT MAX(a._UpdateTimestamp) FROM CustomerVip a
                                                 LEFT JOIN Customer b On b.Customer_ID=a.Customer_ID
                                                 WHERE IFNULL(UPPER(TRIM(VipUseGroup)), '') = ?
                        ";
                            DbParameter param = dbProviderFactory.CreateParameter();
                            // The seed query matches the group in trimmed, upper-case form. For
                            // example, " g1" is compared as "G1" against each account's
                            // VipUseGroup.
                            param.Value = vipUseGroup.Trim().ToUpper();
                            cmd.Parameters.Add(param);
                            result = Torvoza.Core.ConvertService.ConvertToInt64(cmd.ExecuteScalar());

                            // The seed is stored under the caller's exact vipUseGroup, not the
                            // trimmed and upper-cased form. Later lookups use the same untrimmed
                            // key.
                            cmd.CommandText = string.Format("INSERT INTO [UpdateTimeList] (ModuleID, Customer_ID, Key, UpdateTimeStamp) Values (?, ?, ?, ?)");
                            cmd.Parameters.Clear();
                            DbParameter param1 = dbProviderFactory.CreateParameter();
                            param1.Value = "CustomerVip";
                            cmd.Parameters.Add(param1);
                            DbParameter param2 = dbProviderFactory.CreateParameter();
                            param2.Value = customerID;
                            cmd.Parameters.Add(param2);
                            DbParameter param3 = dbProviderFactory.CreateParameter();
                            param3.Value = vipUseGroup;
                            cmd.Parameters.Add(param3);
                            DbParameter param4 = dbProviderFactory.CreateParameter();
                            // After this insert, the next call finds the stored row and returns it
                            // without querying CustomerVip again.
                            param4.Value = result;
                            cmd.Parameters.Add(param4);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // When several rows match, the first row returned wins. WriteCustomerVip
                        // deletes the old row before it inserts, which keeps one row per key.
                        result = Torvoza.Core.ConvertService.ConvertToInt64(dtUpdateTime.Rows[0]["UpdateTimestamp"]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the local row or rows for one card number. The lookup trims and upper-cases the
        /// input, so stored Vip values must be upper case to be found.
        /// </summary>
        public DataTable GetCustomerVip(string vip)
        {
            var dbProviderFactory = Common.NewDbProviderFactory();

            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format(
                    @"CREATE {0} TABLE {2} '{1}CustomerVIP' (
             [VIP] [varchar](50) PRIMARY KEY NOT NULL,
	        [BegainDate] [datetime] NOT NULL,
	        [ExpireDate] [datetime] NOT NULL,
	        [Name] [varchar](12) NOT NULL,
	        [Sex] [char](2) NULL,
	        [BirthDate] [datetime] NULL,
	        [Height] [varchar](10) NULL,
	        [Weight] [varchar](10) NULL,
	        [ShoeSize] [varchar](10) NULL,
	        [Tel] [varchar](20) NULL,
	        [Email] [varchar](60) NULL,
	        [Address] [varchar](60) NULL,
	        [Discount] [numeric](6, 3) NULL,
	        [Remark] [varchar](100) NULL,
	        [EngName] [varchar](20) NULL,
	        [IDCard] [varchar](20) NULL,
	        [Work] [varchar](20) NULL,
	        [Earning] [varchar](20) NULL,
	        [MobileTel] [varchar](20) NULL,
	        [EncryptVIP] [varchar](20) NULL,
	        [FrockSize] [varchar](20) NULL,
	        [DownSize] [varchar](20) NULL,
	        [LeiBie] [varchar](20) NULL,
	        [WaistLine] [varchar](20) NULL,
	        [Customer_ID] [varchar](20) NULL,
	        [Group] [varchar](20) NULL,
	        [VipGrade] [varchar](10) NULL,
	        [RGUser] [varchar](20) NULL,
	        [JBUser] [varchar](20) NULL,
	        [PayCardUser] [varchar](20) NULL,
	        [UseStatus] [varchar](20) NULL,
	        [HisIntegral] [numeric](11, 4) NULL,
	        [Information] [varchar](30) NULL,
	        [Imprest] [numeric](9, 2) NULL,
	        [Input_Date] [datetime] NULL,
	        [NativePlace] [varchar](20) NULL,
	        [City] [varchar](20) NULL,
	        [InCity] [varchar](20) NULL,
	        [PostCode] [varchar](20) NULL,
	        [Nationality] [varchar](20) NULL,
	        [PostalCode] [varchar](6) NULL,
	        [MobileTel2] [varchar](15) NULL,
	        [MarketCodeType] [varchar](10) NULL,
	        [AgeBound] [varchar](15) NULL,
	        [FeedBackMode] [varchar](30) NULL,
	        [Status] [varchar](20) NULL,
	        [UpdateTime] [datetime] NULL,
	        [OldVIP] [char](10) NULL,
	        [LossReportTime] [datetime] NULL,
	        [Integral] [numeric](11, 2) NULL,
	        [Flag] [bit] NULL,
	        [Posted] [bit] NULL,
	        [PostedDate] [datetime] NULL,
	        [PostUser] [char](10) NULL,
	        [Passwords] [varchar](40) NULL,
	        [OriginalCustomer] [varchar](20) NULL,
	        [RelationVip] [varchar](20) NULL,
	        [Picture] [varchar](200) NULL,
	        [isExchange] [bit] NULL,
	        [MobileTel3] [varchar](15) NULL,
            'UpdateTimeStamp' BINARY(8),
	        [BusinessManID] [varchar](10) NULL,
            '_UpdateTimestamp' REAL,

            DispatchStatus varchar(50) NULL,
            DispatchUser varchar(50) NULL,
            DispatchDate datetime NULL,

            Reposted [bit] NULL,

            RepostUser varchar(50) NULL,
            RepostDate datetime NULL,
            RepostRemark varchar(500) NULL
        )", "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    var param = dbProviderFactory.CreateParameter();
                    param.Value = vip.Trim().ToUpper();
                    cmd.Parameters.Add(param);
                    // Under the schema above, where VIP is the primary key, at most one row
                    // matches. When none does, the table comes back empty, never null.
                    cmd.CommandText = "SELECT * FROM [CustomerVip] WHERE Vip=?";
                    var adapter = dbProviderFactory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    var ds = new DataSet();
                    adapter.Fill(ds);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取客户档案信息
        /// </summary>
        /// <param name="dtFilter"></param>
        /// <returns></returns>
        public DataTable GetVipInfo(DataTable dtFilter)
        {
            var dbProviderFactory = Common.NewDbProviderFactory();

            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format(
                    @"CREATE {0} TABLE {2} '{1}CustomerVIP' (
             [VIP] [varchar](50) PRIMARY KEY NOT NULL,
	        [BegainDate] [datetime] NOT NULL,
	        [ExpireDate] [datetime] NOT NULL,
	        [Name] [varchar](12) NOT NULL,
	        [Sex] [char](2) NULL,
	        [BirthDate] [datetime] NULL,
	        [Height] [varchar](10) NULL,
	        [Weight] [varchar](10) NULL,
	        [ShoeSize] [varchar](10) NULL,
	        [Tel] [varchar](20) NULL,
	        [Email] [varchar](60) NULL,
	        [Address] [varchar](60) NULL,
	        [Discount] [numeric](6, 3) NULL,
	        [Remark] [varchar](100) NULL,
	        [EngName] [varchar](20) NULL,
	        [IDCard] [varchar](20) NULL,
	        [Work] [varchar](20) NULL,
	        [Earning] [varchar](20) NULL,
	        [MobileTel] [varchar](20) NULL,
	        [EncryptVIP] [varchar](20) NULL,
	        [FrockSize] [varchar](20) NULL,
	        [DownSize] [varchar](20) NULL,
	        [LeiBie] [varchar](20) NULL,
	        [WaistLine] [varchar](20) NULL,
	        [Customer_ID] [varchar](20) NULL,
	        [Group] [varchar](20) NULL,
	        [VipGrade] [varchar](10) NULL,
	        [RGUser] [varchar](20) NULL,
	        [JBUser] [varchar](20) NULL,
	        [PayCardUser] [varchar](20) NULL,
	        [UseStatus] [varchar](20) NULL,
	        [HisIntegral] [numeric](11, 4) NULL,
	        [Information] [varchar](30) NULL,
	        [Imprest] [numeric](9, 2) NULL,
	        [Input_Date] [datetime] NULL,
	        [NativePlace] [varchar](20) NULL,
	        [City] [varchar](20) NULL,
	        [InCity] [varchar](20) NULL,
	        [PostCode] [varchar](20) NULL,
	        [Nationality] [varchar](20) NULL,
	        [PostalCode] [varchar](6) NULL,
	        [MobileTel2] [varchar](15) NULL,
	        [MarketCodeType] [varchar](10) NULL,
	        [AgeBound] [varchar](15) NULL,
	        [FeedBackMode] [varchar](30) NULL,
	        [Status] [varchar](20) NULL,
	        [UpdateTime] [datetime] NULL,
	        [OldVIP] [char](10) NULL,
	        [LossReportTime] [datetime] NULL,
	        [Integral] [numeric](11, 2) NULL,
	        [Flag] [bit] NULL,
	        [Posted] [bit] NULL,
	        [PostedDate] [datetime] NULL,
	        [PostUser] [char](10) NULL,
	        [Passwords] [varchar](40) NULL,
	        [OriginalCustomer] [varchar](20) NULL,
	        [RelationVip] [varchar](20) NULL,
	        [Picture] [varchar](200) NULL,
	        [isExchange] [bit] NULL,
	        [MobileTel3] [varchar](15) NULL,
            'UpdateTimeStamp' BINARY(8),
	        [BusinessManID] [varchar](10) NULL,
            '_UpdateTimestamp' REAL,

            DispatchStatus varchar(50) NULL,
            DispatchUser varchar(50) NULL,
            DispatchDate datetime NULL,

            Reposted [bit] NULL,

            RepostUser varchar(50) NULL,
            RepostDate datetime NULL,
            RepostRemark varchar(500) NULL
        )", "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    // VipGrade is created when absent so that the LEFT JOIN below always has a
                    // table. The Customer table used by the second join is not created here and
                    // must already exist.
                    cmd.CommandText = string.Format(
                    @"CREATE {0} TABLE {2} '{1}VipGrade' (
            [VipGradeSN] INT NULL ,
            [VipGrade] VARCHAR(50) NULL ,
            [Discount] NUMERIC(12,4) NULL,
            [Step] INTEGER,
            [AmountStep] NUMERIC,
            [NotAllowExchange] INTEGER,
            [CheckCycle] INTEGER,
            [VipGradeName] VARCHAR,
            [ParentVipGrade] VARCHAR,
            [IsDefault] INTEGER,
            [IsAddValue] INTEGER,
            [UpType] INTEGER,
            [VipGradeGroup] VARCHAR,
            [NotIntegral] INTEGER,
            [AddValueRestoreDpPrice] INTEGER
            )", "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                var sb = new StringBuilder();
                // LEFT JOINs keep members that have no grade row or no Customer row. For those
                // members, VipGradeDiscount and Abbrev come back as null.
                sb.AppendLine("SELECT A.*,B.Discount VipGradeDiscount,ct.Abbrev FROM CustomerVip A");
                sb.AppendLine("LEFT JOIN VipGrade B ON A.VipGrade=B.VipGrade");
                sb.AppendLine("LEFT JOIN Customer ct ON A.Customer_ID=ct.Customer_ID");
                // "WHERE 1=1" lets every filter below be appended as " AND ...".
                sb.AppendLine("WHERE 1=1");

                if (dtFilter != null)
                {
                    foreach (DataRow row in dtFilter.Rows)
                    {
                        // The ID is lower-cased so that keys match the case labels regardless of
                        // case, for example "MobileTel" becomes "mobiletel". The filter table must
                        // have ID and DATA columns, or the row indexer throws.
                        var value = row["ID"].ToString().ToLower();

                        if (row["DATA"] == DBNull.Value) 
                        {
                            continue; 
                        }
                      
                        // Quotes are doubled here because the values go into literals.
                        // Upper-casing does not narrow the LIKE matches, since SQLite LIKE ignores
                        // ASCII case.
                        var data = row["DATA"].ToString().Replace("'", "''").ToUpper();
                        // Only a truly empty string is skipped. A value of spaces passes and
                        // becomes a LIKE pattern containing those spaces.
                        if (string.IsNullOrEmpty(data))
                        {
                            continue;
                        }
                        // IDs that match no case label add no condition and are ignored without
                        // error.
                        switch (value)
                        {
                            case "fkcustomer_id":
                                // SQLite's = compares with case sensitivity by default. Because
                                // the value was upper-cased above, a stored Customer_ID must be
                                // upper case to match.
                                sb.AppendFormat(" AND a.customer_id = '{0}'\n", data);
                                break;
                            // customer_id is accepted but has no effect. Account filtering uses
                            // fkcustomer_id, which needs an exact match.
                            case "customer_id":
                                break;
                            case "vip":
                                // The value is wrapped in % on both sides, for example DATA 138
                                // gives a.Vip LIKE '%138%'. Any % or _ inside DATA acts as a
                                // wildcard.
                                sb.AppendFormat(" AND a.Vip LIKE '%{0}%'\n", data);
                                break;
                            case "name":
                                sb.AppendFormat(" AND a.Name LIKE '%{0}%'\n", data);
                                break;
                            case "tel":
                                sb.AppendFormat(" AND a.Tel LIKE '%{0}%'\n", data);
                                break;
                            case "mobiletel":
                                sb.AppendFormat(" AND a.MobileTel LIKE '%{0}%'\n", data);
                                break;
                            case "mobiletel2":
                                sb.AppendFormat(" AND a.MobileTel2 LIKE '%{0}%'\n", data);
                                break;
                            case "idcard":
                                sb.AppendFormat(" AND a.IDCard LIKE '%{0}%'\n", data);
                                break;
                            case "mobiletel3":
                                sb.AppendFormat(" AND a.MobileTel3 LIKE '%{0}%'\n", data);
                                break;
                            case "beginbirth":
                                // Birthdays are compared as month-day text, ignoring the year. For
                                // example, 1985-03-15 becomes "0315". Both bounds are ANDed, so a
                                // range across the year end, such as 1220 to 0110, matches
                                // nothing. A DATA value that does not parse as a date throws.
                                sb.AppendFormat(" AND strftime('%m%d',BirthDate)>='{0}'\n", DateTime.Parse(data).ToString("MMdd"));
                                break;
                            case "endbirth":
                                // Members with a null BirthDate make strftime return NULL. The
                                // comparison then fails, so any birthday filter excludes them.
                                // DateTime.Parse reads DATA using the current culture.
                                sb.AppendFormat(" AND strftime('%m%d',BirthDate) <='{0}'\n", DateTime.Parse(data).ToString("MMdd"));
                                break;
                            case "email":
                                sb.AppendFormat(" AND a.Email LIKE '%{0}%'\n", data);
                                break;

                        }
                    }
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sb.ToString();
                    var adapter = dbProviderFactory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    var ds = new DataSet();
                    adapter.Fill(ds);
                    // Fill would name the result "Table", so the name is set here so that callers
                    // see CustomerVip.
                    ds.Tables[0].TableName = "CustomerVip";
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 表结构升级
        /// </summary>
        public static void UpdateTable()
        {
            var dbProviderFactory = Common.NewDbProviderFactory();
            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format(
                    @"CREATE {0} TABLE {2} '{1}CustomerVIP' (
             [VIP] [varchar](50) PRIMARY KEY NOT NULL,
	        [BegainDate] [datetime] NOT NULL,
	        [ExpireDate] [datetime] NOT NULL,
	        [Name] [varchar](12) NOT NULL,
	        [Sex] [char](2) NULL,
	        [BirthDate] [datetime] NULL,
	        [Height] [varchar](10) NULL,
	        [Weight] [varchar](10) NULL,
	        [ShoeSize] [varchar](10) NULL,
	        [Tel] [varchar](20) NULL,
	        [Email] [varchar](60) NULL,
	        [Address] [varchar](60) NULL,
	        [Discount] [numeric](6, 3) NULL,
	        [Remark] [varchar](100) NULL,
	        [EngName] [varchar](20) NULL,
	        [IDCard] [varchar](20) NULL,
	        [Work] [varchar](20) NULL,
	        [Earning] [varchar](20) NULL,
	        [MobileTel] [varchar](20) NULL,
	        [EncryptVIP] [varchar](20) NULL,
	        [FrockSize] [varchar](20) NULL,
	        [DownSize] [varchar](20) NULL,
	        [LeiBie] [varchar](20) NULL,
	        [WaistLine] [varchar](20) NULL,
	        [Customer_ID] [varchar](20) NULL,
	        [Group] [varchar](20) NULL,
	        [VipGrade] [varchar](10) NULL,
	        [RGUser] [varchar](20) NULL,
	        [JBUser] [varchar](20) NULL,
	        [PayCardUser] [varchar](20) NULL,
	        [UseStatus] [varchar](20) NULL,
	        [HisIntegral] [numeric](11, 4) NULL,
	        [Information] [varchar](30) NULL,
	        [Imprest] [numeric](9, 2) NULL,
	        [Input_Date] [datetime] NULL,
	        [NativePlace] [varchar](20) NULL,
	        [City] [varchar](20) NULL,
	        [InCity] [varchar](20) NULL,
	        [PostCode] [varchar](20) NULL,
	        [Nationality] [varchar](20) NULL,
	        [PostalCode] [varchar](6) NULL,
	        [MobileTel2] [varchar](15) NULL,
	        [MarketCodeType] [varchar](10) NULL,
	        [AgeBound] [varchar](15) NULL,
	        [FeedBackMode] [varchar](30) NULL,
	        [Status] [varchar](20) NULL,
	        [UpdateTime] [datetime] NULL,
	        [OldVIP] [char](10) NULL,
	        [LossReportTime] [datetime] NULL,
	        [Integral] [numeric](11, 2) NULL,
	        [Flag] [bit] NULL,
	        [Posted] [bit] NULL,
	        [PostedDate] [datetime] NULL,
	        [PostUser] [char](10) NULL,
	        [Passwords] [varchar](40) NULL,
	        [OriginalCustomer] [varchar](20) NULL,
	        [RelationVip] [varchar](20) NULL,
	        [Picture] [varchar](200) NULL,
	        [isExchange] [bit] NULL,
	        [MobileTel3] [varchar](15) NULL,
            'UpdateTimeStamp' BINARY(8),
	        [BusinessManID] [varchar](10) NULL,
            '_UpdateTimestamp' REAL,

            DispatchStatus varchar(50) NULL,
            DispatchUser varchar(50) NULL,
            DispatchDate datetime NULL,

            Reposted [bit] NULL,

            RepostUser varchar(50) NULL,
            RepostDate datetime NULL,
            RepostRemark varchar(500) NULL
        )", "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();

                    // The first two slots are empty, so this builds the permanent
                    // CustomerVipChildren table under its plain name, guarded by IF NOT EXISTS.
                    cmd.CommandText = string.Format(Common.CustomerVipChildren, "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }

                //创建索引 = CustomerVIP_Vip
                using (var cmd = conn.CreateCommand())
                {
                    var sql = "CREATE INDEX IF NOT EXISTS CustomerVip_Vip ON CustomerVip(Vip ASC);";
                    // The SQL has no placeholders, so the Format call returns it unchanged.
                    cmd.CommandText = string.Format(sql, sql);
                    cmd.ExecuteNonQuery();
                }

                //创建索引 = CustomerVIP_Timestamp
                using (var cmd = conn.CreateCommand())
                {
                    // This index backs the MAX(_UpdateTimestamp) queries in the
                    // GetMaxCustomerTimestamp overloads.
                    var sql = "CREATE INDEX IF NOT EXISTS CustomerVip_Timestamp ON CustomerVip(_UpdateTimestamp ASC);";
                    cmd.CommandText = string.Format(sql, sql);
                    cmd.ExecuteNonQuery();
                }

                //修改表结构
                if (!new GenericBusiness().ExistsField("CustomerVip", "BusinessManID"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD BusinessManID VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                if (!new GenericBusiness().ExistsField("CustomerVip", "_UpdateTimestamp"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD _UpdateTimestamp REAL;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                if (!new GenericBusiness().ExistsField("CustomerVip", "DispatchStatus"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD DispatchStatus VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                if (!new GenericBusiness().ExistsField("CustomerVip", "DispatchUser"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD DispatchUser VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                if (!new GenericBusiness().ExistsField("CustomerVip", "DispatchDate"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD DispatchDate DATETIME;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("CustomerVip", "Reposted"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD Reposted INT;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("CustomerVip", "RepostUser"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD RepostUser VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("CustomerVip", "RepostDate"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD RepostDate DATETIME;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!new GenericBusiness().ExistsField("CustomerVip", "RepostRemark"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = "ALTER TABLE CustomerVip ADD RepostRemark VARCHAR;";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes only the member row, matched on the trimmed, upper-cased card number. Rows in
        /// CustomerVipChildren are left as they are.
        /// </summary>
        public static void DeleteByVip(string vip)
        {
            var dbProviderFactory = Common.NewDbProviderFactory();

            using (var conn = dbProviderFactory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + Common.DataBaseName;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    var param = dbProviderFactory.CreateParameter();
                    param.Value = vip.Trim().ToUpper();
                    cmd.Parameters.Add(param);
                    cmd.CommandText = "DELETE FROM CustomerVip WHERE Vip=?";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 判断会员是否符合会员使用群：以前只支持指定卡使用，现在增加的判断可以指定服务器使用、指定连锁机构使用
        /// 0 当会员卡上的会员使用群为空时，任何可以使用此会员登陆的账户都可以使用此会员
        /// 1 当会员卡上的会员使用群不为空时，首先要根据会员上的会员号，找到所属的账户号，再找到此账户号对应的会员使用群
        /// 2 进过1 步骤后，找到的账户号如果对应的使用群依然为空，则认为可使用此账户登陆的会员账户都可以使用此会员
        /// </summary>
        /// <param name="vip"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public static bool IsAccordVipUseGroup(string vip, string customer_id)
        {
            //调用插件验证会员使用群
            var result = new PluginManager.PluginManager().GetPluginFunction(typeof(IVipUseGroup).Name);
            // When a plugin implementing IVipUseGroup is registered, its answer replaces every
            // local rule below. It receives null as its third argument. A registered object of
            // another type throws InvalidCastException on the cast.
            if (result != null)
            {
                var vipUseGroupPlugIn = (IVipUseGroup)result;
                var acceptable = vipUseGroupPlugIn.IsAccordVipUseGroup(vip, customer_id, null);
                return acceptable;
            }

            vip = vip.Trim().ToUpper();
            // Both inputs are normalised before they are embedded in the literal filters below. A
            // null argument throws here, unless the plugin has already answered.
            customer_id = customer_id.Trim().ToUpper();
            //获取VIP卡的账户号
            DataTable dt_Temp = GenericBusiness.GetTableData("CustomerVip", "Customer_ID", "AND Vip='" + EscapeSql(vip) + "'");
            // A card that is not known locally is never usable.
            if (dt_Temp.Rows.Count <= 0)
            {
                return false;
            }
            // Only the first matching row is read. The account number is normalised the same way
            // as customer_id, so later comparisons match regardless of case or padding.
            string vip_customer_id = Torvoza.Core.ConvertService.ConvertToString(dt_Temp.Rows[0][0]).Trim().ToUpper();
            // 若发现VIP卡的账户号为空，则返回true
            if (string.IsNullOrEmpty(vip_customer_id)) return true;
            string vip_vipUseGroup = string.Empty;
            //获取账户机构号
            DataTable dt_Temp2 = GenericBusiness.GetTableData("Customer", "VipUseGroup", "AND Customer_ID='" + EscapeSql(customer_id) + "'");
            // The logging-in account's group is read first. If it has no Customer row or an empty
            // group, the card is allowed.
            if (dt_Temp2.Rows.Count >= 1)
                vip_vipUseGroup = Torvoza.Core.ConvertService.ConvertToString(dt_Temp2.Rows[0][0]).Trim().ToUpper();
            // 如果发现账户的会员使用群为空，则可以使用此账户的会员账户使用账户号为此账户的会员
            if (string.IsNullOrEmpty(vip_vipUseGroup)) return true;
            string customer_vipUseGroup = string.Empty;
            //获取VIP卡的账户机构号
            DataTable dt_Temp3 = GenericBusiness.GetTableData("Customer", "VipUseGroup", "AND Customer_ID='" + EscapeSql(vip_customer_id) + "'");
            // If the card's owning account has no Customer row, the card is refused. If that
            // account has an empty group, the card is allowed. Otherwise both groups must be equal
            // after trimming and upper-casing.
            if (dt_Temp3.Rows.Count >= 1)
                customer_vipUseGroup = Torvoza.Core.ConvertService.ConvertToString(dt_Temp3.Rows[0][0]).Trim().ToUpper();
            else
                return false;
            // 如果发现VIP卡的账户的会员使用群为空，则可以使用此账户的会员账户使用账户号为此账户的会员
            if (string.IsNullOrEmpty(customer_vipUseGroup)) return true;
            //发现账户的会员使用群和VIP卡的账户的会员使用群相同，则验证可用
            return customer_vipUseGroup == vip_vipUseGroup;
        }

        /// <summary>
        /// 判断会员（在有此会员且有效的前提下）密码是否正确，能就返回true
        /// </summary>
        /// <param name="vip">会员号</param>
        /// <param name="password">会员密码</param>
        /// <returns>bool</returns>
        public static bool IsExistsVipByPassword(string vip, string password)
        {
            vip = vip.Trim().ToUpper();
            password = password.Trim().ToUpper();
            // An empty password after trimming matches only cards whose Passwords is null or ''.
            // Otherwise the stored Passwords is trimmed and upper-cased, so a stored "abc "
            // matches the input "ABC". The card number is compared exactly, so the stored Vip must
            // be upper case.
            string strPass = string.IsNullOrEmpty(password) ? "AND (Passwords IS NULL OR Passwords='')" : "AND UPPER(TRIM(Passwords))='" + EscapeSql(password) + "'";
            DataTable dt_Temp = GenericBusiness.GetTableData("CustomerVip", "Vip", "AND Vip='" + EscapeSql(vip) + "' " + strPass);
            return dt_Temp.Rows.Count >= 1;
        }

        /// <summary>
        /// 验证会员有效性
        /// </summary>
        /// <param name="useEncryptVip">是否使用加密VIP</param>
        /// <param name="vip"></param>
        /// <param name="dateCheck"></param>
        /// <param name="customer_id"></param>
        /// <param name="status">返回：会员状态</param>
        /// <returns></returns>
        public bool VerifyVip(bool useEncryptVip, string vip, DateTime dateCheck, string customer_id, out string status)
        {
            status = "正常";
            vip = vip.Trim().ToUpper();
            customer_id = customer_id.Trim().ToUpper();
            //获取会员信息
            DataTable dt_Temp = GenericBusiness.GetTableData("CustomerVip", "*", "AND " + (useEncryptVip ? "EncryptVIP" : "Vip") + "='" + EscapeSql(vip) + "'");
            if (dt_Temp.Rows.Count <= 0)
            {
                status = "没有此VIP卡号!";
                return false;
            }
            //判断VIP会员是否无效
            if (dt_Temp.Columns.Contains("Flag"))
            {
                // A true Flag refuses the card before Status is examined, whatever Status holds.
                if (Torvoza.Core.ConvertService.ConvertToBool(dt_Temp.Rows[0]["Flag"]))
                {
                    status = "此VIP已挂失或作废!";
                    return false;
                }
            }
            // Only the three listed values refuse the card. Any other non-blank Status lets the
            // card through but is copied into status.
            string str_Status = Torvoza.Core.ConvertService.ConvertToString(dt_Temp.Rows[0]["Status"]).Trim();
            switch (str_Status)
            {
                case ""://正常
                    break;
                case "黑名单":
                    status = "此VIP已经列入黑名单!";
                    return false;
                case "挂失":
                    status = "此VIP已经挂失!";
                    return false;
                case "退回":
                    status = "此VIP已经退回!";
                    return false;
                default:
                    status = str_Status;
                    break;
            }
            // A card is valid from BegainDate through ExpireDate inclusive. A dateCheck that
            // equals either bound passes.
            DateTime Begaindate = Torvoza.Core.ConvertService.ConvertToDateTime(dt_Temp.Rows[0]["BegainDate"]);
            if (Begaindate > dateCheck)
            {
                status = "此VIP尚未生效!";
                return false;
            }
            // The comparison includes the time of day. An ExpireDate stored at midnight is already
            // passed by a dateCheck later on that same day.
            DateTime ExpireDate = Torvoza.Core.ConvertService.ConvertToDateTime(dt_Temp.Rows[0]["Expiredate"]);
            if (ExpireDate < dateCheck)
            {
                status = "此VIP已过期!";
                return false;
            }
            // The Posted check applies only when the option is exactly "1" and the column exists.
            if (new OptionsBusiness().GetValue("VIPCannotUseWhenUnPosted").Trim() == "1")  //审核后方能使用
            {
                if (dt_Temp.Columns.Contains("Posted"))//VIP表中增加的Posted（是否审核）字段
                {
                    // A false Posted value refuses the card. If the Posted column is absent, this
                    // check is skipped even when the option is set.
                    bool posted = Torvoza.Core.ConvertService.ConvertToBool(dt_Temp.Rows[0]["Posted"]);
                    if (!posted)
                    {
                        status = "此VIP未审核!";
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
