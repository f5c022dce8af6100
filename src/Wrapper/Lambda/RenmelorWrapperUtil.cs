using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Amazon.Lambda.Core;
using Amazon.Runtime.Internal;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Core.Model;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Instrumentation.AWS;
using Renmelor.Agent.Lambda.Instrumentation.HTTP;
using Renmelor.Agent.Lambda.Rest;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Plugins;
using ExecutionContext = Renmelor.Agent.Context.ExecutionContext;

namespace Renmelor.Agent.Wrapper.Lambda
{
    /// <summary>
    /// What the Lambda wrapper (and the ASP.NET Core middleware) does around the user's code: the
    /// execution context, the plugins, the hooks into HttpClient and the AWS SDK, and sending the
    /// reports.
    /// </summary>
    static class RenmelorWrapperUtil
    {
        public static readonly string REPORT_RESOURCE_URI = "monitoring";

        private static readonly ILogger logger = Logger.GetLogger(typeof(RenmelorWrapperUtil));

        private static readonly object hookLock = new object();
        private static bool hooksInitialized;

        private static RenmelorRestClient restClient;
        private static string restClientKey;

        public static ExecutionContext CreateExecutionContext(object request, ILambdaContext lambdaContext)
        {
            return CreateExecutionContext(request, new LambdaContext(lambdaContext));
        }

        /// <summary>
        /// Starts a new invocation or request: its own spans, reports, tags and span counter, and
        /// its context, set in the caller's flow.
        /// </summary>
        public static ExecutionContext CreateExecutionContext(object request, object originalContext)
        {
            TraceSupport.Clear();
            TraceSupport.ResetSpanCounter();
            InvocationSupport.Clear();
            ExecutionContext executionContext = new ExecutionContext
            {
                OriginalRequest = request,
                OriginalContext = originalContext
            };
            ExecutionContextManager.SetExecutionContext(executionContext);
            return executionContext;
        }

        public static bool IsRenmelorDisabled()
        {
            return PropertyUtils.GetBoolProperty(ConfigurationConstants.DISABLE, false);
        }

        /// <summary>
        /// The trace, invocation, metric and log plugins in their order, each behind a
        /// PluginLockDecorator when lockPlugins is set.
        /// </summary>
        public static List<IRenmelorPlugin<object, object>> CreatePlugins(PluginContext pluginContext, bool lockPlugins)
        {
            RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
            var plugins = new List<IRenmelorPlugin<object, object>>
            {
                new RenmelorTracePlugin<object, object>(),
                new RenmelorInvocationPlugin<object, object>(),
                new RenmelorMetricPlugin<object, object>(TraceSupport.Reporter, config),
                new RenmelorLogPlugin<object, object>(TraceSupport.Reporter, config)
            };
            plugins.ForEach(p => p.SetPluginContext(pluginContext));
            if (lockPlugins)
            {
                plugins = plugins.Select(p => (IRenmelorPlugin<object, object>)new PluginLockDecorator<object, object>(p)).ToList();
            }
            return plugins.OrderBy(p => p.Order()).ToList();
        }

        /// <summary>
        /// Subscribes the HTTP observer to HttpClient's diagnostic listener and registers the AWS
        /// SDK pipeline customizer, once per process.
        /// </summary>
        public static void InitHookMethods()
        {
            lock (hookLock)
            {
                if (hooksInitialized)
                {
                    return;
                }
                DiagnosticListener.AllListeners.Subscribe(new DiagnosticListenerSubscriber());
                RuntimePipelineCustomizerRegistry.Instance.Register(new RenmelorPipelineCustomizer());
                hooksInitialized = true;
            }
        }

        private class DiagnosticListenerSubscriber : IObserver<DiagnosticListener>
        {
            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                {
                    listener.Subscribe(new RenmelorHttpObserver());
                }
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }
        }

        public static void OnBeforeInvocation(List<IRenmelorPlugin<object, object>> plugins, object request)
        {
            ExecutionContext executionContext = ExecutionContextManager.GetExecutionContext();
            foreach (var plugin in plugins)
            {
                plugin.OnBeforeInvocation(executionContext, request);
            }
        }

        /// <summary>
        /// Runs in reverse order; a failing plugin is logged and the others still run, so the
        /// handler's result is never lost to the agent.
        /// </summary>
        public static void OnAfterInvocation(List<IRenmelorPlugin<object, object>> plugins, object response)
        {
            RunInReverse(plugins, (plugin, context) => plugin.OnAfterInvocation(context, response), "after the invocation");
        }

        public static void OnException(List<IRenmelorPlugin<object, object>> plugins, Exception exception)
        {
            RunInReverse(plugins, (plugin, context) => plugin.OnException(context, exception), "on the exception");
        }

        private static void RunInReverse(List<IRenmelorPlugin<object, object>> plugins, Action<IRenmelorPlugin<object, object>, ExecutionContext> hook, string when)
        {
            // A timed-out invocation was reported by the timeout task: it is not reported twice.
            if (InvocationSupport.Timeout)
            {
                return;
            }
            ExecutionContext executionContext = ExecutionContextManager.GetExecutionContext();
            for (int i = plugins.Count - 1; i >= 0; i--)
            {
                try
                {
                    hook(plugins[i], executionContext);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "<RenmelorWrapperUtil> Error in a plugin " + when);
                }
            }
        }

        /// <summary>
        /// Posts what was reported in the current invocation or request to the collector, in one
        /// request with the API key. What was taken is dropped even if the post fails, so the next
        /// invocation sends only its own data; a failure is logged, never thrown.
        /// </summary>
        public static void SendReports()
        {
            List<IMonitoringData> reports = TraceSupport.Reporter.TakeReports();
            if (reports.Count == 0)
            {
                return;
            }
            try
            {
                RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
                // One client (and so one HttpClient) serves every send while the address and key stay.
                if (restClient == null || restClientKey != config.ApiKey || restClient.BaseUrl != new Uri(config.ReportRestBaseUrl))
                {
                    restClient = new RenmelorRestClient(config.ReportRestBaseUrl, config.ApiKey);
                    restClientKey = config.ApiKey;
                }
                var request = new RenmelorRestRequest(REPORT_RESOURCE_URI)
                {
                    Method = RenmelorRestMethod.POST,
                    Body = reports
                };
                IRenmelorRequestResult result = restClient.ExecutePostAsync(request).GetAwaiter().GetResult();
                if (result.StatusCode != HttpStatusCode.OK)
                {
                    logger.LogError("<RenmelorWrapperUtil> Collector refused the reports: " + (int)result.StatusCode + " " + result.Body);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "<RenmelorWrapperUtil> Could not send the reports");
            }
        }
    }
}
