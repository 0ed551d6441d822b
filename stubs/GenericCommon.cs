// Stand-in for the maker's Torvoza.Common framework (not available here): the text log that the
// library writes warnings to, one line per call, in GenericCommon.log beside the program.
using System;
using System.IO;

namespace Torvoza.Common
{
    public static class GenericCommon
    {
        public static void WriteTextLog(string text)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GenericCommon.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
    }
}
