/*
 * Declares a per-customer write of a date and money amount with extra arguments.
 */
using System;
using System.Collections.Generic;

namespace Dorvitec.LocalBusiness
{
    public interface IWritePosDayBalanceDate
    {
        void WritePosDayBalanceDate(string customer_id, DateTime date, decimal reserveMoney, Dictionary<string, object> args);
    }
}
