/*
 * Runs each report job of ReportBusiness and Util against the report services started by the class
 * fixture, and checks the results against that service data. The jobs cover localized strings,
 * field lists, report data narrowed by filters, extra where clauses and the operator's shops,
 * export items saved per operator, sizes and permissions. The constructor resets the static
 * ReportHelper settings because xUnit makes a new instance per test, and tests change the locale,
 * operator and password. Helpers read one column, or the Amount total, from the first table and
 * build a filter from the module's own filter definition.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.Services.Protocols;
using Dorvitec.Report.Define;
using Dorvitec.Report.Generic.WSDorvitecReport;
using Xunit;

namespace Dorvitec.Report.Generic.Tests
{
    /// <summary>Each job as the POS program calls it, against the services' stand-in (stubs/ReportServices/Data.cs).</summary>
    public class ReportTests : IClassFixture<StandIn>
    {
        public ReportTests()
        {
            ReportHelper.WebUser = "report";
            ReportHelper.WebPassword = "r3port";
            ReportHelper.Locale = "en-US";
            ReportHelper.Operator = "u01";
            ReportHelper.PropertyForBaseLocale = null;
        }

        static object[] Column(DataSet ds, string column)
        {
            return ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[column]).ToArray();
        }

        static decimal Amount(DataSet ds)
        {
            // Every row's Amount must be a non-null decimal, or the cast throws.
            return ds.Tables[0].Rows.Cast<DataRow>().Sum(r => (decimal)r["Amount"]);
        }

        static DataSet Filter(string field, string value)
        {
            DataSet filter = ReportBusiness.GetFilterDataSet("rpt_sales");
            // Sets the Value of the row whose FieldName matches; a field missing from the
            // definition throws at [0].
            filter.Tables[0].Select("FieldName = '" + field + "'")[0]["Value"] = value;
            return filter;
        }

        [Fact]
        public void StringsComeFromTheLanguageDataInTheLocaleAndReloadInPlace()
        {
            ReportHelper.Locale = "zh-CN";
            PropertyCollection strings = ReportBusiness.GetStrings("rpt_sales");
            // A missing key gives the default that was passed in.
            Assert.Equal("全选", Util.GetItem(strings, "SelectAll", "?"));
            Assert.Equal("?", Util.GetItem(strings, "missing", "?"));
            ReportHelper.Locale = "en-US";
            // ResetBaseLocale reloads the strings into the same collection object, so the earlier
            // reference now yields English. Keys match regardless of case, and another module
            // returns that same object.
            Util.ResetBaseLocale();
            Assert.Equal("Select all", Util.GetItem(strings, "selectall", "?"));
            Assert.Same(strings, ReportBusiness.GetStrings("rpt_stock"));
            Assert.Equal("Sales report", Util.GetItem(Util.GetLocaleStrings("Rpt_Sales"), "Title", "?"));
        }

        [Fact]
        public void BaseListGetsAnUntickedColumnFirst()
        {
            string col = null;
            // The ref argument receives the name of the added tick column, a single space; every
            // row starts unticked and unchanged.
            DataTable dt = ReportBusiness.GetReportDataSet("rpt_sales", false, true, ref col).Tables[0];
            Assert.Equal(" ", col);
            Assert.Equal(new[] { " ", "FieldName", "Caption" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "ShopID", "GoodsID", "Qty", "Amount" }, Column(dt.DataSet, "FieldName"));
            Assert.Equal("Shop", dt.Rows[0]["Caption"]);
            Assert.All(dt.Rows.Cast<DataRow>(), r => { Assert.Equal(false, r[col]); Assert.Equal(DataRowState.Unchanged, r.RowState); });
            // An unknown module fails with a plain Exception that names it.
            Assert.Equal("unknown module nope", Assert.Throws<Exception>(() => ReportBusiness.GetReportDataSet("nope", false, true, ref col)).Message);
        }

        [Fact]
        public void ReportDataIsNarrowedByFilterExtWhereAndTheOperatorsShops()
        {
            // u01 may see shop S01 only; all sales come to 685.50, S01's to 39.80 + 129.00
            Assert.Equal(685.50m, Amount(ReportBusiness.GetReportDataSet2("rpt_sales", false, null)));
            // GetReportDataSet2 returns every shop (685.50), while GetReportDataSet keeps only
            // u01's S01 (39.80 + 129.00 = 168.80).
            Assert.Equal(168.80m, Amount(ReportBusiness.GetReportDataSet("rpt_sales", false, null)));
            // goods G001 sold in S01 (39.80) and S02 (59.70, qty 3)
            Assert.Equal(99.50m, Amount(ReportBusiness.GetReportDataSet2("rpt_sales", false, Filter("GoodsID", "G001"))));
            // The extra where clause is applied on top of the filter. Of the two G001 rows only
            // S02's has Qty above 2, giving 59.70; with Qty < 3 and u01's shop limit, only S01's
            // 39.80 is left.
            Assert.Equal(59.70m, Amount(ReportBusiness.GetReportDataSet2("rpt_sales", false, Filter("GoodsID", "G001"), "Qty > 2")));
            Assert.Equal(39.80m, Amount(ReportBusiness.GetReportDataSet("rpt_sales", false, Filter("GoodsID", "G001"), "Qty < 3")));
            // Passing true returns only the schema: no rows, but typed columns with captions.
            DataTable schema = ReportBusiness.GetReportDataSet("rpt_sales", true, null).Tables[0];
            Assert.Equal(0, schema.Rows.Count);
            Assert.Equal(typeof(decimal), schema.Columns["Amount"].DataType);
            Assert.Equal("Shop", schema.Columns["ShopID"].Caption);
        }

        [Fact]
        public void RptDataIsTheUsersShopsNarrowedByTheCondition()
        {
            // u02 may see S01 and S02: 39.80 + 129.00 + 59.70 + 199.00; S02 alone: 59.70 + 199.00
            Assert.Equal(427.50m, Amount(ReportBusiness.GetRptData("rpt_sales", null, "u02")));
            // The filter narrows u02's shops down to S02: 59.70 + 199.00 = 258.70, from goods G001
            // and G003.
            DataSet ds = ReportBusiness.GetRptData("rpt_sales", Filter("ShopID", "S02"), "u02");
            Assert.Equal(258.70m, Amount(ds));
            Assert.Equal(new object[] { "G001", "G003" }, Column(ds, "GoodsID"));
            // An unknown user gives an empty table rather than an error.
            Assert.Equal(0, ReportBusiness.GetRptData("rpt_stock", null, "nobody").Tables[0].Rows.Count);
        }

        [Fact]
        public void FilterDefinitionListsTheFilterFieldsInTheLocale()
        {
            ReportHelper.Locale = "zh-CN";
            DataSet ds = ReportBusiness.GetFilterDataSet("rpt_stock");
            Assert.Equal(new object[] { "ShopID", "GoodsID" }, Column(ds, "FieldName"));
            Assert.Equal(new object[] { "店铺", "货号" }, Column(ds, "Caption"));
            // The definition's Value column starts empty; Filter fills it in.
            Assert.All(Column(ds, "Value"), v => Assert.Equal(DBNull.Value, v));
        }

        [Fact]
        public void ExportItemsAreSavedPerOperatorAndReadBack()
        {
            string col = null;
            DataTable fields = ReportBusiness.GetReportDataSet("rpt_sales", false, true, ref col).Tables[0];
            // Ticks rows 1 and 3 (GoodsID and Amount); the view then selects the ticked rows by
            // the space-named column.
            fields.Rows[1][col] = true;
            fields.Rows[3][col] = true;
            DataTable picked = new DataView(fields, "[ ] = true", null, DataViewRowState.CurrentRows).ToTable(false, "FieldName", "Caption");
            Util.SaveExportItem("rpt_sales", picked);
            DataSet saved = ReportBusiness.GetExportItemDataSet("rpt_sales", false, true);
            Assert.Equal(new object[] { "GoodsID", "Amount" }, Column(saved, "FieldName"));
            Assert.Equal(new object[] { "Goods", "Amount" }, Column(saved, "Caption"));

            // Saved items belong to the operator, so u02 starts with none.
            ReportHelper.Operator = "u02";
            Assert.Empty(Column(ReportBusiness.GetExportItemDataSet("rpt_sales", false, true), "FieldName"));
            DataSet one = new DataSet();
            one.Tables.Add(fields.DefaultView.ToTable(false, "FieldName"));
            // Removing ShopID from a table holding only FieldName saves the other three fields, so
            // the caption column is not needed.
            one.Tables[0].Rows.RemoveAt(0);
            ReportBusiness.SaveExportItem("rpt_sales", one);
            Assert.Equal(new object[] { "GoodsID", "Qty", "Amount" }, Column(ReportBusiness.GetExportItemDataSet("rpt_sales", false, true), "FieldName"));
            // Passing true again gives the empty schema.
            Assert.Equal(0, ReportBusiness.GetExportItemDataSet("rpt_sales", true, true).Tables[0].Rows.Count);
            // On save, a field name the module does not have is rejected.
            one.Tables[0].Rows[0][0] = "Bogus";
            Assert.Equal("unknown field Bogus", Assert.Throws<Exception>(() => ReportBusiness.SaveExportItem("rpt_sales", one)).Message);
        }

        [Fact]
        public void SizesOfAGoodsAndOfTheGoodsInATable()
        {
            Assert.Equal(new object[] { "38", "39", "40", "41" }, Column(ReportBusiness.GetSizeOfGoods("G002"), "SizeName"));
            Assert.Equal("unknown goods G999", Assert.Throws<Exception>(() => ReportBusiness.GetSizeOfGoods("G999")).Message);
            // rpt_stock holds G001 (sizes S M L) and G002, G003: groups A (3 sizes) and B (4 sizes)
            int sizeCount = 0;
            // sizeCount comes back as 4, the size count of the larger group, while the rows list
            // every size name group by group.
            DataSet ds = ReportBusiness.GetSizeList("rpt_stock", ref sizeCount);
            Assert.Equal(4, sizeCount);
            Assert.Equal(new object[] { "S", "M", "L", "38", "39", "40", "41" }, Column(ds, "SizeName"));
        }

        [Fact]
        public void PermissionsFollowTheUsersBrandsAndRights()
        {
            // u01 may see G001 only. u02 also sees G002, may export to Excel and holds the Post
            // right, which u01 lacks though it can read records.
            Assert.True(ReportBusiness.GetGoodsByUser("u01", "G001"));
            Assert.False(ReportBusiness.GetGoodsByUser("u01", "G002"));
            Assert.True(ReportBusiness.GetGoodsByUser("u02", "G002"));
            Assert.True(ReportBusiness.AllowToExcel("u02"));
            Assert.False(ReportBusiness.AllowToExcel("u01"));
            Assert.Equal("unknown user nobody", Assert.Throws<Exception>(() => ReportBusiness.AllowToExcel("nobody")).Message);
            Assert.True(ReportBusiness.IsHasRight("u02", "rpt_sales", RightType.Post));
            Assert.False(ReportBusiness.IsHasRight("u01", "rpt_sales", RightType.Post));
            Assert.True(ReportBusiness.IsHasRight("u01", "rpt_sales", RightType.ReadRec));
        }

        [Fact]
        public void ABadCredentialFailsEveryKindOfCall()
        {
            // With a wrong password every call fails with "bad credential": two as a plain
            // Exception with exactly that message, and GetReportDataSet2 as a SoapException whose
            // message contains it.
            ReportHelper.WebPassword = "wrong";
            Assert.Equal("bad credential", Assert.Throws<Exception>(() => ReportBusiness.GetFilterDataSet("rpt_sales")).Message);
            Assert.Equal("bad credential", Assert.Throws<Exception>(() => ReportBusiness.GetGoodsByUser("u01", "G001")).Message);
            Assert.Contains("bad credential", Assert.Throws<SoapException>(() => ReportBusiness.GetReportDataSet2("rpt_sales", false, null)).Message);
        }
    }
}
