// Stand-in of the report service DorvitecReport.asmx (the real server can't be had here): only the
// operations the report library calls, with the credential header; every answer is worked out from
// Data.cs. A bad credential or unknown module answers count < 0 with a message (a SOAP fault for the
// two byte[] operations, which have no count). GetReportData uses DorvitecZip.ZIP, GetRptDataBytes
// Torvoza.Core.ZipService, as the library does.
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;
using DorvitecZip;
using Torvoza.Core;

namespace Dorvitec.ReportServices
{
    public class CredentialSoapHeader : SoapHeader
    {
        public string UserName;
        public string Password;
    }

    public enum RightType { ReadRec, AddNew, Modify, DeleteRec, Post, AddIn }

    [WebService(Namespace = "http://tempuri.org/")]
    public class DorvitecReport : WebService
    {
        public CredentialSoapHeader CredentialSoapHeaderValue;

        internal static string Check(CredentialSoapHeader h, string module)
        {
            if (h == null || h.UserName != Data.User || h.Password != Data.Password) return "bad credential";
            if (module != null && Data.Rows("Fields", "Module", module).Length == 0) return "unknown module " + module;
            return null;
        }

        static DataSet Table(string name, string columns, bool onlySchema, IEnumerable<object[]> rows, out int count)
        {
            DataTable dt = new DataTable(name);
            foreach (string col in columns.Split(',')) dt.Columns.Add(col);
            if (!onlySchema) foreach (object[] r in rows) dt.Rows.Add(r);
            count = dt.Rows.Count;
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        static IEnumerable<object[]> Fields(string module, string locale, Predicate<DataRow> which)
        {
            foreach (DataRow f in Data.Rows("Fields", "Module", module))
                if (which(f)) yield return new object[] { f["FieldName"], f[locale] };
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public DataSet GetModuleBaseDataSet(string module, string locale, string @operator, bool onlySchema, bool right, out int count, out string mesg)
        {
            count = -1;
            if ((mesg = Check(CredentialSoapHeaderValue, module)) != null) return null;
            return Table("Fields", "FieldName,Caption", onlySchema, Fields(module, locale, f => true), out count);
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public byte[] GetReportData(string locale, string module, string @operator, bool onlySchema, byte[] filter, bool right, string extWhere)
        {
            string mesg = Check(CredentialSoapHeaderValue, module);
            if (mesg != null) throw new Exception(mesg);
            DataSet cond = filter == null ? null : ZIP.DecompressDS(filter);
            return ZIP.CompressDS(Data.Report(module, locale, cond, extWhere, right ? @operator : null, onlySchema));
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public byte[] GetRptDataBytes(string moduleName, byte[] inRpt, string userNo)
        {
            string mesg = Check(CredentialSoapHeaderValue, moduleName);
            if (mesg != null) throw new Exception(mesg);
            DataSet cond = inRpt == null ? null : ZipService.Decompress2DataSet(inRpt);
            return ZipService.CompressFromDataSet(Data.Report(moduleName, null, cond, null, userNo, false));
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public DataSet GetFilterDataSet(string locale, string module, out int count, out string mesg)
        {
            count = -1;
            if ((mesg = Check(CredentialSoapHeaderValue, module)) != null) return null;
            DataSet ds = Table("Filter", "FieldName,Caption", false, Fields(module, locale, f => (bool)f["Filter"]), out count);
            ds.Tables[0].Columns.Add("Value");
            return ds;
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public bool SaveExportItem(string module, string @operator, DataSet dataSet, out int count, out string mesg)
        {
            count = -1;
            if ((mesg = Check(CredentialSoapHeaderValue, module)) != null) return false;
            List<string> items = new List<string>();
            foreach (DataRow r in dataSet.Tables[0].Rows)
            {
                if (Data.Set.Tables["Fields"].Select("Module = " + Data.Quote(module) + " AND FieldName = " + Data.Quote(r[0])).Length == 0)
                {
                    mesg = "unknown field " + r[0];
                    return false;
                }
                items.Add(r[0].ToString());
            }
            Data.ExportItems[module + "|" + @operator] = items;
            count = items.Count;
            return true;
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public DataSet GetExportItemDataSet(string locale, string module, string @operator, bool onlySchema, bool right, out int count, out string mesg)
        {
            count = -1;
            if ((mesg = Check(CredentialSoapHeaderValue, module)) != null) return null;
            List<string> items;
            if (!Data.ExportItems.TryGetValue(module + "|" + @operator, out items)) items = new List<string>();
            List<object[]> rows = new List<object[]>();
            foreach (string item in items) rows.AddRange(Fields(module, locale, f => item.Equals(f["FieldName"])));
            return Table("ExportItem", "FieldName,Caption", onlySchema, rows, out count);
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public DataSet GetSizeOfGoods(string goodsID, out int count, out string mesg)
        {
            count = -1;
            if ((mesg = Check(CredentialSoapHeaderValue, null)) != null) return null;
            DataRow[] goods = Data.Rows("Goods", "GoodsID", goodsID);
            if (goods.Length == 0)
            {
                mesg = "unknown goods " + goodsID;
                return null;
            }
            return Sizes(new[] { goods[0]["SizeGroup"] }, out count);
        }

        static DataSet Sizes(IEnumerable<object> groups, out int count)
        {
            List<object[]> rows = new List<object[]>();
            foreach (object g in groups)
                foreach (DataRow s in Data.Set.Tables["Sizes"].Select("SizeGroup = " + Data.Quote(g), "SizeIndex"))
                    rows.Add(s.ItemArray);
            return Table("Sizes", "SizeGroup,SizeIndex,SizeName", false, rows, out count);
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public DataSet GetSizeList(string goodsTable, out int sizeCount, out int count, out string mesg)
        {
            sizeCount = 0;
            count = -1;
            if ((mesg = Check(CredentialSoapHeaderValue, null)) != null) return null;
            DataTable table = Data.Set.Tables[goodsTable];
            if (table == null || !table.Columns.Contains("GoodsID"))
            {
                mesg = "unknown goods table " + goodsTable;
                return null;
            }
            List<object> groups = new List<object>();
            foreach (DataRow r in table.Rows)
            {
                object g = Data.Rows("Goods", "GoodsID", r["GoodsID"])[0]["SizeGroup"];
                if (groups.Contains(g)) continue;
                groups.Add(g);
                sizeCount = Math.Max(sizeCount, Data.Rows("Sizes", "SizeGroup", g).Length);
            }
            return Sizes(groups, out count);
        }

        [WebMethod]
        public bool IsHasRight(string userNo, string moduleID, RightType rightType)
        {
            string flags = Data.Flags(userNo, moduleID);
            return flags != null && Array.IndexOf(flags.Split(','), rightType.ToString()) >= 0;
        }
    }
}
