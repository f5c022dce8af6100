/*
 * Base for trace plugins: it holds the fixed order reported through IOrdered and the plugin
 * context set after construction, and leaves the four invocation stages to subclasses.
 */
using System;
using Renmelor.Agent.Context;

namespace Renmelor.Agent.Plugins
{
    abstract class BaseRenmelorTracePlugin<Req, Res> : IRenmelorPlugin<Req, Res>
    {
        /// <summary>
        /// Status code recorded for an invocation that ended in an exception or a timeout.
        /// </summary>
        public const int CLIENT_CODE_EXCEPTON_HTTP_CODE = 500;

        /// <summary>
        /// Fixed at construction and returned by Order() to place this plugin among the others.
        /// </summary>
        private readonly int order;

        /// <summary>
        /// Null until SetPluginContext is called; GetPluginContext returns it as it stands.
        /// </summary>
        private PluginContext context;

        protected BaseRenmelorTracePlugin(int order)
        {
            this.order = order;
        }

        public PluginContext GetPluginContext()
        {
            return context;
        }

        public void SetPluginContext(PluginContext pluginContext)
        {
            this.context = pluginContext;
        }

        public int Order()
        {
            return order;
        }

        public abstract void OnBeforeInvocation(ExecutionContext context, Req request);

        public abstract void OnAfterInvocation(ExecutionContext context, Res response);

        public abstract void OnException(ExecutionContext context, Exception e);

        public abstract void OnTimeout(ExecutionContext context);
    }
}
