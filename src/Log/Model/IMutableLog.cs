/*
 * Write side of a log record. It combines the log read view with the shared monitoring setters.
 */
using System.Collections.Generic;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Log.Model
{
    interface IMutableLog : ILog, IMutableMonitoringData
    {
        void SetTraceId(string traceId);

        void SetTransactionId(string transactionId);

        void SetSpanId(string spanId);

        void SetLogMessage(string logMessage);

        void SetLogContextName(string logContextName);

        void SetLogTimestamp(long logTimestamp);

        /// <summary>
        /// The level name and its numeric code are set separately, so callers must keep the two
        /// consistent.
        /// </summary>
        void SetLogLevel(string logLevel);

        void SetLogLevelCode(int logLevelCode);

        void SetTags(Dictionary<string, object> tags);

        void SetTag(string name, object value);

        /// <summary>
        /// Returns a bool for the removal. The type parameter T is not used in the signature.
        /// </summary>
        bool RemoveTag<T>(string name);
    }
}
