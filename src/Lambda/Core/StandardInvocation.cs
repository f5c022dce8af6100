/*
 * A mutable, serializable record of one invocation: trace identifiers, timing, error details,
 * cold-start and timeout flags, tags, resource summaries and trace links. The DataMember fields
 * are what a DataContract serializer writes. Getters and setters are plain accessors, except the
 * timestamp setters, which keep duration in step, and SetError, which fills three error fields
 * from an exception. Setting start before finish leaves duration at 0 until finish arrives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// Serializable record of one invocation or request; DataMember fields form the payload.
    /// </summary>
    [DataContract]
    [KnownType(typeof(BaseStandardMonitoringData))]
    public class StandardInvocation : BaseStandardMonitoringData, IMutableInvocation
    {
        [DataMember]
        protected string traceId;
        [DataMember]
        protected string transactionId;
        [DataMember]
        protected string spanId;
        [DataMember]
        protected string applicationPlatform;
        [DataMember]
        protected string functionRegion;
        [DataMember]
        protected long startTimestamp;
        [DataMember]
        protected long finishTimestamp;
        /// <summary>
        /// Never set directly; both timestamp setters recompute it.
        /// </summary>
        [DataMember]
        protected long duration;
        [DataMember]
        protected bool erroneous;
        [DataMember]
        protected string errorType;
        [DataMember]
        protected string errorMessage;
        /// <summary>
        /// SetError leaves this at 0; it changes only through SetErrorCode.
        /// </summary>
        [DataMember]
        protected int errorCode;
        [DataMember]
        protected bool coldStart;
        [DataMember]
        protected bool timeout;
        /// <summary>
        /// Starts empty; SetTags swaps in the caller's own dictionary, so the caller's later edits
        /// show through.
        /// </summary>
        [DataMember]
        protected Dictionary<string, object> tags = new Dictionary<string, object>();
        [DataMember]
        protected Dictionary<string, object> userTags = new Dictionary<string, object>();
        [DataMember]
        protected List<Resource> resources = new List<Resource>();
        [DataMember]
        protected List<string> incomingTraceLinks = new List<string>();
        [DataMember]
        protected List<string> outgoingTraceLinks = new List<string>();

        public StandardInvocation(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            // Labels the record's kind in the inherited type field.
            this.type = "Invocation";
        }

        public string GetTraceId() { return traceId; }

        public string GetTransactionId() { return transactionId; }

        public string GetSpanId() { return spanId; }

        public string GetApplicationPlatform() { return applicationPlatform; }

        public string GetFunctionRegion() { return functionRegion; }

        public long GetStartTimestamp() { return startTimestamp; }

        public long GetFinishTimestamp() { return finishTimestamp; }

        public long GetDuration() { return duration; }

        public bool IsErroneous() { return erroneous; }

        public string GetErrorType() { return errorType; }

        public string GetErrorMessage() { return errorMessage; }

        public int GetErrorCode() { return errorCode; }

        public bool IsColdStart() { return coldStart; }

        public bool IsTimeout() { return timeout; }

        public T GetTag<T>(string name)
        {
            object value;
            // A missing name or a value of another type gives default(T): an int tag read as
            // string gives null, and read as long gives 0.
            return tags.TryGetValue(name, out value) && value is T ? (T)value : default(T);
        }

        public Dictionary<string, object> GetTags() { return tags; }

        public List<string> GetIncomingTraceLinks() { return incomingTraceLinks; }

        public List<string> GetOutgoingTraceLinks() { return outgoingTraceLinks; }

        public void SetTraceId(string traceId) { this.traceId = traceId; }

        public void SetTransactionId(string transactionId) { this.transactionId = transactionId; }

        public void SetSpanId(string spanId) { this.spanId = spanId; }

        public void SetApplicationPlatform(string applicationPlatform) { this.applicationPlatform = applicationPlatform; }

        public void SetFunctionRegion(string functionRegion) { this.functionRegion = functionRegion; }

        public void SetStartTimestamp(long startTimestamp)
        {
            this.startTimestamp = startTimestamp;
            // With finish still 0 the duration stays 0; with finish 1500 and start 1000 it becomes
            // 500.
            this.duration = finishTimestamp > 0 ? finishTimestamp - startTimestamp : 0;
        }

        /// <summary>
        /// The duration is finish minus start.
        /// </summary>
        public void SetFinishTimestamp(long finishTimestamp)
        {
            this.finishTimestamp = finishTimestamp;
            // Start is not checked: with start still 0, finish 5000 gives duration 5000, and a
            // finish earlier than start gives a negative duration.
            this.duration = finishTimestamp - startTimestamp;
        }

        public void SetErroneous(bool erroneous) { this.erroneous = erroneous; }

        public void SetErrorType(string errorType) { this.errorType = errorType; }

        public void SetErrorMessage(string errorMessage) { this.errorMessage = errorMessage; }

        public void SetErrorCode(int errorCode) { this.errorCode = errorCode; }

        public void SetColdStart(bool coldStart) { this.coldStart = coldStart; }

        public void SetTimeout(bool timeout) { this.timeout = timeout; }

        public void SetError(Exception error)
        {
            this.erroneous = true;
            // The full type name includes the namespace, as in "System.TimeoutException"; error
            // must not be null.
            this.errorType = error.GetType().FullName;
            this.errorMessage = error.Message;
        }

        public void SetTags(Dictionary<string, object> tags) { this.tags = tags; }

        public void SetTag(string name, object value) { tags[name] = value; }

        /// <summary>
        /// Removes by name whatever the stored value's type; returns false when the name is absent.
        /// </summary>
        public bool RemoveTag<T>(string name) { return tags.Remove(name); }

        public void SetUserTags(Dictionary<string, object> userTags) { this.userTags = userTags; }

        public void SetUserTag(string name, object value) { userTags[name] = value; }

        /// <summary>
        /// Keeps the caller's list instance rather than copying it.
        /// </summary>
        public void SetResources(List<Resource> resources) { this.resources = resources; }

        /// <summary>
        /// Copies the list, so the caller's later changes don't reach the record; a null argument
        /// throws ArgumentNullException.
        /// </summary>
        public void SetIncomingTraceLinks(List<string> incomingTraceLinks) { this.incomingTraceLinks = new List<string>(incomingTraceLinks); }

        /// <summary>
        /// Copies like SetIncomingTraceLinks, with the same null rule.
        /// </summary>
        public void SetOutgoingTraceLinks(List<string> outgoingTraceLinks) { this.outgoingTraceLinks = new List<string>(outgoingTraceLinks); }
    }
}
