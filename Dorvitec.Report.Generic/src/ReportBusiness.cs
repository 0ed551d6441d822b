/*
 * Wraps calls to a report SOAP service and a generic SOAP service for the reporting client. Each
 * public method builds a fresh proxy through GetWebServiceReference or
 * GetGenericWebServiceReference. Building a proxy sets the timeout from
 * ReportBusinessBase.InitWebService, a credential SOAP header and a server URL derived from
 * GlobalObject.ServiceUrl, and then one web method is invoked. Most web methods return a count and
 * a message as out values, and a negative count is rethrown as an Exception carrying that message.
 * Locale, operator and credentials are read from static ReportHelper values, and report DataSets
 * travel to and from the service as compressed byte arrays.
 */
using System;
using System.Data;
using Dorvitec.Report.Generic.WSDorvitecReport;
using Dorvitec.Report.Generic.WSDorvitecGeneric;
using Dorvitec.Report.Define;
using Dorvitec.Report.Generic;
using Torvoza.Common;
using Torvoza.Core;
using DorvitecZip;

namespace Dorvitec.Report.Generic
{
	public class ReportBusiness : ReportBusinessBase
	{
		private static DorvitecReport GetWebServiceReference ()
		{
			// 如果不指定参数则设置为全局变量
			return GetWebServiceReference(ReportHelper.WebUser, ReportHelper.WebPassword);
		}

		/// <summary>
		/// A new proxy is created on every call, and the header sends the user name and password
		/// with each request made through it.
		/// </summary>
		private static DorvitecReport GetWebServiceReference(String username, String password)
		{
			DorvitecReport mws = new DorvitecReport();
			InitWebService (mws);
			WSDorvitecReport.CredentialSoapHeader headerValue = new WSDorvitecReport.CredentialSoapHeader();
			headerValue.UserName = username;
			headerValue.Password = password;
			mws.CredentialSoapHeaderValue = headerValue;
			
			// The proxy's generated default URL and the global service URL both go to
			// GetServerUrl, and its result replaces the address the proxy will call.
			mws.Url = CommonService.GetServerUrl(mws.Url, GlobalObject.ServiceUrl);
			
			return mws;
		}
		
		/// <summary>
		/// Same setup as the report proxy but for the generic service, always with the ReportHelper
		/// credentials.
		/// </summary>
		public static DorvitecGeneric GetGenericWebServiceReference ()
		{
			DorvitecGeneric mws = new DorvitecGeneric();
			InitWebService (mws);
			WSDorvitecGeneric.CredentialSoapHeader headerValue = new WSDorvitecGeneric.CredentialSoapHeader();
			headerValue.UserName = ReportHelper.WebUser;
			headerValue.Password = ReportHelper.WebPassword;
			mws.CredentialSoapHeaderValue = headerValue;
			mws.Url = CommonService.GetServerUrl(mws.Url, GlobalObject.ServiceUrl);
			
			return mws;
		}
		
		public static PropertyCollection GetStrings(String module)
		{
			// Lazily fills the shared base-locale collection on first use; later calls return that
			// cached collection whatever module is passed.
			if (ReportHelper.PropertyForBaseLocale == null) Util.ResetBaseLocale ();
			return ReportHelper.PropertyForBaseLocale;
		}

		public static DataSet GetReportDataSet(String module, bool onlySchema, bool right, ref String selectedColumnName)
		{
			DorvitecReport mws = GetWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			DataSet ds = null;
			
			// The new column is named with a single space, and that name is handed back through
			// the ref parameter so the caller can locate it.
			selectedColumnName = " ";
			ds = mws.GetModuleBaseDataSet(module, ReportHelper.Locale, ReportHelper.Operator, false, true, out count, out mesg);
			if (ds != null && ds.Tables.Count >= 1)
			{
				// Adds a Boolean selection column, sets it to false in every row and moves it to
				// position 0 so it comes first. AcceptChanges then leaves the rows Unchanged, so
				// these defaults are not seen as edits.
				ds.Tables[0].Columns.Add(selectedColumnName, typeof(Boolean));
				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					dr[selectedColumnName] = false;
				}
				ds.Tables[0].Columns[selectedColumnName].SetOrdinal(0);
				ds.Tables[0].AcceptChanges();
			}
			// The selection column is added before this check, but on a negative count the message
			// is thrown and the data set is discarded.
			if (count >= 0)
			{
				return ds;
			} else {
				throw new Exception(mesg);
			}
		}

		public static DataSet GetReportDataSet2(String module, bool onlySchema, DataSet filter)
		{
			// onlySchema 表示只取架构不取数据
			return GetReportDataSet2(module, onlySchema, filter, String.Empty);
		}

		/// <summary>
		/// Differs from GetReportDataSet only by passing false instead of true as the sixth
		/// argument of GetReportData.
		/// </summary>
		public static DataSet GetReportDataSet2(String module, bool onlySchema, DataSet filter, String extWhere)
		{
			// onlySchema 表示只取架构不取数据
			
			DorvitecReport mws = GetWebServiceReference();
			// A null filter sends a null buffer; otherwise the filter DataSet is compressed before
			// sending.
			byte[] buf = (filter == null) ? null : ZIP.CompressDS (filter);
			byte[] bytes = mws.GetReportData(ReportHelper.Locale, module, ReportHelper.Operator, onlySchema, buf, false, extWhere);
			// A null reply gives null to the caller rather than an exception.
			if(bytes == null) return null;

			return ZIP.DecompressDS (bytes);
		}
		
		public static DataSet GetReportDataSet(String module, bool onlySchema, DataSet filter)
		{
			// Delegates with an empty extra WHERE string, so both overloads end in the same
			// service call.
			return GetReportDataSet(module, onlySchema, filter, String.Empty);
		}
		
		public static DataSet GetReportDataSet(String module, bool onlySchema, DataSet filter, String extWhere)
		{
			DorvitecReport mws = GetWebServiceReference();
			byte[] buf = (filter == null) ? null : ZIP.CompressDS (filter);
			byte[] bytes = mws.GetReportData(ReportHelper.Locale, module, ReportHelper.Operator, onlySchema, buf, true, extWhere);
			if(bytes == null) return null;

			return ZIP.DecompressDS (bytes);
		}
	
		public static DataSet GetFilterDataSet(String module)
		{
			DorvitecReport mws = GetWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			
			DataSet ds = mws.GetFilterDataSet(ReportHelper.Locale, module, out count, out mesg);
			// Same convention as the other wrappers: a negative count means failure and mesg
			// becomes the exception text.
			if (count < 0) throw new Exception(mesg);
			return ds;
		}

		public static void SaveExportItem(String module, DataSet dataSet)
		{
			DorvitecReport mws = GetWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			
			mws.SaveExportItem(module, ReportHelper.Operator, dataSet, out count, out mesg);
			if(count < 0) throw new Exception(mesg);
		}
		
		public static DataSet GetExportItemDataSet(String module, bool onlySchema, bool right)
		{
			// 取出已定义的Export项
			DorvitecReport mws = GetWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			
			DataSet ds = mws.GetExportItemDataSet(ReportHelper.Locale, module, ReportHelper.Operator, onlySchema, right, out count, out mesg);
			if (count < 0) throw new Exception(mesg);
			return ds;
		}
		
		public static DataSet GetSizeOfGoods(String goodsID)
		{
			DorvitecReport mws = GetWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			
			DataSet ds = mws.GetSizeOfGoods(goodsID, out count, out mesg);
			if (count < 0) throw new Exception(mesg);
			return ds;
		}
		
		public static DataSet GetSizeList(String goodsTable, ref Int32 sizeCount)
		{
			DorvitecReport mws = GetWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			
			// sizeCount is overwritten with the service's out value, so its incoming value is not
			// used.
			DataSet ds = mws.GetSizeList(goodsTable, out sizeCount, out count, out mesg);
			if (count < 0) throw new Exception(mesg);
			return ds;
		}
		
		public static bool GetGoodsByUser(String UserID, String Goods_No)
		{
			DorvitecGeneric mws = GetGenericWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			
			// The result is true only when the service returns a Goods record for this user and
			// goods number.
			Goods good = mws.GetGoodsByUser(UserID, Goods_No, out count, out mesg);
			if (count < 0) throw new Exception(mesg);
			return good != null;
		}
		
		public static bool AllowToExcel(String userId)
		{
			DorvitecGeneric mws = GetGenericWebServiceReference();
			Int32 count = -1;
			String mesg = "";
			
			RightAdd ra = mws.GetRightAdd(userId, "AllowToExcel", out count, out mesg);
			if (count < 0) throw new Exception(mesg);
			// The export right is granted if any one of the six flags on the "AllowToExcel" right
			// is set.
			return ra.AddIn || ra.AddNew || ra.DeleteRec || ra.Modify || ra.Post || ra.ReadRec;
		}
		
		public static bool IsHasRight(
			String userNo, 
			String moduleID, 
			WSDorvitecReport.RightType rightType) 
		{
			// This proxy is built by GetWebServiceReference, like the other report calls.
			WSDorvitecReport.DorvitecReport reportService = GetWebServiceReference();
			return reportService.IsHasRight(userNo, moduleID, rightType);
		}
		
		/// <summary>
		/// Uses ZipService rather than ZIP and has no count or message check; the user number comes
		/// from the caller instead of ReportHelper.Operator. A null condition sends null, and a
		/// null reply returns null.
		/// </summary>
		public static DataSet GetRptData(string moduleName, DataSet dsCondition, string userNo)
		{
			byte[] inRpt = null;
			if (dsCondition != null)
			{
				inRpt = ZipService.CompressFromDataSet ( dsCondition );
			}
			byte[] result = GetWebServiceReference().GetRptDataBytes(moduleName, inRpt, userNo);
			if (result != null)
			{
				return ZipService.Decompress2DataSet ( result );
			}
			return null;
		}
	}
}
