/*
 * Stores discount rules by brand and category and finds the rules that apply to one goods item.
 * UpdateData creates the table if it is missing. SelectByGoodsNo joins the rules to the Goods
 * table to pick the matching ones.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    public class InnerShopDiscount
    {
        /// <summary>
        /// Brand and Category use COLLATE NOCASE, so equality tests on these columns ignore letter
        /// case.
        /// </summary>
        public const string InnerShopDiscountTable=@"CREATE {0} TABLE {2} '{1}InnerShopDiscount' (
            Brand VARCHAR COLLATE NOCASE,Category VARCHAR COLLATE NOCASE,Discount NUMERIC,PriceType INTEGER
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
                    command.CommandText = string.Format(InnerShopDiscountTable, "", "", "IF NOT EXISTS");
                    command.ExecuteNonQuery();
                }
            }
        }
        public static DataTable SelectByGoodsNo(string goods_No)
        {
            DbProviderFactory factory = Common.NewDbProviderFactory();
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + Common.DataBaseName;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    DbParameter param = factory.CreateParameter();
                    // goods_No must be non-null, because Trim is called on it. It is trimmed and
                    // upper-cased before the comparison.
                    param.Value = goods_No.Trim().ToUpper();
                    command.Parameters.Add(param);
                    // A rule matches when its Brand equals the item's brand or is empty. Its
                    // Category must equal the item's category, equal the literal written in the
                    // query, or be empty. Every matching row is returned, with no ordering or
                    // priority among them.
                    command.CommandText = @"SELECT a.* FROM [InnerShopDiscount] a
                        INNER JOIN Goods g ON (a.Brand=g.Brand OR a.Brand = '') AND (a.Category=g.Category or a.Category='全部' or a.Category = '')
                        WHERE g.Goods_No=?";
                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = command;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    // Fill adds the result table even when no row matches, so an unknown goods
                    // number gives an empty table.
                    return ds.Tables[0];
                }
            }
        }
    }
}
