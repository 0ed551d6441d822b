// Stand-in of the generic service DorvitecGeneric.asmx (the real server can't be had here): only the
// two operations the report library calls, with the credential header; answers are worked out from
// Data.cs (a user sees the goods of his brands; rights per user and right name). A bad credential or
// unknown user answers count < 0 with a message.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Dorvitec.ReportServices
{
    public class Goods
    {
        public string GoodsID;
        public string GoodsName;
        public string Brand;
    }

    public class RightAdd
    {
        public bool AddIn, AddNew, DeleteRec, Modify, Post, ReadRec;
    }

    [WebService(Namespace = "http://tempuri.org/")]
    public class DorvitecGeneric : WebService
    {
        public CredentialSoapHeader CredentialSoapHeaderValue;

        string Check(string user)
        {
            string mesg = DorvitecReport.Check(CredentialSoapHeaderValue, null);
            if (mesg == null && Data.Rows("Users", "UserID", user ?? "").Length == 0) mesg = "unknown user " + user;
            return mesg;
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public Goods GetGoodsByUser(string UserID, string Goods_No, out int count, out string mesg)
        {
            count = -1;
            if ((mesg = Check(UserID)) != null) return null;
            count = 0;
            foreach (DataRow g in Data.Rows("Goods", "GoodsID", Goods_No ?? ""))
                if (Array.IndexOf(Data.Of(UserID, "Brands"), g["Brand"]) >= 0)
                {
                    count = 1;
                    return new Goods { GoodsID = (string)g["GoodsID"], GoodsName = (string)g["GoodsName"], Brand = (string)g["Brand"] };
                }
            return null;
        }

        [WebMethod, SoapHeader("CredentialSoapHeaderValue")]
        public RightAdd GetRightAdd(string userId, string rightName, out int count, out string mesg)
        {
            count = -1;
            if ((mesg = Check(userId)) != null) return null;
            string flags = "," + Data.Flags(userId, rightName) + ",";
            count = flags.Length > 2 ? 1 : 0;
            return new RightAdd
            {
                AddIn = flags.Contains(",AddIn,"), AddNew = flags.Contains(",AddNew,"), DeleteRec = flags.Contains(",DeleteRec,"),
                Modify = flags.Contains(",Modify,"), Post = flags.Contains(",Post,"), ReadRec = flags.Contains(",ReadRec,")
            };
        }
    }
}
