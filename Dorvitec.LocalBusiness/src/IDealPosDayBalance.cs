/*
 * Declares a per-customer action for a given date with extra named arguments.
 */
using System;
using System.Collections.Generic;

namespace Dorvitec.LocalBusiness
{
    public interface IDealPosDayBalance
    {
        void DealPosDayBalance(string customer_id, DateTime date, Dictionary<string, object> args);
    }
}
