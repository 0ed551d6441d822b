/*
 * Writes DataTables into the local database as tables of their own. It checks how GenericBusiness
 * and Common create, fill, replace, update, rename and drop them, with table names matched in any
 * case.
 */
using System.Data;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class GenericTableTests : TestDb
    {
        [Fact]
        public void ServerTableIsWrittenReadRenamedAndDropped()
        {
            var bll = new GenericBusiness();
            // The DataTable's own name W does not matter: rows land in Warehouse, which is created
            // on first write.
            bll.WriteTableToDB(Table("W", "Warehouse_No,Name,Qty:Decimal", new object[] { "W1", "Main", 3 }, new object[] { "W2", "Back", 5 }), "Warehouse");
            Assert.True(bll.ExistsTable("warehouse"));
            Assert.True(bll.ExistsField("Warehouse", "Qty"));
            Assert.False(bll.ExistsField("Warehouse", "Missing"));

            // overwrite replaces the rows; without it rows are appended
            bll.WriteTableToDB(Table("W", "Warehouse_No,Name,Qty:Decimal", new object[] { "W3", "New", 1 }), "Warehouse", true);
            bll.WriteTableToDB(Table("W", "Warehouse_No,Name,Qty:Decimal", new object[] { "W4", "More", 2 }), "Warehouse", false, false);
            // The last argument is appended to the query, which is why later calls can pass an
            // ORDER BY or an AND clause.
            DataTable dt = GenericBusiness.GetTableData("Warehouse", "Warehouse_No,Qty", "ORDER BY Warehouse_No");
            Assert.Equal(new[] { "W3", "W4" }, new[] { dt.Rows[0][0], dt.Rows[1][0] });

            // the server added a column: overwrite makes the table anew
            bll.WriteTableToDB(Table("W", "Warehouse_No,Name,Qty:Decimal,Size", new object[] { "W5", "Sized", 1, "M" }), "Warehouse");
            Assert.Equal("W5|M", Scalar("SELECT group_concat(Warehouse_No || '|' || Size) FROM Warehouse"));
            // Back to three columns, so the update below runs on the usual shape.
            bll.WriteTableToDB(Table("W", "Warehouse_No,Name,Qty:Decimal", new object[] { "W3", "New", 1 }), "Warehouse");

            // One row per column to set, giving its name, value and type; the Name value is stored
            // trimmed.
            var update = Table("U", "FieldName,Data,DataType", new object[] { "Qty", "7.5", "numeric" }, new object[] { "Name", " Renamed ", "varchar" });
            new Common().UpdateData("Warehouse", update, "WHERE Warehouse_No='W3'");
            dt = GenericBusiness.GetTableData("Warehouse", "Name,Qty", "AND Warehouse_No='W3'");
            Assert.Equal("Renamed", dt.Rows[0]["Name"]);
            Assert.Equal(7.5, System.Convert.ToDouble(dt.Rows[0]["Qty"]));

            bll.RenameTableName("Warehouse", "Warehouse2");
            Assert.False(bll.ExistsTable("Warehouse"));
            bll.DropTable("Warehouse2");
            // Dropping a table that is already gone must not fail.
            bll.DropTable("Warehouse2");
            Assert.False(bll.ExistsTable("Warehouse2"));
        }

        [Fact]
        public void UpdateDataAppendsOnlyColumnsTheTableHas()
        {
            var bll = new GenericBusiness();
            bll.WriteTableToDB(Table("T", "Id,Name", new object[] { "1", "a" }), "T1");
            var fact = Common.NewDbProviderFactory();
            using (var cnn = fact.CreateConnection())
            {
                cnn.ConnectionString = "Data Source=" + Common.DataBaseName;
                cnn.Open();
                // The Extra column, which T1 lacks, is left out and the row is still added.
                Common.UpdateData(fact, cnn, "T1", Table("T", "Id,Name,Extra", new object[] { "2", "b", "x" }));
            }
            Assert.Equal(2, GenericBusiness.GetTableData("T1", "*", "").Rows.Count);
        }
    }
}
