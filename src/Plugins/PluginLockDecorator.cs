/*
 * Wraps another plugin and forwards every call to it, putting the after-invocation, exception and
 * timeout callbacks behind one mutex so that only one of them runs at a time. Before-invocation,
 * ordering and context calls go straight through without locking.
 */
using System;

using Renmelor.Agent.Context;

namespace Renmelor.Agent.Plugins
{
    class PluginLockDecorator<Req, Res> : IRenmelorPlugin<Req, Res>
    {
        /// <summary>
        /// Static, so one mutex is shared by all decorators with the same Req/Res type pair, not
        /// one per wrapped plugin; decorators with different type arguments get separate mutexes.
        /// </summary>
        private static System.Threading.Mutex mutex = new System.Threading.Mutex();

        IRenmelorPlugin<Req, Res> plugin;

        public PluginLockDecorator(IRenmelorPlugin<Req, Res> plugin)
        {
            this.plugin = plugin;
        }

        public PluginContext GetPluginContext()
        {
            return plugin.GetPluginContext();
        }

        public void OnBeforeInvocation(ExecutionContext context, Req request)
        {
            plugin.OnBeforeInvocation(context, request);
        }

        public void OnAfterInvocation(ExecutionContext context, Res response)
        {
            try
            {
                // A Mutex is owned by the thread that acquires it, so the release in the finally
                // block must run on this same thread.
                mutex.WaitOne();
                plugin.OnAfterInvocation(context, response);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public void OnException(ExecutionContext context, Exception e)
        {
            try
            {
                mutex.WaitOne();
                plugin.OnException(context, e);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public void OnTimeout(ExecutionContext context)
        {
            try
            {
                mutex.WaitOne();
                plugin.OnTimeout(context);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public int Order()
        {
            return plugin.Order();
        }

        public void SetPluginContext(PluginContext pluginContext)
        {
            plugin.SetPluginContext(pluginContext);
        }
    }
}
