using Renmelor.Agent.Context;

namespace Renmelor.Agent.Wrapper.Core
{
    /// <summary>
    /// Starts and finishes the trace and the invocation record of one platform (Lambda or
    /// ASP.NET Core) and hands them to the reporter.
    /// </summary>
    interface IExecutor
    {
        void addSpansToReportData(ExecutionContext executionContext);

        void addInvocationToReportData(ExecutionContext executionContext);

        void startTrace(PluginContext pluginContext, ExecutionContext executionContext);

        void finishTrace(PluginContext pluginContext, ExecutionContext executionContext);

        void startInvocation(PluginContext pluginContext, ExecutionContext executionContext);

        void finishInvocation(PluginContext pluginContext, ExecutionContext executionContext);
    }
}
