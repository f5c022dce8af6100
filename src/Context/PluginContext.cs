using Renmelor.Agent.Wrapper.Core;

namespace Renmelor.Agent.Context
{
    /// <summary>
    /// What the plugins share: their order, the API key and the executor of the platform.
    /// </summary>
    class PluginContext
    {
        public int order;

        public string apiKey;

        public IExecutor executor;

        public PluginContext(int order, string apiKey, IExecutor executor)
        {
            this.order = order;
            this.apiKey = apiKey;
            this.executor = executor;
        }
    }
}
