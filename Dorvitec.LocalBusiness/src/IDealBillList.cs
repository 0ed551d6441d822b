/*
 * Declares a count query keyed by a customer id string.
 */
namespace Dorvitec.LocalBusiness
{
    public interface IDealBillList
    {
        int GetToDealCheckListCount(string customerId);
    }
}
