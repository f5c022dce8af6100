using System.Threading;

namespace Renmelor.Agent.Context
{
    /// <summary>
    /// Holds the current execution context: one per async flow by default, so concurrent requests
    /// each have their own; or one for the whole process once UseGlobalProvider is called, as a
    /// Lambda function runs one invocation at a time and its console writes may come from any
    /// thread.
    /// </summary>
    static class ExecutionContextManager
    {
        private static readonly AsyncLocal<ExecutionContext> localContext = new AsyncLocal<ExecutionContext>();
        private static volatile ExecutionContext globalContext;
        private static volatile bool useGlobalProvider;

        public static void UseGlobalProvider()
        {
            useGlobalProvider = true;
        }

        public static ExecutionContext GetExecutionContext()
        {
            return useGlobalProvider ? globalContext : localContext.Value;
        }

        public static void SetExecutionContext(ExecutionContext executionContext)
        {
            if (useGlobalProvider)
            {
                globalContext = executionContext;
            }
            else
            {
                localContext.Value = executionContext;
            }
        }
    }
}
