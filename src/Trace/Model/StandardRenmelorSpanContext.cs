/*
 * Span context with read-only trace, transaction and span ids and a mutable, thread-safe baggage
 * map. Equals and GetHashCode use only the three ids, so two contexts that differ only in baggage
 * compare equal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Renmelor.Agent.Trace.Model
{
    internal class StandardRenmelorSpanContext : IRenmelorSpanContext
    {

        public string TransactionId { get; }

        public string TraceId { get; }

        public string SpanId { get; }

        public IDictionary<string, string> BaggageItems { get; }

        public StandardRenmelorSpanContext(string traceId, string transactionId, string spanId, IEnumerable<KeyValuePair<string, string>> baggageItems)
        {

            this.TraceId = traceId;
            this.TransactionId = transactionId;
            this.SpanId = spanId;

            if (baggageItems != null)
            {
                // The pairs are copied into a new ConcurrentDictionary, which throws
                // ArgumentException on a duplicate key; later changes to the source do not reach
                // this context.
                this.BaggageItems = new ConcurrentDictionary<string, string>(baggageItems);
            }else
            {
                this.BaggageItems = new ConcurrentDictionary<string, string>();
            }

        }

        public string GetBaggageItem(string key)
        {
            // An absent key gives null.
            string value;
            return this.BaggageItems.TryGetValue(key, out value) ? value : null;
        }

        public IEnumerable<KeyValuePair<string, string>> GetBaggageItems()
        {
            // Returns the live map, not a copy.
            return this.BaggageItems;
        }

        public void SetBaggageItem(string key, string value)
        {
            // Adds or overwrites a baggage item; the ids cannot change.
            this.BaggageItems[key] = value;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is StandardRenmelorSpanContext))
            {
                return false;
            }

            StandardRenmelorSpanContext otherSpanContext = (StandardRenmelorSpanContext)obj;

            // Null ids compare equal to null ids only.
            return string.Equals(this.TraceId, otherSpanContext.TraceId) && string.Equals(this.SpanId, otherSpanContext.SpanId) && string.Equals(this.TransactionId, otherSpanContext.TransactionId);

        }

        public override int GetHashCode()
        {
            // Null ids concatenate as empty text, so contexts that are equal always hash the same.
            // Unequal contexts can collide: ("ab","c","") and ("a","bc","") produce the same text.
            return (this.TraceId + this.TransactionId + this.SpanId).GetHashCode();
        }


    }
}
