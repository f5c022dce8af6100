/*
 * Wraps a Lambda handler so that plugin hooks, timeout detection and report sending run around
 * each call. The constructor runs Init once to load the config, create the plugins and install the
 * hooks; these fields are then reused by every invocation. Handle resolves the handler's type info
 * and converts the request. It then calls the handler directly when the wrapper is disabled or
 * Init failed, and otherwise builds an execution context. When warmup awareness is on, empty
 * requests and warmup requests return null without running the handler. All other requests go
 * through HandleWithRenmelor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Lambda.Core;
using Amazon.Lambda.Serialization.SystemTextJson;
using Newtonsoft.Json.Linq;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Plugins;
using Renmelor.Agent.Lambda.Trace;
using ExecutionContext = Renmelor.Agent.Context.ExecutionContext;

namespace Renmelor.Agent.Wrapper.Lambda
{
    public class LambdaWrapper
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(LambdaWrapper));

        private RenmelorConfig config;

        private PluginContext pluginContext;

        private List<IRenmelorPlugin<object, object>> plugins;

        private bool enableRenmelor = false;

        private LambdaHandlerWrapper lambdaHandlerWrapper;

        public LambdaWrapper()
        {
            Init();
        }

        public object Handle(object request, ILambdaContext lambdaContext)
        {
            // Type info is looked up again on each call, with a new serializer each time.
            LambdaWrapperTypeInfo typeInfo = LambdaWrapperReflectionUtil.GetHandlerTypeInfo(new DefaultLambdaJsonSerializer());

            // Since PowerTools logger uses the request in generic type resolution
            // during init, we need to do this workaround to convert the request
            // into the valid type.
            object powerToolsLoggerWorkaroundRequest = typeInfo.ResolveRequestObject(request);

            // The field is replaced on every call, and both DoHandle overloads use it, so it must
            // be set before any path below calls the handler.
            lambdaHandlerWrapper = new LambdaHandlerWrapper(typeInfo);
            // Do nothing and proceed to execute the handler as if wrapper is not invloved
            if (IsRenmelorDisabled())
            {
                return DoHandle(powerToolsLoggerWorkaroundRequest, lambdaContext);
            }
            ExecutionContext executionContext = RenmelorWrapperUtil.CreateExecutionContext(powerToolsLoggerWorkaroundRequest, lambdaContext);
            TraceSupport.Tracer.ScopeManager.Activate(null, true);
            // Handle events of different types
            if (config.WarmupAware)
            {
                if (RenmelorLambdaRequestUtil.IsEmptyRequest(powerToolsLoggerWorkaroundRequest, lambdaContext))
                {
                    // This path expects OriginalContext to be the agent's LambdaContext, as the
                    // cast requires.
                    RenmelorLambdaRequestUtil.OnEmptyRequest(powerToolsLoggerWorkaroundRequest, (global::Renmelor.Agent.Lambda.Core.LambdaContext)executionContext.OriginalContext);
                    // Empty request indicates the end of invocation
                    return null;
                }
                else if (RenmelorLambdaRequestUtil.CheckAndHandleWarmupRequest(powerToolsLoggerWorkaroundRequest, lambdaContext))
                {
                    // Swallowed warmup request
                    return null;
                }
            }
            return HandleWithRenmelor(powerToolsLoggerWorkaroundRequest, executionContext);
        }

        /// <summary>
        /// If the before-invocation hooks throw, the handler still runs. In that case no timeout
        /// watcher starts, no after or exception hooks run and SendReports is not called.
        /// </summary>
        private object HandleWithRenmelor(object request, ExecutionContext executionContext)
        {
            try
            {
                RenmelorWrapperUtil.OnBeforeInvocation(plugins, request);
            }
            catch (Exception e)
            {
                logger.LogError(e, "<RenmelorLambdaWrapper> Error during the before part of Renmelor");
                return DoHandle(request, executionContext);
            }

            // Resets the timeout flag before starting the watcher, which sets it to true if the
            // deadline margin is reached.
            InvocationSupport.SetTimeout(false);
            // Returns null when timeout checking is disabled, which the finally block allows for.
            CancellationTokenSource cancellationTokenSource = new TimeoutDetectionTask(config, plugins).RunTimeoutTask();
            try
            {
                object response = DoHandle(request, executionContext);
                // Async handlers return a Task. Waiting on it lets the after-invocation hooks run
                // only once the work has finished, but the Task itself, not its result, is stored
                // and returned. A failed Task makes Wait throw an AggregateException, which the
                // catch below handles.
                if (response is Task)
                {
                    (response as Task).Wait();
                }
                executionContext.OriginalResponse = response;
                RenmelorWrapperUtil.OnAfterInvocation(plugins, response);
                return response;
            }
            catch (Exception e)
            {
                logger.LogError(e, "<RenmelorLambdaWrapper> client code exception");
                // The exception hooks run before the exception is thrown again to the Lambda
                // runtime.
                RenmelorWrapperUtil.OnException(plugins, e);
                throw e;
            }
            finally
            {
                if (cancellationTokenSource != null)
                {
                    // Cancelling stops a watcher that has not yet fired, so it cannot report a
                    // timeout after the handler has returned.
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();
                }
                // Reports are sent on both success and failure. The timeout watcher may also send
                // them if it fires first.
                RenmelorWrapperUtil.SendReports();
            }
        }

        private bool IsRenmelorDisabled()
        {
            if (RenmelorWrapperUtil.IsRenmelorDisabled())
            {
                logger.LogDebug("<RenmelorLambdaWrapper> Renmelor lambda wrapper disabled!");
                return true;
            }
            if (!enableRenmelor)
            {
                logger.LogDebug("<RenmelorLambdaWrapper> Renmelor lambda wrapper initilization failed!");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unwraps the agent's LambdaContext to the original ILambdaContext that the handler
        /// expects.
        /// </summary>
        private object DoHandle(object request, ExecutionContext executionContext)
        {
            global::Renmelor.Agent.Lambda.Core.LambdaContext lambdaContext = (global::Renmelor.Agent.Lambda.Core.LambdaContext)executionContext.OriginalContext;
            return DoHandle(request, lambdaContext.Context);
        }

        /// <summary>
        /// The handler is called through reflection, so its exceptions arrive wrapped in a
        /// TargetInvocationException. The error is recorded and the inner exception is thrown, so
        /// callers see the handler's own exception type.
        /// </summary>
        private object DoHandle(object request, ILambdaContext lambdaContext)
        {
            try
            {
                return lambdaHandlerWrapper.DoHandleRequest(request, lambdaContext);
            }
            catch (TargetInvocationException e)
            {
                InvocationSupport.SetError(e);
                logger.LogError(e, "<RenmelorLambdaWrapper> client code exception");
                throw e.InnerException;
            }
        }



        /// <summary>
        /// Any failure leaves enableRenmelor false and is only logged. The constructor still
        /// succeeds, and Handle then runs the handler without tracing.
        /// </summary>
        private void Init()
        {
            try
            {
                config = RenmelorConfigProvider.GetRenmelorConfig();
                MonitoringSupport.setApplicationInfoProvider(new LambdaApplicationInfoProvider());
                ExecutionContextManager.UseGlobalProvider();
                // The plugin context carries a LambdaExecutor built from the same config, which
                // the plugins use to build traces and invocations.
                pluginContext = new PluginContext(0, config.ApiKey, new LambdaExecutor(config));
                plugins = RenmelorWrapperUtil.CreatePlugins(pluginContext, true);
                RenmelorWrapperUtil.InitHookMethods();
                enableRenmelor = true;
                logger.LogDebug("<RenmelorLambdaWrapper> RenmelorLambdaWrapper initiliazed.");

            }
            catch (Exception e)
            {
                enableRenmelor = false;
                logger.LogError(e, "<RenmelorLambdaWrapper> RenmelorLambdaWrapper initilization failed!");
            }
        }
    }
}
