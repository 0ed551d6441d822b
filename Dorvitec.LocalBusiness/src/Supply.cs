/*
 * Keeps a local Supply table of suppliers and a SupplyRebate table of their rebates in step with
 * downloaded data. CreateSupplyTable builds both permanent tables from the shared templates and
 * adds the _UpdateTimestamp column to older Supply tables. WriteSupply copies a downloaded DataSet
 * into prefixed temporary tables on one connection, then, in one transaction, replaces each
 * downloaded supplier's row and rebate rows. GetMaxSupplyTimestamp reads the highest stored
 * _UpdateTimestamp among Type 1 suppliers. CreateSupplyTable has to run before WriteSupply,
 * because the merge deletes from and inserts into the permanent tables.
 */
using System;
using System.Data;
using System.Data.Common;
using Torvoza.Core;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// Local store of suppliers and their rebates, merged per supplier from downloads.
    /// </summary>
    public class Supply
    {
        /// <summary>
        /// Placeholders as in the other table templates. _UpdateTimestamp is the numeric form used
        /// to find the newest downloaded record.
        /// </summary>
        public const string SupplyTable = @"CREATE {0} TABLE {2} '{1}Supply' (
            'Supply_No' VARCHAR,'Supply_Na' VARCHAR,'Supply_Abv' VARCHAR,
            'Address' VARCHAR,'Tele1' VARCHAR,'Tele2' VARCHAR,
            'Zipcode' VARCHAR,'Fax' VARCHAR,'Keyman' VARCHAR,
            'E_mail' VARCHAR,'Accounts' VARCHAR,'Bank' VARCHAR,
            'AccountsName' VARCHAR,'WebAddress' VARCHAR,'Status' VARCHAR,
            'Remark' VARCHAR,'Recipients' VARCHAR,'ShutOut' INTEGER,
            'Region' VARCHAR,'Group' VARCHAR,'Province' VARCHAR,'City' VARCHAR,'Sort' VARCHAR,
            'TaxRate' NUMERIC,'Company_ID' VARCHAR,'Xingzhi' VARCHAR,'Tag' INTEGER,'ProcessUser' VARCHAR,
            'Payment' VARCHAR,'Type' INTEGER,'RebateCalculateType' INTEGER,'Rebate' NUMERIC,
            'UpdateTimestamp' BINARY(8),'_UpdateTimestamp' REAL
        )";
        /// <summary>
        /// Rebate rows refer to a supplier only by the Supply_No text, with no key or constraint,
        /// so WriteSupply keeps the two tables matched itself.
        /// </summary>
        public const string SupplyRebateTable = @"CREATE {0} TABLE {2} '{1}SupplyRebate' (
            'Supply_No' VARCHAR,'RebateType' VARCHAR,'Rebate' NUMERIC
        )";
        public static void CreateSupplyTable()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                // Each method opens its own connection to the database named by
                // Common.DataBaseName and closes it on leaving the using block.
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // An empty {0} and {1} give the permanent, unprefixed table, and IF NOT EXISTS
                    // makes repeated calls leave an existing table as it is.
                    command.CommandText = string.Format(SupplyTable, "", "", "IF NOT EXISTS");
                    command.ExecuteNonQuery();
                }
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = string.Format(SupplyRebateTable, "", "", "IF NOT EXISTS");
                    command.ExecuteNonQuery();
                }
                GenericBusiness gBus = new GenericBusiness();
                // Older databases built before this column existed get it added here; CREATE IF
                // NOT EXISTS would not change an existing table.
                if (!gBus.ExistsField("Supply", "_UpdateTimestamp"))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        string sql = "ALTER TABLE Supply ADD _UpdateTimestamp REAL;";
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Expects dsSupply to hold tables named Supply and SupplyRebate; if the Supply table is
        /// missing, the row count below throws a NullReferenceException.
        /// </summary>
        public static void WriteSupply(DataSet dsSupply)
        {
            // An empty download returns early, so the tables are left untouched rather than
            // cleared.
            if (dsSupply.Tables["Supply"].Rows.Count == 0) return;
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbTransaction trans = connection.BeginTransaction())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Here {2} is empty, so the CREATE would fail if the temporary table
                        // already existed. It cannot exist yet, because temporary tables belong to
                        // the connection and this connection was just opened.
                        command.CommandText = string.Format(SupplyTable, "TEMP", Common.PrefixCharacter, "");
                        // Every command joins trans, so the staging steps and both merges commit
                        // or roll back together.
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                        command.CommandText = string.Format(SupplyRebateTable, "TEMP", Common.PrefixCharacter, "");
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                        // Indexes on Supply_No speed up the per-supplier EXISTS matches in the
                        // merge below.
                        command.CommandText = string.Format("CREATE INDEX IX_{0}Supply ON {0}Supply(Supply_No ASC)", Common.PrefixCharacter);
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                        command.CommandText = string.Format("CREATE INDEX IX_{0}SupplyRebate ON {0}SupplyRebate(Supply_No ASC)", Common.PrefixCharacter);
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                        // Fills the staging tables on this same connection, because a temporary
                        // table is visible only to the connection that created it.
                        Common.UpdateData(factory, connection, Common.PrefixCharacter + "Supply", dsSupply.Tables["Supply"]);
                        Common.UpdateData(factory, connection, Common.PrefixCharacter + "SupplyRebate", dsSupply.Tables["SupplyRebate"]);
                    }
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Only suppliers present in the download are replaced; all other local
                        // suppliers are kept.
                        string sql = string.Format(@"DELETE FROM [Supply] WHERE EXISTS (SELECT 0 FROM [{0}Supply] a WHERE [Supply].Supply_No=a.Supply_No);
                            INSERT INTO [Supply] (Supply_No,Supply_Na,Supply_Abv,[Address],Tele1,Tele2,Zipcode,Fax,Keyman,E_mail,Accounts,Bank,AccountsName,
WebAddress,[Status],Remark,Recipients,ShutOut,Region,[Group],Province,City,Sort,TaxRate,Company_ID,Xingzhi,
Tag,ProcessUser,Payment,Type,RebateCalculateType,Rebate,UpdateTimeStamp,_UpdateTimestamp) 
                            SELECT Supply_No,Supply_Na,Supply_Abv,[Address],Tele1,Tele2,Zipcode,Fax,Keyman,E_mail,Accounts,Bank,AccountsName,
WebAddress,[Status],Remark,Recipients,ShutOut,Region,[Group],Province,City,Sort,TaxRate,Company_ID,Xingzhi,
Tag,ProcessUser,Payment,Type,RebateCalculateType,Rebate,UpdateTimeStamp,_UpdateTimestamp FROM [{0}Supply];
                            ",Common.PrefixCharacter);
                        // Example: local suppliers S1, S2 and S3 and a download of S1 and S3 leave
                        // S2 untouched and S1 and S3 as downloaded. The delete runs before the
                        // insert so a supplier is not doubled, but a Supply_No repeated inside the
                        // download is inserted once for each repeat.
                        command.CommandText = sql;
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                    }
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Rebates are replaced per supplier, so every rebate row of a downloaded
                        // supplier is dropped, even one missing from the new set.
                        string sql = string.Format(@"DELETE FROM [SupplyRebate] WHERE EXISTS (SELECT 0 FROM [{0}Supply] a WHERE [SupplyRebate].Supply_No=a.Supply_No);
                            INSERT INTO [SupplyRebate] (Supply_No,RebateType,Rebate) 
                            SELECT Supply_No,RebateType,Rebate FROM [{0}SupplyRebate];
                            ", Common.PrefixCharacter);
                        // The delete is keyed on the staged supplier list, while the insert takes
                        // every staged rebate row. A rebate whose supplier is absent from the
                        // Supply download is therefore added alongside that supplier's existing
                        // rows.
                        command.CommandText = sql;
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                    }
                    // If any earlier step throws, trans is disposed without a commit and rolls
                    // back, so both permanent tables keep their previous contents.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the newest timestamp among Type 1 suppliers, or whatever ConvertToInt64 gives
        /// when the table has none.
        /// </summary>
        public static Int64 GetMaxSupplyTimestamp()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            Int64 timestamp = 0;
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // MAX skips NULL values and rows whose Type is not 1. The REAL result is
                    // passed to ConvertToInt64, which produces the Int64 that is returned.
                    command.CommandText = "SELECT MAX(_UpdateTimestamp) FROM Supply WHERE [Type]=1";
                    timestamp = ConvertService.ConvertToInt64(command.ExecuteScalar());
                }
            }
            return timestamp;
        }
    }
}
