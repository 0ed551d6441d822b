/*
 * Keeps a local copy of salesperson records in the database file named by Common.DataBaseName,
 * with each method opening and closing its own connection. WriteBuisnessMan loads incoming rows
 * into a per-connection staging table. It then replaces the stored rows with matching IDs inside
 * one transaction. GetMaxBuisnessManTimestamp returns the highest _UpdateTimestamp held locally.
 * The lookup methods return only active rows, matching IDs after trimming and uppercasing.
 * UpdateTable adds the _UpdateTimestamp column to older tables, which the write and timestamp
 * queries depend on.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
using System.Threading;
using System.Data.SqlClient;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 业务员的业务类
    /// </summary>
    public class BuisnessManBusiness
    {
        /// <summary>
        /// Prefix for the staging table name, shared by the create, index, fill, delete and insert
        /// statements, so changing it here renames the table in all of them at once.
        /// </summary>
        private const string TempTableFlag = "tmp_";

        #region 写入离线数据

        /// <summary>
        /// 写入离线数据
        /// </summary>
        /// <param name="dsBuisnessMan"></param>
        public void WriteBuisnessMan(DataSet dsBuisnessMan)
        {
            // An empty input table returns before any connection is opened; a DataSet with no
            // "BuisnessMan" table throws here instead, since the indexer yields null.
            if (dsBuisnessMan.Tables["BuisnessMan"].Rows.Count == 0)
                return;
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = ("Data Source=" + Common.DataBaseName);
                connection.Open();
                using (DbTransaction trans = connection.BeginTransaction())
                {
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        //创建临时表
                        cmd.CommandText = string.Format(@"CREATE {0} TABLE '{1}BuisnessMan' ('BuisnessManID' VARCHAR COLLATE NOCASE PRIMARY KEY NOT NULL ,'Name' VARCHAR COLLATE NOCASE NOT NULL ,'Sex' VARCHAR COLLATE NOCASE NOT NULL ,'WorkDate' DATETIME ,'BirthDate' DATETIME,'CustomerID' VARCHAR COLLATE NOCASE,'EnglishName' VARCHAR COLLATE NOCASE,'NativePlace' VARCHAR COLLATE NOCASE,'People' VARCHAR COLLATE NOCASE,'Marriage'INTEGER,'IDCard' VARCHAR COLLATE NOCASE,'Learning' VARCHAR COLLATE NOCASE,'Speciality' VARCHAR COLLATE NOCASE,'Accomplished' VARCHAR COLLATE NOCASE,'Tel1' VARCHAR COLLATE NOCASE,'Tel2' VARCHAR COLLATE NOCASE,'Address' VARCHAR COLLATE NOCASE,'Department' VARCHAR COLLATE NOCASE,'Type' VARCHAR COLLATE NOCASE,'Status' VARCHAR COLLATE NOCASE,'Remark' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8),'ShutOut' INTEGER, '_UpdateTimestamp' REAL);",
                            "TEMP", TempTableFlag);
                        // The staging table is TEMP, so it exists only on this connection and is
                        // gone once the connection is disposed; each call therefore starts without
                        // rows left over from an earlier call.
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        // The index on the staging key serves the EXISTS lookup in the delete step
                        // below.
                        cmd.CommandText = string.Format("CREATE INDEX IX_{0}BuisnessMan ON {0}BuisnessMan(BuisnessManID ASC)", TempTableFlag);
                        // From this point the command is enlisted in the transaction, so the
                        // index, delete and insert commit together; if an exception escapes before
                        // Commit, disposing the transaction rolls them back and the local table is
                        // left as it was.
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = cmd;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;

                        StringBuilder sb = new StringBuilder();
                        //往建立的表添加数据
                        Common.UpdateData(factory, connection, TempTableFlag + "BuisnessMan", dsBuisnessMan.Tables["BuisnessMan"]);
                        Thread.Sleep(1);
                        sb.Length = 0;
                        //1-2：删除本地数据库已有的记录
                        sb.AppendLine("DELETE FROM [BuisnessMan]");
                        // Delete-then-insert works as an upsert: an incoming ID that is already
                        // stored replaces the stored row, and stored rows absent from the input
                        // are kept. Deleting first also keeps the insert from colliding with
                        // existing keys.
                        sb.AppendLine(string.Format(@"WHERE EXISTS (SELECT * FROM [{0}BuisnessMan] a WHERE [BuisnessMan].BuisnessManID=a.BuisnessManID);", TempTableFlag));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                        sb.Length = 0;
                        // Only seven columns are copied out of the staging table, so for replaced
                        // rows the other staged fields (dates, phones, address, remark and so on)
                        // are not written to BuisnessMan.
                        sb.AppendLine(string.Format(@"INSERT INTO [BuisnessMan](BuisnessManID,Name,CustomerID,Sex,ShutOut,UpdateTimestamp,_UpdateTimestamp) 
                                    SELECT BuisnessManID,Name,CustomerID,Sex,ShutOut,UpdateTimestamp,_UpdateTimestamp FROM [{0}BuisnessMan];",
                                        TempTableFlag));
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                        Thread.Sleep(1);
                    }
                    // Commit is reached only after all three statements succeed.
                    trans.Commit();
                }
            }
        }
        #endregion
        #region 从类型表取最大时间戳
        /// <summary>
        /// 从类型表取最大时间戳
        /// </summary>
        /// <returns></returns>
        public long GetMaxBuisnessManTimestamp()
        {

            DbProviderFactory factory = Common.NewDbProviderFactory();
            long result = 0;
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = ("Data Source=" + Common.DataBaseName);
                connection.Open();
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // On an empty table MAX yields NULL, and converting that is left to
                    // ConvertService; the column is REAL but is returned to callers as a long.
                    cmd.CommandText = "SELECT MAX(_UpdateTimestamp) FROM BuisnessMan";
                    result = ConvertService.ConvertToInt64(cmd.ExecuteScalar());
                }
            }
            return result;
        }
        #endregion


        #region 读取离线数据
        /// <summary>
        /// 读取离线数据
        /// </summary>
        /// <param name="buisnessManID"></param>
        /// <returns></returns>
        public DataTable GetBuisnessMan(string buisnessManID)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = ("Data Source=" + Common.DataBaseName);
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter tempParameter = factory.CreateParameter();
                    // Only the argument is trimmed here, while the SQL applies RTRIM and UPPER to
                    // the column. For example, input " ab01 " becomes "ab01", then UPPER(?) gives
                    // "AB01", and a stored "Ab01  " becomes "AB01", so they match. A null ID
                    // throws at Trim.
                    tempParameter.Value = buisnessManID.Trim();

                    command.Parameters.Add(tempParameter);

                    // A ShutOut of NULL or any value other than 1 counts as active, and the single
                    // ? is bound by position.
                    command.CommandText = "SELECT * FROM [BuisnessMan] WHERE UPPER(RTRIM(BuisnessManID))=UPPER(?) AND (ShutOut IS NULL OR ShutOut <> 1)";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = command;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    // Fill puts the result in the first table; an ID with no active row gives an
                    // empty table rather than null, and the table stays usable after the
                    // connection closes.
                    return ds.Tables[0];
                }

            }
        }

        /// <summary>
        /// 根据ID和客户判断是否属于该客户
        /// </summary>
        /// <param name="buisnessManID"></param>
        /// <returns></returns>
        public DataTable GetBuisnessMan(string buisnessManID, string customer_id)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = ("Data Source=" + Common.DataBaseName);
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter tempParameter = factory.CreateParameter();
                    // Uppercasing is done in C# before binding, so the SQL compares against ?
                    // directly; both parameters are positional and must be added in the order
                    // their placeholders appear.
                    tempParameter.Value = buisnessManID.Trim().ToUpper();
                    command.Parameters.Add(tempParameter);

                    DbParameter tempParameter2 = factory.CreateParameter();
                    tempParameter2.Value = customer_id.Trim().ToUpper();
                    command.Parameters.Add(tempParameter2);

                    // Both the ID and CustomerID must match. A NULL CustomerID never satisfies the
                    // equality, so unassigned salespeople are not returned here, unlike in
                    // SelectByBusinessManGroup.
                    command.CommandText = "SELECT * FROM [BuisnessMan] WHERE UPPER(RTRIM(BuisnessManID))=? AND UPPER(RTRIM(CustomerID))=? AND (ShutOut IS NULL OR ShutOut <> 1)";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = command;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    return ds.Tables[0];
                }

            }
        }

        /// <summary>
        /// 获取业务员列表
        /// </summary>
        /// <returns></returns>
        public DataTable GetBuisnessManList()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = ("Data Source=" + Common.DataBaseName);
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // Every row not shut out is returned, in whatever order the database yields
                    // them.
                    command.CommandText = "SELECT * FROM [BuisnessMan]  WHERE (ShutOut IS NULL OR ShutOut <> 1)";

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = command;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    return ds.Tables[0];
                }

            }
        }
        #endregion

        #region 删除数据
        /// <summary>
        /// 删除数据
        /// </summary>
        /// <param name="buisnessManID"></param>
        public void Delete(string buisnessManID)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = ("Data Source=" + Common.DataBaseName);
                connection.Open();
                using (DbTransaction trans = connection.BeginTransaction())
                {
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        DbParameter dataParameter = factory.CreateParameter();
                        // Rows are removed outright rather than flagged through ShutOut. The
                        // matching is the same trimmed, case-insensitive comparison as
                        // GetBuisnessMan, so IDs differing only in case or trailing spaces are all
                        // deleted.
                        dataParameter.Value = buisnessManID.Trim();
                        cmd.Parameters.Add(dataParameter);

                        //删除本地BuisnessMan表的数据
                        cmd.CommandText = "DELETE FROM BuisnessMan WHERE UPPER(RTRIM(BuisnessManID))=UPPER(?)";

                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }
        #endregion

        #region 升级数据表
        /// <summary>
        /// 升级数据表
        /// </summary>
        public static void UpdateTable()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                #region sqlce
                GenericBusiness genericBis = new GenericBusiness();
                // The existence check runs before the ALTER, so repeated upgrades do not add the
                // column twice; older databases need this before the write path and
                // GetMaxBuisnessManTimestamp can query _UpdateTimestamp.
                if (!genericBis.ExistsField("BuisnessMan", "_UpdateTimestamp"))
                {
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        string sql = string.Format("ALTER TABLE BuisnessMan ADD _UpdateTimestamp REAL;");
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                #endregion

            }
        }
        #endregion

        /// <summary>
        /// 根据用户查询业务员组，筛选适合的业务员
        /// </summary>
        /// <param name="customer_ID"></param>
        /// <param name="buisnessManID"></param>
        /// <returns></returns>
        public DataTable SelectByBusinessManGroup(string customer_ID, string buisnessManID)
        {
            // Both inputs are normalized once up front, so later comparisons use the uppercased
            // values; a null argument throws here.
            customer_ID = customer_ID.Trim().ToUpper();
            buisnessManID = buisnessManID.Trim().ToUpper();
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                string buisnessManGroup = string.Empty;
                //取业务员组
                using (DbCommand command = connection.CreateCommand())
                {
                    string sql2 = "SELECT BusinessManGroup FROM Customer WHERE UPPER(RTRIM(Customer_ID))=?";

                    command.CommandText = sql2;
                    DbParameter dp = factory.CreateParameter();
                    dp.Value = customer_ID;
                    command.Parameters.Add(dp);
                    // The customer's group is trimmed and uppercased the same way and becomes the
                    // last parameter of the main query.
                    buisnessManGroup = ConvertService.ConvertToString(command.ExecuteScalar()).Trim().ToUpper();
                }
                using (DbCommand cmd = connection.CreateCommand())
                {
                    string sql = string.Format(@"SELECT a.* FROM BuisnessMan a 
                                   WHERE (a.ShutOut IS NULL OR a.ShutOut=0) {0} AND(
                                            a.CustomerID=? OR a.CustomerID IS NULL OR a.CustomerID=''
                                            OR EXISTS (SELECT 0 FROM Customer 
                                                       WHERE Customer_ID=a.CustomerID
                                                            AND (
                                                                BusinessManGroup=? OR
                                                                BusinessManGroup IS NULL OR BusinessManGroup=''
                                                            )
                                            ))
                                        ", string.IsNullOrEmpty(buisnessManID) ? ""
                                                :
                                                    "AND a.BuisnessManID=?");
                    // A row qualifies when ShutOut is NULL or 0, which is stricter than the "<> 1"
                    // test in the other lookups, and when its CustomerID equals this customer, is
                    // NULL or empty, or names a customer whose group equals this customer's group
                    // or is NULL or empty. For example, with customer C1 in group G, a salesperson
                    // tied to C2 in G qualifies, one tied to C3 in H does not, and one tied to C4
                    // with no group does. These inner comparisons use the stored values as they
                    // are, without UPPER or RTRIM.
                    cmd.CommandText = sql;
                    // The ID clause's placeholder comes first in the text, so its parameter must
                    // be added before the customer and group parameters; when the ID is empty,
                    // neither the clause nor its parameter is added.
                    if (!string.IsNullOrEmpty(buisnessManID))
                    {
                        DbParameter dpMan = factory.CreateParameter();
                        dpMan.Value = buisnessManID;
                        cmd.Parameters.Add(dpMan);
                    }
                    DbParameter dp = factory.CreateParameter();
                    dp.Value = customer_ID;
                    cmd.Parameters.Add(dp);
                    DbParameter dp2 = factory.CreateParameter();
                    dp2.Value = buisnessManGroup;
                    cmd.Parameters.Add(dp2);

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet ds = new DataSet();
                    adapter.Fill(ds);

                    // The result holds all qualifying salespeople, or only the requested one when
                    // an ID was given; no match gives an empty table.
                    return ds.Tables[0];
                }
            }
        }
    }
}
