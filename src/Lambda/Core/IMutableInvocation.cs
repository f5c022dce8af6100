/*
 * Write side of an invocation. It extends only IInvocation, not IMutableMonitoringData, so the
 * shared monitoring fields get no setters here.
 */
using System;
using System.Collections.Generic;

namespace Renmelor.Agent.Lambda.Core
{
    interface IMutableInvocation : IInvocation
    {
        void SetTraceId(string traceId);

        void SetTransactionId(string transactionId);

        void SetSpanId(string spanId);

        void SetApplicationPlatform(string applicationPlatform);

        void SetFunctionRegion(string functionRegion);

        /// <summary>
        /// There are start and finish setters but no setter for the value read through GetDuration.
        /// </summary>
        void SetStartTimestamp(long startTimestamp);

        void SetFinishTimestamp(long finishTimestamp);

        void SetErroneous(bool erroneous);

        void SetErrorType(string errorType);

        void SetErrorMessage(string errorMessage);

        void SetErrorCode(int errorCode);

        void SetColdStart(bool coldStart);

        void SetTimeout(bool timeout);

        /// <summary>
        /// Takes an exception in one call, next to the separate setters for the flag, type, message
        /// and code.
        /// </summary>
        void SetError(Exception error);

        void SetTags(Dictionary<string, object> tags);

        void SetTag(string name, object value);

        Boolean RemoveTag<T>(string name);

        /// <summary>
        /// Resources and the incoming and outgoing trace links can be set, but the read interface
        /// has no getters for them.
        /// </summary>
        void SetResources(List<Resource> resources);

        void SetIncomingTraceLinks(List<string> incomingTraceLinks);

        void SetOutgoingTraceLinks(List<string> outgoingTraceLinks);
    }
}
