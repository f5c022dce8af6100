/*
 * Serializable log record that adds a message, level, level code, context name, timestamp, trace
 * ids and a tag map to the shared monitoring-data base. Both constructors set the record type to
 * "Log" and start with an empty tag map; the one taking ApplicationInfo passes it to the base. The
 * tag accessors rebuild the map if SetTags left it null, while GetTags returns whatever was
 * stored.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Renmelor.Agent.Core.Model;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Log.Model
{
    [DataContract]
    [KnownType(typeof(BaseStandardMonitoringData))]
    class StandardLog : BaseStandardMonitoringData, IMutableLog
    {
        /// <summary>
        /// The fields are protected, and DataMember makes the DataContract serializer write them
        /// anyway.
        /// </summary>
        [DataMember]
        protected string traceId;
        [DataMember]
        protected string transactionId;
        [DataMember]
        protected string spanId;
        [DataMember]
        protected string logMessage;
        [DataMember]
        protected string logContextName;
        /// <summary>
        /// Milliseconds as given by the caller; LogSupport fills it from
        /// LambdaUtils.GetCurrentTimeinMillis.
        /// </summary>
        [DataMember]
        protected long logTimestamp;
        [DataMember]
        protected string logLevel;
        [DataMember]
        protected int logLevelCode;
        [DataMember]
        protected Dictionary<string, object> tags;

        public StandardLog()
        {
            this.type = "Log";
            this.tags = new Dictionary<string, object>();
        }

        public StandardLog(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            this.type = "Log";
            this.tags = new Dictionary<string, object>();
        }

        public string GetLogContextName()
        {
            return logContextName;
        }

        public string GetLogLevel()
        {
            return logLevel;
        }

        public int GetLogLevelCode()
        {
            return logLevelCode;
        }

        public string GetLogMessage()
        {
            return logMessage;
        }

        public long GetLogTimestamp()
        {
            return logTimestamp;
        }

        public string GetSpanId()
        {
            return spanId;
        }

        /// <summary>
        /// A missing name throws KeyNotFoundException, and a stored value of another type throws
        /// InvalidCastException. The null check only matters after SetTags(null).
        /// </summary>
        public T GetTag<T>(string name)
        {
            if (tags == null)
            {
                tags = new Dictionary<string, object>();
            }
            return (T)(tags[name]);
        }

        public Dictionary<string, object> GetTags()
        {
            return tags;
        }

        public string GetTraceId()
        {
            return traceId;
        }

        public string GetTransactionId()
        {
            return transactionId;
        }

        /// <summary>
        /// Returns false when the name is absent; the type parameter is not used.
        /// </summary>
        public bool RemoveTag<T>(string name)
        {
            if (tags == null)
            {
                tags = new Dictionary<string, object>();
            }
            return tags.Remove(name);
        }

        public void SetLogContextName(string logContextName)
        {
            this.logContextName = logContextName;
        }

        public void SetLogLevel(string logLevel)
        {
            this.logLevel = logLevel;
        }

        public void SetLogLevelCode(int logLevelCode)
        {
            this.logLevelCode = logLevelCode;
        }

        public void SetLogMessage(string logMessage)
        {
            this.logMessage = logMessage;
        }

        public void SetLogTimestamp(long logTimestamp)
        {
            this.logTimestamp = logTimestamp;
        }

        public void SetSpanId(string spanId)
        {
            this.spanId = spanId;
        }

        /// <summary>
        /// Overwrites any earlier value under the same name.
        /// </summary>
        public void SetTag(string name, object value)
        {
            if (tags == null)
            {
                tags = new Dictionary<string, object>();
            }
            tags[name] = value;
        }

        /// <summary>
        /// Keeps the caller's dictionary itself, so the caller's later changes show up in this
        /// record. Null is accepted: GetTags then returns null until SetTag, GetTag or RemoveTag
        /// builds a new map.
        /// </summary>
        public void SetTags(Dictionary<string, object> tags)
        {
            this.tags = tags;
        }

        public void SetTraceId(string traceId)
        {
            this.traceId = traceId;
        }

        public void SetTransactionId(string transactionId)
        {
            this.transactionId = transactionId;
        }
    }
}
