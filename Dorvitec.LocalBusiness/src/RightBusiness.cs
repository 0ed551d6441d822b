/*
 * Stores and reads per-user permission data in a local database reached through Common's provider
 * factory and Common.DataBaseName. WriteRight replaces permission rows. It can clear them all or
 * only those of the incoming users, then stages each DataTable in a TEMP tmp_ table and copies it
 * into the real table in one batch. DeleteRight uses the same staging to remove listed users. The
 * read methods open their own connection per call, bind the user number trimmed and uppercased as
 * a positional parameter, and return the first table a data adapter fills. WriteRight stores
 * UserNo in that same normalized form, which lets lookups such as GetRight match with plain
 * UserNo=?.
 */
using System;
using System.Linq;
using System.Text;
using Torvoza.Common.GenericCommon;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
 

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Holds no state. Every method creates its own factory, connection and command, so calls share
    /// nothing, including the TEMP tables they create.
    /// </summary>
    public class RightBusiness
    {
        /// <summary>
        /// Defaults to overwrite mode, which empties every permission table before loading, not
        /// only the rows of the users present in the DataSet.
        /// </summary>
        public void WriteRight(DataSet dsRight)
        {
            WriteRight(dsRight, true);
        }

        /// <summary>
        /// dsRight must contain the tables Right, RightAdd, RightCust, RightWare and RightBrand;
        /// RightCustEdit is optional. When overwrite is false, only users listed in the Right table
        /// lose their old rows, so users absent from the DataSet keep their permissions.
        /// </summary>
        public void WriteRight(DataSet dsRight,bool overwrite)
        {
            //UserNo trim,并归一成大写
            foreach (DataRow dr in dsRight.Tables["Right"].Rows)
            {
                // Writing the normalized value back into the DataRow means tmp_Right receives it
                // already cleaned, e.g. ' ab01 ' becomes 'AB01'. Child tables are not touched
                // here; their UserNo is only trimmed by the INSERT...SELECT batch, not uppercased.
                string userno = dr["UserNo"].ToString().Trim().ToUpper();
                dr["UserNo"] = userno;
            }

            // A fresh connection per call means the TEMP tables created below exist only for this
            // call and go away when the connection is disposed.
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {


                        // One builder collects every DELETE so they run in a single
                        // ExecuteNonQuery; the same builder is emptied and reused for the INSERT
                        // batch.
                        StringBuilder cmdtxt = new StringBuilder();

                        if (overwrite)
                        {
                            // RightCustEdit is cleared here unconditionally, while the reload
                            // below happens only when the DataSet contains a RightCustEdit table.
                            cmdtxt.Append("DELETE FROM [Right];");
                            cmdtxt.Append("DELETE FROM [RightAdd];");
                            cmdtxt.Append("DELETE FROM [RightCust];");
                            cmdtxt.Append("DELETE FROM [RightWare];");
                            cmdtxt.Append("DELETE FROM [RightBrand];");
                            cmdtxt.Append("DELETE FROM [RightCustEdit];");
                        }
                        else
                        {
                            foreach (DataRow dr in dsRight.Tables["Right"].Rows)
                            {
                                //UserNo trim,并归一成大写
                                string userno = dr["UserNo"].ToString().Trim().ToUpper();
                                dr["UserNo"] = userno;
                                // Doubling single quotes keeps a quote inside a user number from
                                // closing the SQL literal, e.g. O'NEIL is written as 'O''NEIL'.
                                string sqlUserNo = userno.Replace("'", "''");

                                cmdtxt.AppendFormat("DELETE FROM [Right] WHERE UserNo='{0}';", sqlUserNo);
                                cmdtxt.AppendFormat("DELETE FROM [RightAdd] WHERE UserNo='{0}';", sqlUserNo);
                                cmdtxt.AppendFormat("DELETE FROM [RightCust] WHERE UserNo='{0}';", sqlUserNo);
                                cmdtxt.AppendFormat("DELETE FROM [RightWare] WHERE UserNo='{0}';", sqlUserNo);
                                cmdtxt.AppendFormat("DELETE FROM [RightBrand] WHERE UserNo='{0}';", sqlUserNo);
                                cmdtxt.AppendFormat("DELETE FROM [RightCustEdit] WHERE UserNo='{0}';", sqlUserNo);
                            }
                        }


                        command.CommandText = cmdtxt.ToString();
                        // The deletes run before staging, so the INSERT batch adds rows to tables
                        // already cleared of the affected users.
                        command.ExecuteNonQuery();

                        // The staging table's column order must match Right, because the later
                        // INSERT INTO [Right] SELECT * copies by position. Adding or reordering a
                        // column in either table shifts values into the wrong columns. UserNo is
                        // the primary key here, so two incoming rows with the same UserNo conflict
                        // in tmp_Right.
                        command.CommandText =
                            string.Format("CREATE {0} TABLE '{1}Right' " +
                                          "('UserNo' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL , " +
                                          "'UserName' VARCHAR COLLATE NOCASE, " +
                                          "'Description' VARCHAR COLLATE NOCASE, " +
                                          "'Password' VARCHAR COLLATE NOCASE, " +
                                          "'WarehouseID' VARCHAR COLLATE NOCASE, " +
                                          "'CustomerID' VARCHAR COLLATE NOCASE, " +
                                          "'ZoneID' VARCHAR COLLATE NOCASE, " +
                                          "'SuperPower' INTEGER, " +
                                          "'M_USher_OR_R' NUMERIC, " +
                                          "'TranSet' INTEGER, " +
                                          "'Discount' INTEGER, " +
                                          "'UnPosted' INTEGER, " +
                                          "'OverCredit' INTEGER, " +
                                          "'ModiOrdersPrice' INTEGER, " +
                                          "'Rebate' NUMERIC, " +
                                          "'MobileTel' VARCHAR COLLATE NOCASE, " +
                                          "'MobileTelType' VARCHAR COLLATE NOCASE, " +
                                          "'ShutOut' INTEGER, " +
                                          "'UpdateTimeStamp' BINARY(8));",
                                "TEMP", "tmp_");
                        command.ExecuteNonQuery();

                        // AutoID is left out of the later copy into RightAdd, so staged AutoID
                        // values are not carried over.
                        command.CommandText =
                            string.Format(
                                "CREATE {0} TABLE '{1}RightAdd' ('AutoID' INTEGER PRIMARY KEY  NOT NULL , " +
                                "'UserNo' VARCHAR COLLATE NOCASE, 'ModuleID' VARCHAR COLLATE NOCASE, 'AddNew' INTEGER, " +
                                "'Modify' INTEGER, 'DeleteRec' INTEGER, 'ReadRec' INTEGER, 'Post' INTEGER, 'AddIn' INTEGER);",
                                "TEMP", "tmp_");
                        command.ExecuteNonQuery();

                        // Each link table holds only UserNo and one key column, both NOT NULL, so
                        // a row missing either value cannot be staged.
                        command.CommandText =
                            string.Format("CREATE {0} TABLE '{1}RightCust' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Customer_ID' VARCHAR COLLATE NOCASE NOT NULL );",
                               "TEMP", "tmp_");
                        command.ExecuteNonQuery();

                        command.CommandText =
                            string.Format("CREATE {0} TABLE '{1}RightWare' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Warehouse_No' VARCHAR COLLATE NOCASE NOT NULL );",
                               "TEMP", "tmp_");
                        command.ExecuteNonQuery();

                        command.CommandText =
                            string.Format("CREATE {0} TABLE '{1}RightBrand' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Brand' VARCHAR COLLATE NOCASE NOT NULL );",
                               "TEMP", "tmp_");
                        command.ExecuteNonQuery();


                        // The same Contains check guards this CREATE, the UpdateData call and the
                        // INSERT below; all three must stay in step or an insert would read a
                        // table that was never created.
                        if (dsRight.Tables.Contains("RightCustEdit"))
                        {
                            command.CommandText =
                                string.Format("CREATE {0} TABLE '{1}RightCustEdit' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Customer_ID' VARCHAR COLLATE NOCASE NOT NULL );",
                                   "TEMP", "tmp_");
                            command.ExecuteNonQuery();
                        }


                        // Common.UpdateData is relied on to load each DataTable into the named
                        // tmp_ table on this same connection, since the INSERT batch reads only
                        // from those tables.
                        Common.UpdateData(factory, connection, "tmp_Right", dsRight.Tables["Right"]);
                        Common.UpdateData(factory, connection, "tmp_RightAdd", dsRight.Tables["RightAdd"]);
                        Common.UpdateData(factory, connection, "tmp_RightCust", dsRight.Tables["RightCust"]);
                        Common.UpdateData(factory, connection, "tmp_RightWare", dsRight.Tables["RightWare"]);
                        Common.UpdateData(factory, connection, "tmp_RightBrand", dsRight.Tables["RightBrand"]);
                        if (dsRight.Tables.Contains("RightCustEdit"))
                            Common.UpdateData(factory, connection, "tmp_RightCustEdit", dsRight.Tables["RightCustEdit"]);


                        // Setting Length to 0 empties the builder so the DELETE statements are not
                        // run a second time with the inserts.
                        cmdtxt.Length = 0;
                        // Right is copied as-is with SELECT *; its UserNo values were already
                        // trimmed and uppercased in the DataRows.
                        cmdtxt.AppendLine(string.Format("INSERT INTO [Right] SELECT * FROM [{0}Right];", "tmp_"));
                        // RightAdd has no DISTINCT, so duplicate module rows for a user survive
                        // here; GetRightAdd later merges them with MAX.
                        cmdtxt.AppendLine(string.Format("INSERT INTO [RightAdd](UserNo,ModuleID,AddNew,Modify,DeleteRec,ReadRec,Post,AddIn) SELECT TRIM(UserNo),ModuleID,AddNew,Modify,DeleteRec,ReadRec,Post,AddIn FROM [{0}RightAdd];", "tmp_"));
                        // DISTINCT is applied after TRIM, so pairs differing only in surrounding
                        // spaces collapse, e.g. ('AB01 ','C1') and ('AB01','C1') yield one row.
                        cmdtxt.AppendLine(string.Format("INSERT INTO [RightCust] (UserNo,Customer_ID) SELECT DISTINCT TRIM(UserNo),TRIM(Customer_ID) FROM [{0}RightCust];", "tmp_"));
                        cmdtxt.AppendLine(string.Format("INSERT INTO [RightWare] (UserNo,Warehouse_No) SELECT DISTINCT TRIM(UserNo),TRIM(Warehouse_No) FROM [{0}RightWare];", "tmp_"));
                        cmdtxt.AppendLine(string.Format("INSERT INTO [RightBrand] (UserNo,Brand) SELECT DISTINCT TRIM(UserNo),TRIM(Brand) FROM [{0}RightBrand];", "tmp_"));
                        if (dsRight.Tables.Contains("RightCustEdit"))
                            cmdtxt.AppendLine(string.Format("INSERT INTO [RightCustEdit] (UserNo,Customer_ID) SELECT DISTINCT TRIM(UserNo),TRIM(Customer_ID) FROM [{0}RightCustEdit];", "tmp_"));

                        command.CommandText = cmdtxt.ToString();
                        command.ExecuteNonQuery();


                    }
                    // Commit is reached only when every statement succeeded; an exception leaves
                    // the using block, and disposing an uncommitted DbTransaction rolls it back.
                    transaction.Commit();
                }
            }

        }

        public long GetMaxRightTimestamp()
        {
            long l = 0;
            return l;
        }

        /// <summary>
        /// Returns true when at least one active row matches. An unknown user, a wrong password and
        /// a shut-out user all give false and cannot be told apart by the caller.
        /// </summary>
        public bool VerifyUser(string user, string password)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param_user = factory.CreateParameter();
                    DbParameter param_password = factory.CreateParameter();
                    param_user.Value = user.Trim().ToUpper();
                    // The Password column is compared in encrypted form, so a match needs stored
                    // values produced by this same Common.Encrypt call and key, trimmed.
                    param_password.Value = Common.Encrypt(password, "ENCRYPTION_KEY_PLACEHOLDER").Trim();

                    // Placeholders are positional, so parameters must be added in the order the ?
                    // marks appear: user first, then password.
                    command.Parameters.Add(param_user);
                    command.Parameters.Add(param_password);

                    // Both columns are trimmed in SQL to tolerate padded stored values. A NULL
                    // Shutout counts as active; only a non-NULL value other than 0 blocks the
                    // user.
                    command.CommandText = "SELECT COUNT(*) FROM [Right] WHERE TRIM(UserNo)=? AND TRIM(Password)=? AND (Shutout IS NULL OR Shutout=0)";
                    object count = command.ExecuteScalar();
                    int icount = 0;
                    // If the scalar does not parse as an int, icount stays 0 and the method
                    // returns false.
                    int.TryParse(count.ToString(), out icount);

                    return icount >= 1;
                }
            }
        }

        /// <summary>
        /// Matches UserNo without TRIM, relying on WriteRight having stored it trimmed and
        /// uppercased. An unknown user yields an empty table rather than null.
        /// </summary>
        public DataTable GetRight(string user)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param_user = factory.CreateParameter();
                    param_user.Value = user.Trim().ToUpper();
                    command.Parameters.Add(param_user);

                    command.CommandText = "SELECT * FROM [Right] WHERE UserNo=?";

                    DbDataAdapter adp = factory.CreateDataAdapter();
                    adp.SelectCommand = command;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Returns one row per module for the user even when RightAdd holds several. Each flag is
        /// the MAX of its values with NULL taken as 0, so any row granting a right grants it.
        /// Example: rows with AddNew 0 and 1 for the same ModuleID give AddNew=1, and a lone row
        /// with NULL Post gives Post=0.
        /// </summary>
        public DataTable GetRightAdd(string user)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            StringBuilder sb = new StringBuilder();
            sb.Clear();

            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param_user = factory.CreateParameter();
                    param_user.Value = user.Trim().ToUpper();
                    command.Parameters.Add(param_user);

                    sb.AppendLine(" SELECT  A.UserNo, A.ModuleID,");
                    sb.AppendLine("\t\t   MAX( IFNULL(A.AddNew, 0) ) AS AddNew,");
                    sb.AppendLine("        MAX( IFNULL(A.Modify, 0) ) AS MODIFY,");
                    sb.AppendLine("        MAX( IFNULL(A.DeleteRec, 0) ) AS DeleteRec,");
                    sb.AppendLine("        MAX( IFNULL(A.ReadRec, 0) ) AS ReadRec,");
                    sb.AppendLine("        MAX( IFNULL(A.Post, 0) ) AS Post,");
                    sb.AppendLine("        MAX( IFNULL(A.AddIn, 0) ) AS AddIn");
                    sb.AppendLine("FROM [RightAdd]  A WHERE A.UserNo=?");
                    sb.AppendLine("GROUP BY A.UserNo, A.ModuleID");

                    command.CommandText = sb.ToString();
                    DbDataAdapter adp = factory.CreateDataAdapter();
                    adp.SelectCommand = command;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// If the user has a RightCust row whose Customer_ID is the marker '全部', every eligible
        /// customer is returned; otherwise only customers joined from the user's own RightCust
        /// rows. Both branches keep only customers whose mathod is one of the four listed values
        /// and whose ShutOut&lt;&gt;1. A NULL ShutOut makes that comparison NULL in SQL, so such
        /// customers are left out too.
        /// </summary>
        public DataTable GetRightCust(string user)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param_user = factory.CreateParameter();
                    param_user.Value = user.Trim().ToUpper();
                    command.Parameters.Add(param_user);

                    command.CommandText = "SELECT COUNT(*) FROM [RightCust] WHERE UserNo=(?) AND Customer_ID='全部'";

                    object objval = command.ExecuteScalar();
                    int i = 0;
                    // COUNT(*) always yields a number; if it failed to parse, i would stay 0 and
                    // the per-customer branch would run.
                    int.TryParse(objval.ToString(), out i);

                    if (i >= 1)
                    {
                        command.CommandText = "SELECT * FROM [Customer] WHERE ShutOut<>1 AND mathod in ('自营','专柜','加盟','代理')  ORDER BY Customer_ID";
                        // The all-customers query has no placeholder, so the bound user parameter
                        // is removed before the adapter executes it.
                        command.Parameters.Clear();
                    }
                    else
                        command.CommandText = "SELECT ct.* FROM [RightCust] rc INNER JOIN Customer ct " +
                            "ON UPPER(TRIM(ct.Customer_ID))=UPPER(TRIM(rc.Customer_ID)) " +
                            "WHERE UserNo=(?) AND ct.ShutOut<>1 AND mathod in ('自营','专柜','加盟','代理') ORDER BY ct.Customer_ID";

                    DbDataAdapter adp = factory.CreateDataAdapter();
                    adp.SelectCommand = command;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Follows the same two-branch rule as GetRightCust over Warehouse and RightWare, without a
        /// mathod filter. Warehouse numbers are joined with plain equality rather than the
        /// TRIM/UPPER wrapping used for customers.
        /// </summary>
        public DataTable GetRightWare(string user)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param_user = factory.CreateParameter();
                    param_user.Value = user.Trim().ToUpper();
                    command.Parameters.Add(param_user);

                    command.CommandText = "SELECT COUNT(*) FROM [RightWare] WHERE UserNo=(?) AND Warehouse_No='全部'";

                    object objval = command.ExecuteScalar();
                    int i = 0;
                    int.TryParse(objval.ToString(), out i);

                    if (i >= 1)
                    {
                        command.CommandText = "SELECT * FROM [Warehouse] WHERE ShutOut<>1 ORDER BY Warehouse_No";
                        // Cleared for the same reason as in GetRightCust: the all-warehouses query
                        // takes no parameter.
                        command.Parameters.Clear();
                    }
                    else
                        command.CommandText = "SELECT wt.* FROM [RightWare] rw INNER JOIN Warehouse wt " +
                            "ON rw.Warehouse_No=wt.Warehouse_No " +
                            "WHERE UserNo=(?) AND wt.ShutOut<>1 ORDER BY wt.Warehouse_No";

                    DbDataAdapter adp = factory.CreateDataAdapter();
                    adp.SelectCommand = command;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Lists every stored user number with no ORDER BY, returned as the first table of a new
        /// DataSet rather than as a DataTable.
        /// </summary>
        public DataSet GetUserNoList()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT UserNo FROM [Right]";

                    DbDataAdapter adp = factory.CreateDataAdapter();
                    adp.SelectCommand = command;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);

                    return ds;
                }
            }
        }

        /// <summary>
        /// Removes all rows for the users in dsUser.Tables[0] from Right, RightAdd, RightCust,
        /// RightWare and RightBrand; RightCustEdit is not touched here. An empty first table
        /// returns before any connection is opened.
        /// </summary>
        public void DeleteRight(DataSet dsUser)
        {
            if (dsUser.Tables[0].Rows.Count <= 0)
                return;

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // A single-column staging table lets one set-based DELETE per table match
                        // all listed users at once instead of one statement per user.
                        command.CommandText = string.Format("CREATE {0} TABLE '{1}Right'('UserNo' VARCHAR)", "TEMP", "tmp_");
                        command.ExecuteNonQuery();

                        // User numbers are staged exactly as given, without the trim and uppercase
                        // WriteRight applies, so they must already be in stored form to match.
                        Common.UpdateData(factory, connection, "tmp_Right", dsUser.Tables[0]);

                        // Each DELETE ends with a semicolon and a line break so the five
                        // statements run as one batch in a single ExecuteNonQuery.
                        StringBuilder cmdTxt = new StringBuilder();
                        cmdTxt.AppendLine("DELETE FROM [Right]");
                        cmdTxt.AppendFormat("WHERE EXISTS (SELECT UserNo FROM [{0}] WHERE [{0}].UserNo=[Right].UserNo);", "tmp_Right");
                        cmdTxt.AppendLine();

                        cmdTxt.AppendLine("DELETE FROM [RightAdd]");
                        cmdTxt.AppendFormat("WHERE EXISTS (SELECT UserNo FROM [{0}] WHERE [{0}].UserNo=[RightAdd].UserNo);", "tmp_Right");
                        cmdTxt.AppendLine();

                        cmdTxt.AppendLine("DELETE FROM [RightCust]");
                        cmdTxt.AppendFormat("WHERE EXISTS (SELECT UserNo FROM [{0}] WHERE [{0}].UserNo=[RightCust].UserNo);", "tmp_Right");
                        cmdTxt.AppendLine();

                        cmdTxt.AppendLine("DELETE FROM [RightWare]");
                        cmdTxt.AppendFormat("WHERE EXISTS (SELECT UserNo FROM [{0}] WHERE [{0}].UserNo=[RightWare].UserNo);", "tmp_Right");
                        cmdTxt.AppendLine();

                        cmdTxt.AppendLine("DELETE FROM [RightBrand]");
                        cmdTxt.AppendFormat("WHERE EXISTS (SELECT UserNo FROM [{0}] WHERE [{0}].UserNo=[RightBrand].UserNo);", "tmp_Right");
                        cmdTxt.AppendLine();

                        command.CommandText = cmdTxt.ToString();
                        command.ExecuteNonQuery();
                    }
                    // As in WriteRight, an exception before this line leaves the transaction
                    // uncommitted, and disposing it rolls the deletes back.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Mirrors GetRightCust against RightCustEdit, which WriteRight fills only when the DataSet
        /// carries that table. The per-customer branch compares RTRIM(mathod), so a mathod with
        /// trailing spaces passes there but not in the all-customers branch.
        /// </summary>
        public DataTable GetRightCustEdit(string user)
        {

            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param_user = factory.CreateParameter();
                    param_user.Value = user.Trim().ToUpper();
                    command.Parameters.Add(param_user);

                    command.CommandText = "SELECT COUNT(*) FROM [RightCustEdit] WHERE UserNo=(?) AND Customer_ID='全部'";

                    object objval = command.ExecuteScalar();
                    int i = 0;
                    int.TryParse(objval.ToString(), out i);

                    if (i >= 1)
                    {
                        command.CommandText = "SELECT * FROM [Customer] WHERE ShutOut<>1 AND mathod in ('自营','专柜','加盟','代理') ORDER BY Customer_ID";
                        command.Parameters.Clear();
                    }
                    else
                        command.CommandText = "SELECT ct.* FROM [RightCustEdit] rc INNER JOIN Customer ct " +
                            "ON UPPER(TRIM(ct.Customer_ID))=UPPER(TRIM(rc.Customer_ID)) " +
                            "WHERE UserNo=(?) AND ct.ShutOut<>1 AND RTRIM(mathod) in ('自营','专柜','加盟','代理') ORDER BY ct.Customer_ID";

                    DbDataAdapter adp = factory.CreateDataAdapter();
                    adp.SelectCommand = command;
                    DataSet ds = new DataSet();
                    adp.Fill(ds);
                    return ds.Tables[0];
                }
            }

        }
    }
}
