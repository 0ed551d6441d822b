/*
 * Declares a DataTable query over a customer, date range, shift and handled flag.
 */
using System;
using System.Data;

namespace Dorvitec.LocalBusiness
{
    public interface IGetLocalCheckData
    {
        DataTable GetLocalCheckData(string customerId, DateTime beginDate, DateTime endDate, string UserShift, bool hasDealed);
    }
}
