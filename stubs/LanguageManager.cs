// Stand-in for the maker's Torvoza.Eip framework (not available here): the language table of a
// module, read from Language.txt beside the program (shipped with the report library): tab-separated,
// a header "module, id, one column per locale", then one line per string.
using System;
using System.Data;
using System.IO;

namespace Torvoza.Eip
{
    public static class LanguageManager
    {
        public static DataTable GetLanguage(string moduleId)
        {
            string[] lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language.txt"));
            DataTable dt = new DataTable(moduleId);
            foreach (string name in lines[0].Split('\t')) dt.Columns.Add(name);
            for (int i = 1; i < lines.Length; i++)
                if (lines[i].StartsWith(moduleId + "\t")) dt.Rows.Add(lines[i].Split('\t'));
            dt.Columns.RemoveAt(0);
            return dt;
        }
    }
}
