/*
 * Holds the proxy setup shared by every service call.
 */
using System.Web.Services.Protocols;

namespace Dorvitec.Report.Generic
{
	public class ReportBusinessBase
	{
		public static void InitWebService( SoapHttpClientProtocol client )
		{
			client.Timeout = 300000;	// 300s
		}
	}
}
