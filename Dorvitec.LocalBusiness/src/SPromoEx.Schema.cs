/*
 * Brings the promotion schema of the local database up to date in one pass over a single open
 * connection. Each table is created from a format template that receives IF NOT EXISTS. Columns
 * are then added with ALTER TABLE and indexes with CREATE INDEX. Each of those steps is either
 * guarded by GenericBusiness.ExistsField or wrapped in a try that discards any exception, so the
 * method can run again on a database that already has the schema. The order matters: tables first,
 * then the columns and indexes that refer to them, and last an optional plugin type found by
 * reflection that receives the same still-open connection.
 */
using System;
using System.Data.OleDb;
using Dorvitec.Common;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    public partial class SPromoEx
    {
        /// <summary>
        /// Static and parameterless, it reads the database location from Common.DataBaseName and
        /// returns nothing. The only sign of failure is an exception escaping from one of the
        /// unguarded statements. No transaction is opened here, so statements that ran before a
        /// failure are not rolled back by this method, and a later call starts again from the top.
        /// </summary>
        public static void CreateSPromoExTable()
        {


            // The provider comes from Common rather than a concrete class, so every command below
            // goes through the DbConnection and DbCommand base types. All SQL text here must be
            // accepted by whichever provider that factory returns.
            DbProviderFactory dbFactory = Common.NewDbProviderFactory();
            using( DbConnection dbConnection = dbFactory.CreateConnection() )
            {
                // The connection string holds only a Data Source pointing at Common.DataBaseName.
                // The using block disposes the connection at its end, after the plugin call at the
                // bottom, so everything the plugin does on it has to happen inside that call.
                dbConnection.ConnectionString = "Data Source=" + Common.DataBaseName;
                dbConnection.Open();


                //非自有Master
                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    // Each template is formatted with two empty strings and the literal IF NOT
                    // EXISTS as arguments {0}, {1} and {2}. A template with a placeholder above
                    // {2} would make string.Format throw FormatException. These create statements
                    // sit outside any try, so an error here stops the method before any column,
                    // index or plugin step runs. A new command is made and disposed for each
                    // statement while the connection stays open across all of them.
                    cmd.CommandText = string.Format( SPromoExTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    // The DisplayIndex ALTER further down targets SPromoExType, so that step
                    // relies on this create having run first.
                    cmd.CommandText = string.Format( SPromoExTypeTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExCustomerTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExGoodsConditionTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExGoodsContentTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExPropTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExYearTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExMonthTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExDayTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExWeekTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExTimeTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }


                // The per-type tables start here. The ALTER steps below touch SpType9, SpType12
                // and SpType17, so those three have to be created before the method reaches them.
                // The sequence goes from SpType9 straight to SpType11.
                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType1Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType2Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType3Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType4Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType5Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType6Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType7Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType8Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType9Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType11Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType12Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType13Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType14Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType15Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType16Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    // SpType17 is later widened with VipGrade, IsIntegral, EffectState and
                    // WhetherTheDiscount. If this template already declares any of them, the ALTER
                    // for that column below is either skipped by ExistsField or fails and is
                    // swallowed by its catch.
                    cmd.CommandText = string.Format( SPromoExSpType17Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType18Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }


                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType19Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }


                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType20Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType21Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType22Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType23Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }
                // 新增SPType24阶梯MM购满返金额
                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    // The SpType24 table is followed at once by its own goods-condition table,
                    // which comes from a separate template but takes the same three format
                    // arguments.
                    cmd.CommandText = string.Format( SPromoExSpType24Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoEx24GoodsConditionTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType25Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }
                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType26Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }
                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExSpType27Table, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }
                // The where, overlap and vip tables close the create phase. From here on, every
                // template whose name matches a table that is altered or indexed below has been
                // run.
                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExWhereTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExOverlapTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                using( DbCommand cmd = dbConnection.CreateCommand() )
                {
                    cmd.CommandText = string.Format( SPromoExVipTable, "", "", "IF NOT EXISTS" );
                    cmd.ExecuteNonQuery();
                }

                //兼容单独更新2015-0907
                //SPromoEx表添加Priority字段
                try
                {
                    // Adding a column that already exists makes ALTER TABLE fail, and the empty
                    // catch turns that into a no-op, which is how a rerun gets past this step. The
                    // catch takes every Exception, so any other failure of this statement, such as
                    // the table being absent, is discarded too and the method carries on.
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "ALTER TABLE SPromoEx ADD Priority INTEGER;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                //SPromoExSpType17表添加VipGrade
                try
                {
                    // The SpType17 columns are added one statement each, each in its own try. One
                    // column that is already present does not stop the other two from being added.
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "ALTER TABLE SPromoExSpType17 ADD VipGrade VARCHAR;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                //SPromoExSpType17表添加IsIntegral
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "ALTER TABLE SPromoExSpType17 ADD IsIntegral INTEGER;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                //SPromoExSpType17表添加EffectState
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "ALTER TABLE SPromoExSpType17 ADD EffectState INTEGER;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                //在SPromoExSpType9表添加Amount
                if( !new GenericBusiness().ExistsField( "SPromoExSpType9", "Amount" ) )
                {
                    // Unlike the try-wrapped ALTERs, this one is guarded by a lookup through a new
                    // GenericBusiness instance and has no catch. If ExistsField reports the column
                    // absent while the table still rejects the ALTER, the exception leaves the
                    // method. The index steps, the later columns and the plugin call are then all
                    // skipped.
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "ALTER TABLE SPromoExSpType9 ADD Amount NUMERIC;";
                        cmd.ExecuteNonQuery();
                    }
                }

                //索引
                //SPromoEx
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // Despite the pk_ prefix this is a plain CREATE INDEX, not a primary key
                        // or unique index, so duplicate SPromoID values are still accepted. The
                        // statement has no IF NOT EXISTS, so on a rerun it fails because the index
                        // name is taken, and the catch discards that.
                        cmd.CommandText = "CREATE INDEX pk_spromoex ON SPromoEx(SPromoID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoex_cancel ON SPromoEx(Cancel);";
                        // The indexes on Cancel, Posted, LapseDate and TakeEffectDate each need
                        // the named column to exist in SPromoEx. If a column does not exist, the
                        // failure is swallowed and that index is absent without any report.
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoex_posted ON SPromoEx(Posted);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoex_lapsedate ON SPromoEx(LapseDate);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoex_takeeffectdate ON SPromoEx(TakeEffectDate);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                //SPromoExCustomer
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // SPromoExCustomer gets three indexes of different widths: (SPromoID,
                        // GroupID, FieldName), (SPromoID, GroupID) and (SPromoID). Each is created
                        // independently, so after a partial failure any one of them can exist
                        // without the others.
                        cmd.CommandText = "CREATE INDEX pk_spromoexcustomer ON SPromoExCustomer(SPromoID,GroupID,FieldName);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexcustomer_spromoid ON SPromoExCustomer(SPromoID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexcustomer_spromoid_groupid ON SPromoExCustomer(SPromoID,GroupID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                //SPromoExGoodsCondition
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // The goods-condition table gets four indexes, the widest adding Value as
                        // a fourth key column after SPromoID, GroupID and FieldName. Each sits in
                        // its own try, so a name that already exists only skips that one
                        // statement.
                        cmd.CommandText = "CREATE INDEX pk_spromoexgoodsconditionvalue ON SPromoExGoodsCondition(SPromoID,GroupID,FieldName,Value);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX pk_spromoexgoodscondition ON SPromoExGoodsCondition(SPromoID,GroupID,FieldName);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexgoodscondition_spromoid ON SPromoExGoodsCondition(SPromoID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }


                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexgoodscondition_spromoid_groupid ON SPromoExGoodsCondition(SPromoID,GroupID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                //SPromoExGoodsContent
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // SPromoExGoodsContent gets the same four-index pattern, with the same
                        // column lists as the goods-condition table.
                        cmd.CommandText = "CREATE INDEX pk_spromoexgoodscontentvalue ON SPromoExGoodsContent(SPromoID,GroupID,FieldName,Value);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX pk_spromoexgoodscontent ON SPromoExGoodsContent(SPromoID,GroupID,FieldName);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexgoodscontent_spromoid ON SPromoExGoodsContent(SPromoID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexgoodscontent_spromoid_groupid ON SPromoExGoodsContent(SPromoID,GroupID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                //SPromoexProp
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // Indexes the prop table on SPromoID and Name together. No single-column
                        // SPromoID index is made for this table.
                        cmd.CommandText = "CREATE INDEX pk_spromoexprop ON SPromoexProp(SPromoID,Name);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                //SPromoExSpType7
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // SpType7 gets three indexes keyed on SPromoID, with GroupID and Goods_No
                        // added in the wider ones. It is the only per-type table this method
                        // indexes.
                        cmd.CommandText = "CREATE INDEX pk_spromoexsptype7goods ON SPromoExSpType7(SPromoID,GroupID,Goods_No);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexsptype7_spromoid ON SPromoExSpType7(SPromoID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }


                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "CREATE INDEX ix_spromoexsptype7_spromoid_groupid ON SPromoExSpType7(SPromoID,GroupID);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }

                //单据明细表添加_UpdateTimestamp字段
                if( !new GenericBusiness().ExistsField( "SPromoEx", "_UpdateTimestamp" ) )
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // The column is declared REAL. The ExistsField guard keeps a rerun from
                        // reaching this ALTER once the column exists, but an error here is not
                        // caught.
                        cmd.CommandText = "ALTER TABLE SPromoEx ADD _UpdateTimestamp REAL;";
                        cmd.ExecuteNonQuery();
                    }
                }
                //SPromoExSpType12表添加Surcharge
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // This step returns to the try/catch style: a second run fails on the
                        // existing Surcharge column and the empty catch absorbs the error.
                        cmd.CommandText = "ALTER TABLE SPromoExSpType12 ADD Surcharge NUMERIC;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                //SPromoExType表添加DisplayIndex字段
                try
                {
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        // Adds DisplayIndex, declared NUMERIC, to the SPromoExType table created
                        // near the top of the method.
                        cmd.CommandText = "ALTER TABLE SPromoExType ADD DisplayIndex NUMERIC;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch( Exception )
                {
                }
                //SPromoExSpType17添加WhetherTheDiscount字段
                if( !new GenericBusiness().ExistsField( "SPromoExSpType17", "WhetherTheDiscount" ) )
                {
                    // Like Amount and _UpdateTimestamp, WhetherTheDiscount uses the ExistsField
                    // guard. An ALTER error here is not caught and ends the method before the
                    // plugin step.
                    using( DbCommand cmd = dbConnection.CreateCommand() )
                    {
                        cmd.CommandText = "ALTER TABLE SPromoExSpType17 ADD WhetherTheDiscount NUMERIC;";
                        cmd.ExecuteNonQuery();
                    }
                }

                // Type.GetType with an assembly-qualified name loads the plugin assembly by name
                // and returns null when the type is not found. A missing plugin therefore just
                // ends the method with the core schema in place.
                Type type = Type.GetType( "Dorvitec.LocalBusiness.Plugin.SPromoEx,Dorvitec.LocalBusiness.Plugin" );
                if( type != null )
                {
                    // Activator.CreateInstance needs a public parameterless constructor on the
                    // plugin type and throws otherwise. That exception is not caught here.
                    object obj = Activator.CreateInstance( type );
                    if( obj != null )
                    {
                        // GetMethod by name alone finds a public method called
                        // CreateSPromoExTable. If the plugin declares overloads of that name, the
                        // call throws AmbiguousMatchException.
                        System.Reflection.MethodInfo methodInfo = type.GetMethod( "CreateSPromoExTable" );
                        if( methodInfo != null )
                        {
                            // The open connection itself is passed, so the plugin method must take
                            // exactly one parameter that the provider's connection type can be
                            // assigned to. An exception thrown inside the plugin arrives wrapped
                            // in TargetInvocationException and propagates out of this method, and
                            // the outer using still disposes the connection.
                            object[] parameters = new object[]{ dbConnection };
                            methodInfo.Invoke( obj, parameters );
                        }
                    }
                }
            }
        }
    }
}
