using System.Data;

namespace Dorvitec.Report.Define
{
	/// <summary>
	/// The report layer's globals, set by the program at log-in: the services' credential, the
	/// locale (a column name of the language data), the operator, and the base strings once loaded.
	/// </summary>
	public static class ReportHelper
	{
		public static string WebUser;
		public static string WebPassword;
		public static string Locale;
		public static string Operator;
		public static PropertyCollection PropertyForBaseLocale;
	}

	/// <summary>
	/// One localised string: its id and its text.
	/// </summary>
	public class Property
	{
		public object key;
		public object value;
	}
}
