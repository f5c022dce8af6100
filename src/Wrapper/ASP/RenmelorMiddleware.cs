using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Log;
using Renmelor.Agent.Plugins;
using Renmelor.Agent.Wrapper.Lambda;
using ExecutionContext = Renmelor.Agent.Context.ExecutionContext;

namespace Renmelor.Agent.Wrapper.ASP
{
    /// <summary>
    /// Monitors each ASP.NET Core request: its root span and child spans, its invocation record
    /// and the ILogger messages logged while it is handled, sent to the collector when it ends.
    /// Everything a request collects is kept in its own async flow, so concurrent requests stay
    /// apart.
    /// </summary>
    public class RenmelorMiddleware
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(RenmelorMiddleware));

        private readonly RequestDelegate next;

        /// <summary>
        /// The trace plugin, then the invocation plugin. The metric plugin reads the Lambda
        /// context and the console log plugin captures the whole process's console, so neither
        /// is used here.
        /// </summary>
        private readonly List<IRenmelorPlugin<object, object>> plugins;

        private readonly bool enabled;

        public RenmelorMiddleware(RequestDelegate next)
        {
            this.next = next;
            if (RenmelorWrapperUtil.IsRenmelorDisabled())
            {
                logger.LogDebug("<RenmelorMiddleware> Renmelor is disabled");
                return;
            }
            try
            {
                RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
                plugins = new List<IRenmelorPlugin<object, object>>
                {
                    new RenmelorTracePlugin<object, object>(),
                    new RenmelorInvocationPlugin<object, object>()
                };
                var pluginContext = new PluginContext(0, config.ApiKey, new ASPExecutor(config));
                plugins.ForEach(p => p.SetPluginContext(pluginContext));
                // ILogger messages through RenmelorLoggerProvider are reported with the request's data.
                LogSupport.SetMonitoringDataReporter(TraceSupport.Reporter);
                RenmelorWrapperUtil.InitHookMethods();
                enabled = true;
            }
            catch (Exception e)
            {
                logger.LogError(e, "<RenmelorMiddleware> Initialization failed; requests run unmonitored");
            }
        }

        public async Task InvokeAsync(HttpContext httpContext)
        {
            if (!enabled)
            {
                await next(httpContext);
                return;
            }

            // Set here, in the request's own flow, so the code the request runs sees them.
            ExecutionContext executionContext = RenmelorWrapperUtil.CreateExecutionContext(httpContext.Request, httpContext);
            executionContext.OriginalResponse = httpContext.Response;

            try
            {
                RenmelorWrapperUtil.OnBeforeInvocation(plugins, httpContext.Request);
            }
            catch (Exception e)
            {
                logger.LogError(e, "<RenmelorMiddleware> Error during the before part of Renmelor");
                await next(httpContext);
                return;
            }

            try
            {
                await next(httpContext);
            }
            catch (Exception e)
            {
                executionContext.Error = e;
                if (!httpContext.Response.HasStarted)
                {
                    httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                }
                throw;
            }
            finally
            {
                RenmelorWrapperUtil.OnAfterInvocation(plugins, httpContext.Response);
                RenmelorWrapperUtil.SendReports();
            }
        }
    }

    public static class RenmelorMiddlewareExtensions
    {
        /// <summary>
        /// Monitors the requests that reach this point of the pipeline.
        /// </summary>
        public static IApplicationBuilder UseRenmelor(this IApplicationBuilder app)
        {
            return app.UseMiddleware<RenmelorMiddleware>();
        }
    }
}
