/*
 * Loads localized strings from LanguageManager into PropertyCollections. Each entry is keyed by
 * the table's "id" column and takes its value from the column named by ReportHelper.Locale.
 * ResetBaseLocale rebuilds the shared ReportHelper.PropertyForBaseLocale from module
 * "rpt_generic", which ReportBusiness.GetStrings triggers lazily.
 */
using System;
using System.Data;
using Dorvitec.Report.Generic.WSDorvitecGeneric;
using Dorvitec.Report.Define;

using Torvoza.Eip;
using DorvitecZip;			// 自己用的压缩机类

namespace Dorvitec.Report.Generic
{
	public class Util
	{
		private static Property[] GetLocaleString(String moduleId)
		{
			// Any exception, such as a missing locale column, yields null instead of propagating.
			try
			{
				// Lowercased, so "Rpt_Generic" looks up "rpt_generic".
				moduleId = moduleId.ToLower();
				String locale = ReportHelper.Locale;
				DataTable localeView = LanguageManager.GetLanguage(moduleId);
				Property[] properties = new Property[localeView.Rows.Count];
				for (int i=0; i<localeView.Rows.Count; i++)
				{
					properties[i] = new Property();
					properties[i].key = localeView.Rows[i]["id"];
					properties[i].value = localeView.Rows[i][locale];
				}
				return properties;
			}
			catch
			{
				return null;
			}
		}

		public static PropertyCollection GetLocaleStrings(String module)
		{
			module = module.ToLower();
			PropertyCollection pc = new PropertyCollection();
			Property[] fm = GetLocaleString(module);
			foreach (Property p in fm)
			{
				pc[p.key] = p.value;
			}
			return pc;
		}
	
		public static void ResetBaseLocale()
		{
			// Reuses the existing collection when present, so holders of that reference see the
			// reloaded strings.
			if (ReportHelper.PropertyForBaseLocale == null) 
			{	
				ReportHelper.PropertyForBaseLocale = new PropertyCollection();
			}
			else 
			{	
				ReportHelper.PropertyForBaseLocale.Clear();
			}
			Property[] pps = GetLocaleString("Rpt_Generic");
			for(int i = 0; i < pps.Length; i ++)
			{
				ReportHelper.PropertyForBaseLocale [pps[i].key] = pps[i].value;
			}
		}
		
		public static String GetItem(PropertyCollection pc, Object key, String str)
		{
			// Only the key is lowercased before lookup, so stored keys must be lowercase to match;
			// otherwise the fallback str is returned.
			key = (key.ToString ().ToLower());
			if (pc.Contains (key)) return pc[key].ToString ();
			else return str;
		}
		
		public static void ResetLocaleGeneric()
		{
		}
		
		public static void SaveExportItem(String module, DataTable dtSelected)
		{
			/* export tables */
			if(dtSelected == null) return;
			DataSet ds = new DataSet();
			DataTable dt = dtSelected.Copy();
			// Works on a copy so the caller's table is untouched. Columns are removed at index 1
			// until only the first remains; for example, three columns take two removals.
			while(2 <= dt.Columns.Count)
			{
				dt.Columns.RemoveAt(1);
			}
			
			ds.Tables.Add(dt);

			ReportBusiness.SaveExportItem(module, ds);
		}
	}
}
