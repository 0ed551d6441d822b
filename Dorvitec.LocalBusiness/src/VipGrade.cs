/*
 * Maintains the local VipGrade table of member grades. Each method shown first runs the same
 * CREATE TABLE IF NOT EXISTS, so it works on a fresh database. WriteVipGrade loads a downloaded
 * grade set into a staging table and replaces the whole VipGrade table from it in one transaction.
 * GetVipGrade looks up one grade by code, ignoring case, and UpdateTable adds any columns missing
 * from a table created with fewer of them.
 */
using System;
using System.Text;
using Torvoza.Core;
using System.Data.Common;
using System.Data;
using System.Data.SQLite;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Each method opens its own connection per call, and no state is kept between calls.
    /// </summary>
    public class VipGrade
    {
        /// <summary>
        /// 写会员类别表
        /// </summary>
        public void WriteVipGrade(DataSet dsVipGrade)
        {
            // dsVipGrade must contain a table named VipGrade whose columns match the staging
            // table's.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    // With the arguments "", "" and IF NOT EXISTS, this becomes CREATE TABLE IF
                    // NOT EXISTS 'VipGrade' with all fifteen columns, so an existing table is left
                    // untouched.
                    cmd.CommandText = String.Format(@"CREATE {0} TABLE {2} '{1}VipGrade' (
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

                using (DbTransaction tran = cnn.BeginTransaction())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        // The staging table is built from Common.VipGradeTable with the TEMP
                        // keyword and a name prefix, keeping its name apart from the real VipGrade
                        // table.
                        cmd.CommandText = String.Format(Common.VipGradeTable, "TEMP","jdoe_");
                        cmd.ExecuteNonQuery();

                        // The downloaded rows are passed, with the staging table's prefixed name,
                        // to Common.UpdateData.
                        Common.UpdateData(fact,cnn,"jdoe_VipGrade",dsVipGrade.Tables["VipGrade"]);

                        //会员类别也是全部下载
                        StringBuilder sbSQL = new StringBuilder();
                        // The delete and the insert run as one command text, so the table is
                        // emptied and refilled from staging together; the two column lists must
                        // stay in the same order.
                        sbSQL.AppendLine("DELETE FROM [VipGrade];");
                        sbSQL.AppendFormat(@"INSERT INTO [VipGrade] (VipGradeSN,VipGrade,Discount,Step,AmountStep,NotAllowExchange,CheckCycle,VipGradeName,
                                ParentVipGrade,IsDefault,IsAddValue,UpType,VipGradeGroup,NotIntegral,AddValueRestoreDpPrice) 
                            SELECT VipGradeSN,VipGrade,Discount,Step,AmountStep,NotAllowExchange,CheckCycle,VipGradeName,
                                ParentVipGrade,IsDefault,IsAddValue,UpType,VipGradeGroup,NotIntegral,AddValueRestoreDpPrice FROM [{0}VipGrade];"
                            ,"jdoe_");
                        cmd.CommandText = sbSQL.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    // Commit makes the replacement take effect; an exception before it leaves the
                    // transaction uncommitted when the using block disposes it.
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 获取会员类别表
        /// </summary>
        public DataTable GetVipGrade(string vipGrade)
        {
            // vipGrade must not be null, because Trim is called on it.
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = String.Format(@"CREATE {0} TABLE {2} '{1}VipGrade' (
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

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    DbParameter par = fact.CreateParameter();
                    // The argument is trimmed and upper-cased and the stored value upper-cased, so
                    // " gold " finds a row stored as "Gold"; the stored value itself is not
                    // trimmed.
                    par.Value = vipGrade.Trim().ToUpper();
                    cmd.Parameters.Add(par);

                    cmd.CommandText = "SELECT * FROM [VipGrade] WHERE UPPER(VipGrade)=?";
                    DbDataAdapter dap = fact.CreateDataAdapter();
                    dap.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    dap.Fill(ds);

                    // With no match, an empty table carrying the VipGrade columns is returned
                    // rather than null.
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// Brings an existing VipGrade table up to the full column set. On a table just created by
        /// the statement below, every ExistsField check finds its column and nothing is altered.
        /// </summary>
        public static void UpdateTable()
        {
            GenericBusiness b = new GenericBusiness();
            DbProviderFactory fact = Common.NewDbProviderFactory();
            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = String.Format(@"CREATE {0} TABLE {2} '{1}VipGrade' (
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

                // Each column is checked and added on its own, so a table missing only some
                // columns gets just those, and no column is added twice.
                if (!b.ExistsField("VipGrade", "Step"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD Step INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "AmountStep"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD AmountStep NUMERIC;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "NotAllowExchange"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD NotAllowExchange INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "CheckCycle"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD CheckCycle INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "VipGradeName"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD VipGradeName VARCHAR;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "ParentVipGrade"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD ParentVipGrade VARCHAR;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "IsDefault"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD IsDefault INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "IsAddValue"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD IsAddValue INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "UpType"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD UpType INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "VipGradeGroup"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD VipGradeGroup VARCHAR;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                if (!b.ExistsField("VipGrade", "NotIntegral"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD NotIntegral INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                // ALTER TABLE ADD gives no default here, so rows already in the table hold null in
                // each newly added column.
                if (!b.ExistsField("VipGrade", "AddValueRestoreDpPrice"))
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string sSql = @"ALTER TABLE VipGrade ADD AddValueRestoreDpPrice INTEGER;";
                        cmd.CommandText = sSql;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
