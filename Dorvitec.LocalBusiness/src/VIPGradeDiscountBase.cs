/*
 * Maintains the local VIPGradeDiscountBase table. UpdateTable creates the table when it is absent,
 * and WriteVIPGradeDiscountBase replaces all of its contents with a supplied DataSet table by way
 * of a temporary staging copy. Both methods build their CREATE statement from one shared template.
 */
using System.Data;
using System.Data.Common;
using System.Text;

namespace Dorvitec.LocalBusiness
{
    public class VIPGradeDiscountBase
    {
        /// <summary>
        /// The template slots are {0} for TEMP or nothing, {1} for a table-name prefix, and {2} for
        /// IF NOT EXISTS or nothing. For example, ("TEMP", "stage_", "") yields CREATE TEMP TABLE
        /// 'stage_VIPGradeDiscountBase'.
        /// </summary>
        public const string VIPGradeDiscountBaseTable = @"CREATE {0} TABLE {2} '{1}VIPGradeDiscountBase' (
            'VIPGradeDiscountBaseID' VARCHAR COLLATE NOCASE,'VipGrade' VARCHAR COLLATE NOCASE,'Brand' VARCHAR COLLATE NOCASE ,'Category' VARCHAR COLLATE NOCASE,
            'DiscountUpLimit' NUMERIC,'DiscountDownLimit' NUMERIC,'Discount' NUMERIC,'DiscountAmount' NUMERIC,
            'Integral' NUMERIC
        )";

        /// <summary>
        /// Expects a table named VIPGradeDiscountBase in the DataSet. Rows go to the staging table
        /// first, then the real table is emptied and refilled from it with VipGrade, Brand and
        /// Category upper-cased.
        /// </summary>
        public void WriteVIPGradeDiscountBase(DataSet dsVIPGradeDiscountBase)
        {

            DbProviderFactory fact = Common.NewDbProviderFactory();

            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                // The delete and the insert run inside this transaction, so they are committed
                // together, and a failure before Commit leaves them uncommitted.
                using (DbTransaction ts = cnn.BeginTransaction())
                {

                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        //首先检查构造促销子表
                        cmd.CommandText = string.Format(VIPGradeDiscountBaseTable, "TEMP", "stage_", "");
                        cmd.ExecuteNonQuery();


                        //全面上传促销子表
                        Common.UpdateData(fact, cnn, "stage_VIPGradeDiscountBase", dsVIPGradeDiscountBase.Tables["VIPGradeDiscountBase"]);

                        StringBuilder sbSql = new StringBuilder();
                        sbSql.AppendLine("DELETE FROM [VIPGradeDiscountBase];");
                        sbSql.AppendFormat(@"INSERT INTO [VIPGradeDiscountBase] (VIPGradeDiscountBaseID,VipGrade,Brand,Category,
                            DiscountUpLimit,DiscountDownLimit,Discount,DiscountAmount,Integral) 
                            SELECT VIPGradeDiscountBaseID,UPPER(VipGrade),UPPER(Brand),UPPER(Category),
                            DiscountUpLimit,DiscountDownLimit,Discount,DiscountAmount,Integral FROM [{0}VIPGradeDiscountBase];", "stage_");



                        cmd.CommandText = sbSql.ToString();
                        cmd.ExecuteNonQuery();
                    }

                    ts.Commit();
                }
            }
        }
        
        /// <summary>
        /// Creates the unprefixed table only if it doesn't already exist, leaving any existing rows
        /// untouched.
        /// </summary>
        public static void UpdateTable()
        {
            GenericBusiness gb = new GenericBusiness();
            DbProviderFactory fact = Common.NewDbProviderFactory();

            using (DbConnection cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    //首先检查构造促销子表
                    cmd.CommandText = string.Format(VIPGradeDiscountBaseTable, "", "", "IF NOT EXISTS");
                    cmd.ExecuteNonQuery();
                }
            }

        }
    }
}
