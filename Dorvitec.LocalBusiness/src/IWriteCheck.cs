/*
 * Declares one operation that takes a string and a DataSet, returning nothing.
 */
using System.Data;
using Torvoza.Core;
namespace Dorvitec.LocalBusiness
{
    public interface IWriteCheck
    {
        void WriteCheck(string mac, DataSet dsCheck);
    }
}
