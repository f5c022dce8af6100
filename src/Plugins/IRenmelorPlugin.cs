using System;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;

namespace Renmelor.Agent.Plugins
{
    /// <summary>
    /// A part of the monitoring (trace, invocation, metric, log) called at each stage of an
    /// invocation or request.
    /// </summary>
    interface IRenmelorPlugin<Req, Res> : IOrdered
    {
        PluginContext GetPluginContext();

        void SetPluginContext(PluginContext pluginContext);

        void OnBeforeInvocation(ExecutionContext context, Req request);

        void OnAfterInvocation(ExecutionContext context, Res response);

        void OnException(ExecutionContext context, Exception e);

        void OnTimeout(ExecutionContext context);
    }
}
