/*
 * Declares two DataTable queries per customer, one with an added boolean filter.
 */
using System.Data;

namespace Dorvitec.LocalBusiness
{
    public interface IGetPosDayBalanceDateDataTable
    {
        DataTable GetPosDayBalanceDateDataTable(string customer_id, bool dealed);
        DataTable GetPosDayBalanceDateDataTable(string customer_id);
    }
}
