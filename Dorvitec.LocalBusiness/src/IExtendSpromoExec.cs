/*
 * Declares a promotion hook that reports success and returns a result DataSet plus extra named
 * values.
 */
using System.Collections.Generic;
using System.Data;

namespace Dorvitec.LocalBusiness
{
    public interface IExtendSpromoExec
    {
        bool ExtendSpromoExec(int SPromoTypeID, string SPromoID, Dictionary<string, object> Parameters, out DataSet dsResult, out Dictionary<string, object> OtherResult);
    }
}
