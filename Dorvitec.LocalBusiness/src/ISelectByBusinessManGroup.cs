/*
 * Declares a DataTable query by customer id and a second id.
 */
using System.Data;

namespace Dorvitec.LocalBusiness
{
    public interface ISelectByBusinessManGroup
    {
        DataTable SelectByBusinessManGroup(string customer_ID, string buisnessManID);
    }
}
