/*
 * Writes a span context into a text map as x-renmelor headers and reads one back. Inject writes
 * each id that is non-empty and one header per baggage item under a fixed prefix. Extract scans
 * every entry, matches keys without regard to case, and builds a StandardRenmelorSpanContext from
 * what it finds. An absent header leaves its id null, and when there are no baggage headers the
 * baggage map is empty.
 */
using OpenTracing.Propagation;
using System;
using System.Collections.Generic;
using Renmelor.Agent.Trace.Model;

namespace Renmelor.Agent.Trace.Codec
{
    internal class TextMapRenmelorSpanContextCodec : IRenmelorSpanContextCodec<ITextMap>
    {
        public static readonly string _traceIDKey = "x-renmelor-trace-id";
        public static readonly string _transactionIDKey = "x-renmelor-transaction-id";
        public static readonly string _spanIDKey = "x-renmelor-span-id";
        public static readonly string _baggagePrefix = "x-renmelor-baggage-";

        public void inject(IRenmelorSpanContext spanContext, ITextMap carrier)
        {
            // Null or empty ids are not written, so extracting from this carrier gives null for
            // them rather than an empty string.
            if (!string.IsNullOrEmpty(spanContext.TraceId))
            {
                carrier.Set(_traceIDKey, spanContext.TraceId);
            }

            if (!string.IsNullOrEmpty(spanContext.TransactionId))
            {
                carrier.Set(_transactionIDKey, spanContext.TransactionId);
            }

            if (!string.IsNullOrEmpty(spanContext.SpanId))
            {
                carrier.Set(_spanIDKey, spanContext.SpanId);
            }

            // The loop relies on BaggageItems being non-null, which StandardRenmelorSpanContext
            // guarantees through its constructor.
            foreach (KeyValuePair<string, string> item in spanContext.BaggageItems)
            {
                // A baggage key "user" becomes header "x-renmelor-baggage-user".
                carrier.Set(_baggagePrefix + item.Key, item.Value);
            }

        }

        public IRenmelorSpanContext extract(ITextMap carrier)
        {
            string traceId = null;
            string transactionId = null;
            string spanId = null;
            IDictionary<string, string> baggageItems = null;

            // If an id key appears more than once in different casing, the later entry wins.
            foreach (KeyValuePair<string, string> entry in carrier)
            {

                if (entry.Key.Equals(_traceIDKey, StringComparison.OrdinalIgnoreCase))
                {
                    traceId = entry.Value;
                }
                else if (entry.Key.Equals(_transactionIDKey, StringComparison.OrdinalIgnoreCase))
                {
                    transactionId = entry.Value;
                }
                else if (entry.Key.Equals(_spanIDKey, StringComparison.OrdinalIgnoreCase))
                {
                    spanId = entry.Value;
                }
                else if (entry.Key.StartsWith(_baggagePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    if (baggageItems == null)
                    {
                        baggageItems = new Dictionary<string, string>();
                    }
                    // The prefix is cut off in whatever casing it came. Add throws on a repeated
                    // baggage key.
                    baggageItems.Add(entry.Key.Substring(_baggagePrefix.Length), entry.Value);
                }
            }


            // A null baggageItems becomes an empty map in the constructor.
            return new StandardRenmelorSpanContext(traceId, transactionId, spanId, baggageItems);
        }

        /// <summary>
        /// Ties this codec to the OpenTracing TextMap format.
        /// </summary>
        public IFormat<ITextMap> getFormat()
        {
            return BuiltinFormats.TextMap;
        }
    }
}
