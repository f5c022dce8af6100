/*
 * Wraps the runtime's ILambdaContext and forwards each property to it on every read, so values
 * like RemainingTime are live rather than captured. The constructor accepts null, but every
 * forwarded property then throws NullReferenceException.
 */
using System;
using Amazon.Lambda.Core;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// The agent's view of the context the Lambda runtime hands to the function.
    /// </summary>
    public class LambdaContext
    {
        public LambdaContext(ILambdaContext context)
        {
            Context = context;
        }

        public ILambdaContext Context { get; }

        public string AwsRequestId => Context.AwsRequestId;

        public IClientContext ClientContext => Context.ClientContext;

        public string FunctionName => Context.FunctionName;

        public string FunctionVersion => Context.FunctionVersion;

        public string InvokedFunctionArn => Context.InvokedFunctionArn;

        public int MemoryLimitInMB => Context.MemoryLimitInMB;

        public TimeSpan RemainingTime => Context.RemainingTime;
    }
}
