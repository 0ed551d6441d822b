/*
 * Declares a hook that takes a source DataSet, a result DataSet and named parameters, and returns
 * an object.
 */
using System.Collections.Generic;
using System.Data;

namespace Dorvitec.LocalBusiness
{
    public interface IAfterSpromoExec
    {
        object AfterSpromoExec(DataSet dsSource, DataSet dsResut, Dictionary<string, object> paras);
    }
}
