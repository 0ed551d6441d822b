/*
 * Declares a single parameterless method with no return value.
 */
namespace Dorvitec.LocalBusiness
{
    public interface IUpdateDB
    {
        void UpdateDB();
    }
}
