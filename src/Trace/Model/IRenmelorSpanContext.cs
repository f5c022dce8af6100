/*
 * An OpenTracing span context with a transaction id and a baggage map that can be changed.
 */
using OpenTracing;
using System.Collections.Generic;

namespace Renmelor.Agent.Trace.Model
{
    interface IRenmelorSpanContext : ISpanContext
    {
        string TransactionId { get; }

        IDictionary<string, string> BaggageItems { get; }

        string GetBaggageItem(string key);

        void SetBaggageItem(string key, string value);
    }
}
