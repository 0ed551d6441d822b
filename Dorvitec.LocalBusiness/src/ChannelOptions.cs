/*
 * Stores option values keyed by option type, channel ID and name. UpdateData creates the table if
 * it is missing. GetValue and GetCustomerValue read one Data value, and WriteChannelOptions
 * replaces rows from a DataSet. Each method opens its own connection from
 * Common.NewDbProviderFactory to Common.DataBaseName, so calls share no connection state.
 * WriteChannelOptions first stages the incoming rows in a prefixed temporary table, then moves
 * them into the real table inside one transaction.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    public class ChannelOptions
    {
        /// <summary>
        /// The placeholders are: {0} is TEMP or empty, {1} is a name prefix, {2} is IF NOT EXISTS
        /// or empty. UpdateData's arguments give CREATE  TABLE IF NOT EXISTS 'ChannelOptions'.
        /// WriteChannelOptions instead gives a temporary table whose name starts with
        /// Common.PrefixCharacter.
        /// </summary>
        public const string ChannelOptionsTable = @"CREATE {0} TABLE {2} '{1}ChannelOptions' (
            'OptionType' VARCHAR,'ChannelID' VARCHAR,'Name' VARCHAR,'Data' VARCHAR
        )";
        public static void UpdateData()
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // Because of IF NOT EXISTS, calling this again leaves an existing table and
                    // its rows as they are.
                    command.CommandText = string.Format(ChannelOptionsTable, "", "", "IF NOT EXISTS");
                    command.ExecuteNonQuery();
                }
            }
        }
        public static string GetCustomerValue(string channelID, string name)
        {
            // The option type is fixed to "Customer". The result is the empty string when no
            // matching row exists.
            return GetValue("Customer", channelID, name);
        }
        public static string GetValue(string optionType, string channelID, string name)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    param.Value = optionType;
                    // The parameters are positional (?), so they must be added in the same order
                    // as the placeholders: type, then channel, then name.
                    command.Parameters.Add(param);
                    DbParameter param1 = factory.CreateParameter();
                    param1.Value = channelID;
                    command.Parameters.Add(param1);
                    DbParameter param2 = factory.CreateParameter();
                    param2.Value = name;
                    command.Parameters.Add(param2);
                    command.CommandText = "SELECT [Data] FROM [ChannelOptions] WHERE OptionType=? AND ChannelID=? AND Name=?";
                    // ExecuteScalar yields the first column of the first row, so if one key has
                    // several rows, whichever comes first wins. No row gives null and a NULL Data
                    // gives DBNull; both become the empty string.
                    object obj = command.ExecuteScalar();
                    if (obj == null || obj == DBNull.Value) return "";
                    return obj.ToString();
                }
            }
        }
        /// <summary>
        /// Replaces stored options per (OptionType, ChannelID) pair. Every existing row for a pair
        /// found in the incoming table is deleted, including names that were not resent, and pairs
        /// absent from the incoming data are kept. Example: stored (Customer,C1,A), (Customer,C1,B)
        /// and (Customer,C2,A), with incoming (Customer,C1,A), leave (Customer,C1,A) and
        /// (Customer,C2,A).
        /// </summary>
        public void WriteChannelOptions(DataSet dsOptions)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbTransaction trans = connection.BeginTransaction())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = string.Format(ChannelOptionsTable, "TEMP", Common.PrefixCharacter, "");
                        command.ExecuteNonQuery();
                        // The index covers the same two columns that the EXISTS subquery in the
                        // DELETE matches on.
                        command.CommandText = string.Format("CREATE INDEX IX_{0}ChannelOptions ON {0}ChannelOptions(OptionType ASC,ChannelID ASC)", Common.PrefixCharacter);
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                        DbDataAdapter adapter = factory.CreateDataAdapter();
                        adapter.SelectCommand = command;
                        DbCommandBuilder builder = factory.CreateCommandBuilder();
                        builder.DataAdapter = adapter;
                        StringBuilder sb = new StringBuilder();
                        // Loads the DataSet's ChannelOptions table into the staging table through
                        // Common.UpdateData, so dsOptions must contain a table with that name.
                        Common.UpdateData(factory, connection, Common.PrefixCharacter + "ChannelOptions", dsOptions.Tables["ChannelOptions"]);
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM [ChannelOptions]");
                        sb.AppendLine(string.Format(@"WHERE EXISTS (SELECT * FROM [{0}ChannelOptions] a 
                            WHERE [ChannelOptions].OptionType=a.OptionType AND [ChannelOptions].ChannelID=a.ChannelID);", Common.PrefixCharacter));
                        sb.AppendLine(string.Format(@"INSERT INTO [ChannelOptions](OptionType,ChannelID,Name,Data) SELECT OptionType,ChannelID,Name,Data FROM [{0}ChannelOptions];", Common.PrefixCharacter));
                        // The DELETE and the INSERT go in one command text, so the old rows for a
                        // pair are removed before the staged rows for it are copied in.
                        command.CommandText = sb.ToString();
                        command.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }
    }
}
