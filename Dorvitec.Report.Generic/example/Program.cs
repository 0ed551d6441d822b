// The report library's short example: a few report calls against the services' stand-in, which
// must be running on the address that App.config names (see README for the two commands).
using System;
using System.Configuration;
using System.Data;
using Dorvitec.Report.Define;
using Dorvitec.Report.Generic;
using Dorvitec.Report.Generic.WSDorvitecReport;
using Torvoza.Common;

class Program
{
    static void Main()
    {
        // AppSettings gives null when App.config has no ServiceUrl key.
        GlobalObject.ServiceUrl = ConfigurationManager.AppSettings["ServiceUrl"];
        // These static fields are set before the first ReportBusiness call below.
        ReportHelper.WebUser = "report";
        ReportHelper.WebPassword = "r3port";
        ReportHelper.Locale = "en-US";
        ReportHelper.Operator = "u02";

        Console.WriteLine(Util.GetItem(ReportBusiness.GetStrings("rpt_sales"), "Query", "?") + " rpt_sales as u02 (shops S01, S02):");
        foreach (DataRow r in ReportBusiness.GetReportDataSet("rpt_sales", false, null).Tables[0].Rows)
            Console.WriteLine("  {0} {1} {2,2} {3,8}", r["ShopID"], r["GoodsID"], r["Qty"], r["Amount"]);

        DataSet filter = ReportBusiness.GetFilterDataSet("rpt_sales");
        // Select finds the filter row for GoodsID, and [0] throws if there is none. Setting its
        // Value to G001 narrows the next query to that goods.
        filter.Tables[0].Select("FieldName = 'GoodsID'")[0]["Value"] = "G001";
        DataTable g001 = ReportBusiness.GetReportDataSet2("rpt_sales", false, filter).Tables[0];
        // Compute sums Amount over every row of g001. The empty second argument applies no row
        // filter.
        Console.WriteLine("G001 in every shop: {0} rows, amount {1}", g001.Rows.Count, g001.Compute("SUM(Amount)", ""));

        // sizeCount starts at 0 and is filled in by GetSizeList through ref.
        int sizeCount = 0;
        DataTable sizes = ReportBusiness.GetSizeList("rpt_sales", ref sizeCount).Tables[0];
        Console.WriteLine("sizes of the sold goods: {0} in {1} columns", sizes.Rows.Count, sizeCount);
        Console.WriteLine("u02 may export: {0}, may post rpt_sales: {1}",
            ReportBusiness.AllowToExcel("u02"), ReportBusiness.IsHasRight("u02", "rpt_sales", RightType.Post));
    }
}
