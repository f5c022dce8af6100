/*
 * Starts a background watcher that fires near the Lambda deadline. When it fires, it marks the
 * invocation as timed out, calls every plugin's OnTimeout hook in reverse order and sends the
 * reports. The caller cancels the watcher through the returned source once the handler finishes.
 * When timeout checking is disabled, no watcher starts and null is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Instrumentation.HTTP;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Plugins;
using ExecutionContext = Renmelor.Agent.Context.ExecutionContext;

namespace Renmelor.Agent.Wrapper.Lambda
{
    class TimeoutDetectionTask
    {
        private RenmelorConfig config;

        private List<IRenmelorPlugin<object, object>> plugins;

        public TimeoutDetectionTask(RenmelorConfig config, List<IRenmelorPlugin<object, object>> plugins)
        {
            this.config = config;
            this.plugins = plugins;
        }

        public CancellationTokenSource RunTimeoutTask()
        {
            if (config.DisableTimeoutCheck)
            {
                return null;
            }
            // The execution context is read on the calling thread when the watcher starts, so the
            // background task uses the same context as the invocation.
            ExecutionContext executionContext = ExecutionContextManager.GetExecutionContext();
            global::Renmelor.Agent.Lambda.Core.LambdaContext lambdaContext = executionContext.OriginalContext as global::Renmelor.Agent.Lambda.Core.LambdaContext;

            var cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            Task.Run(async () =>
            {
                // Waits until the margin before the deadline; for example, 3000 ms remaining
                // with a 500 ms margin fires after 2500 ms. With no margin set, it waits for the
                // deadline; with less time left than the margin, it fires without waiting.
                int delay = (int)lambdaContext.RemainingTime.TotalMilliseconds - config.TimeoutMargin.GetValueOrDefault();
                // Cancelling the token during the delay throws a TaskCanceledException inside the
                // task and ends it. The check below covers a cancellation that arrives just after
                // the delay ends.
                await Task.Delay(Math.Max(delay, 0), token);

                if (!token.IsCancellationRequested)
                {
                    Thread.CurrentThread.Priority = ThreadPriority.Highest;
                    InvocationSupport.SetTimeout(true);
                    // Plugins are called in the reverse of their list order.
                    for (int i = plugins.Count - 1; i >= 0; i--)
                    {
                        plugins[i].OnTimeout(executionContext);
                    }
                    RenmelorWrapperUtil.SendReports();
                }
            }, token);
            return cancellationTokenSource;
        }
    }
}
