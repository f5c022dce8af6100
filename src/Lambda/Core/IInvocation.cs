/*
 * Read view of one monitored invocation. It covers trace, transaction and span ids, the platform
 * and region, start and finish times with a duration, error details, cold-start and timeout flags,
 * and typed tags.
 */
using System.Collections.Generic;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// Interface for Invocation, another monitoring data that can be collected by Renmelor agent
    /// </summary>
    interface IInvocation : IMonitoringData
    {
        string GetTraceId();

        string GetTransactionId();

        string GetSpanId();

        string GetApplicationPlatform();

        string GetFunctionRegion();

        long GetStartTimestamp();

        long GetFinishTimestamp();

        long GetDuration();

        bool IsErroneous();

        string GetErrorType();

        string GetErrorMessage();

        int GetErrorCode();

        bool IsColdStart();

        bool IsTimeout();

        /// <summary>
        /// Reads a single tag cast to T, while GetTags returns the whole tag dictionary.
        /// </summary>
        T GetTag<T>(string name);

        Dictionary<string, object> GetTags();
    }
}
