// Stand-in for the maker's Torvoza.Core framework (not available here): the value conversions
// the libraries call, statically and as extension methods. None of them throws: null, DBNull,
// empty or unparsable input gives 0, "", false or DateTime.MinValue.
using System;
using System.Globalization;

namespace Torvoza.Core
{
    public static class ConvertService
    {
        public static string ConvertToString(this object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }

        public static decimal ConvertToDecimal(this object value)
        {
            if (value == null || value is DBNull) return 0m;
            if (value is bool) return (bool)value ? 1m : 0m;
            try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
            catch (Exception) { }
            decimal result;
            return decimal.TryParse(value.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        public static int ConvertToInt(this object value)
        {
            return (int)ConvertToInt64(value);
        }

        public static long ConvertToInt64(this object value)
        {
            decimal d = ConvertToDecimal(value);
            return d > long.MaxValue || d < long.MinValue ? 0 : (long)decimal.Truncate(d);
        }

        public static bool ConvertToBool(this object value)
        {
            if (value == null || value is DBNull) return false;
            if (value is bool) return (bool)value;
            string text = value.ToString().Trim();
            bool result;
            if (bool.TryParse(text, out result)) return result;
            return ConvertToDecimal(text) != 0m;
        }

        public static DateTime ConvertToDateTime(this object value)
        {
            if (value == null || value is DBNull) return DateTime.MinValue;
            if (value is DateTime) return (DateTime)value;
            DateTime result;
            return DateTime.TryParse(value.ToString().Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }
    }
}
