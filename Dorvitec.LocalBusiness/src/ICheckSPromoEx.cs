/*
 * Plugin contract that SPromoEx20 looks up by name and calls once its promotion check passes.
 */
using System.Collections.Generic;

namespace Dorvitec.LocalBusiness
{
    public interface ICheckSPromoEx
    {
        void ExecAfterCheckSpromoEx(System.Data.Common.DbProviderFactory fact, System.Data.Common.DbConnection cnn, string spromoID, string tbDetail, string Vip, Dictionary<string, object> paras);
    }
}
