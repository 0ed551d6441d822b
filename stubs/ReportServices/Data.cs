// Stand-in data of the two report services (the real servers can't be had here): the modules with
// their fields (captions per locale) and rows, the goods with their size groups, the users with their
// shops, brands and rights, and the export items saved per module and operator. Every answer of
// DorvitecReport.cs and DorvitecGeneric.cs is worked out from these.
using System.Collections.Generic;
using System.Data;

namespace Dorvitec.ReportServices
{
    public static class Data
    {
        public const string User = "report", Password = "r3port";
        public static readonly DataSet Set = new DataSet();
        public static readonly Dictionary<string, List<string>> ExportItems = new Dictionary<string, List<string>>();

        static Data()
        {
            Add("Fields", "Module,FieldName,Filter:Boolean,zh-CN,en-US",
                "rpt_sales", "ShopID", true, "店铺", "Shop", "rpt_sales", "GoodsID", true, "货号", "Goods",
                "rpt_sales", "Qty", false, "数量", "Qty", "rpt_sales", "Amount", false, "金额", "Amount",
                "rpt_stock", "ShopID", true, "店铺", "Shop", "rpt_stock", "GoodsID", true, "货号", "Goods",
                "rpt_stock", "Qty", false, "库存", "Stock");
            Add("rpt_sales", "ShopID,GoodsID,Qty:Int32,Amount:Decimal",
                "S01", "G001", 2, 39.80m, "S01", "G002", 1, 129.00m, "S02", "G001", 3, 59.70m,
                "S02", "G003", 1, 199.00m, "S03", "G002", 2, 258.00m);
            Add("rpt_stock", "ShopID,GoodsID,Qty:Int32", "S01", "G001", 10, "S02", "G002", 4, "S03", "G003", 7);
            Add("Goods", "GoodsID,GoodsName,Brand,SizeGroup",
                "G001", "T-shirt", "B1", "A", "G002", "Shoe", "B2", "B", "G003", "Jacket", "B1", "A");
            Add("Sizes", "SizeGroup,SizeIndex:Int32,SizeName",
                "A", 1, "S", "A", 2, "M", "A", 3, "L", "B", 1, "38", "B", 2, "39", "B", 3, "40", "B", 4, "41");
            Add("Users", "UserID,Shops,Brands", "u01", "S01", "B1", "u02", "S01,S02", "B1,B2");
            Add("Rights", "UserID,Name,Flags",
                "u01", "rpt_sales", "ReadRec", "u02", "rpt_sales", "ReadRec,Modify,Post", "u02", "AllowToExcel", "ReadRec");
        }

        static void Add(string name, string columns, params object[] values)
        {
            DataTable dt = Set.Tables.Add(name);
            foreach (string col in columns.Split(','))
            {
                string[] parts = col.Split(':');
                dt.Columns.Add(parts[0], System.Type.GetType("System." + (parts.Length > 1 ? parts[1] : "String")));
            }
            for (int i = 0; i < values.Length; i += dt.Columns.Count)
                dt.Rows.Add(new List<object>(values).GetRange(i, dt.Columns.Count).ToArray());
        }

        public static string Quote(object value)
        {
            return "'" + value.ToString().Replace("'", "''") + "'";
        }

        public static DataRow[] Rows(string table, string column, object value)
        {
            return Set.Tables[table].Select(column + " = " + Quote(value));
        }

        public static string[] Of(string user, string column)
        {
            DataRow[] rows = Rows("Users", "UserID", user ?? "");
            return rows.Length == 0 ? new string[0] : rows[0][column].ToString().Split(',');
        }

        public static string Flags(string user, string name)
        {
            DataRow[] rows = Set.Tables["Rights"].Select("UserID = " + Quote(user ?? "") + " AND Name = " + Quote(name ?? ""));
            return rows.Length == 0 ? null : rows[0]["Flags"].ToString();
        }

        /// <summary>A module's rows narrowed by the filter's FieldName/Value rows (equality), an extra
        /// Select expression and, for a user, the user's shops; captions in the locale.</summary>
        public static DataSet Report(string module, string locale, DataSet filter, string extWhere, string user, bool onlySchema)
        {
            List<string> where = new List<string>();
            if (filter != null)
                foreach (DataRow r in filter.Tables[0].Rows)
                    if (r["Value"].ToString() != "") where.Add("[" + r["FieldName"] + "] = " + Quote(r["Value"]));
            if (!string.IsNullOrEmpty(extWhere)) where.Add("(" + extWhere + ")");
            if (user != null) where.Add("ShopID IN (''" + string.Concat(System.Array.ConvertAll(Of(user, "Shops"), s => "," + Quote(s))) + ")");
            DataTable src = Set.Tables[module], dt = src.Clone();
            if (!onlySchema) foreach (DataRow r in src.Select(string.Join(" AND ", where))) dt.ImportRow(r);
            if (locale != null) foreach (DataRow f in Rows("Fields", "Module", module)) dt.Columns[(string)f["FieldName"]].Caption = (string)f[locale];
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }
    }
}
