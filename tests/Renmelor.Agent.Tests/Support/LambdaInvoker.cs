using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Amazon.Lambda.Core;
using Renmelor.Agent.Examples.Lambda;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Wrapper.Lambda;

namespace Renmelor.Agent.Tests.Support
{
    /// <summary>
    /// What one invocation gave back, and the items the collector received for it.
    /// </summary>
    public class InvocationResult
    {
        public string ApiKey;
        public object Response;
        public Exception Exception;
        public List<JsonElement> Items;
    }

    /// <summary>
    /// Runs one Lambda invocation in-process as examples/Lambda/Program.cs does: the event
    /// deserialized to object, a new context, one LambdaWrapper shared by all tests (the runtime
    /// keeps one handler instance). Each invocation reports with an API key of its own.
    /// </summary>
    public static class LambdaInvoker
    {
        public const string HandlerPrefix = "Renmelor.Agent.Examples.Lambda::Renmelor.Agent.Examples.Lambda.Function::";

        private static readonly Lazy<LambdaWrapper> wrapper = new Lazy<LambdaWrapper>(() => new LambdaWrapper());

        public static InvocationResult Invoke(AgentFixture fixture, string handlerMethod, string eventJson, IClientContext clientContext = null)
        {
            var result = new InvocationResult { ApiKey = "test-" + Guid.NewGuid().ToString("N") };
            RenmelorConfigProvider.GetRenmelorConfig().ApiKey = result.ApiKey;
            // LambdaWrapper resolves the handler from this setting on every call.
            Environment.SetEnvironmentVariable("renmelor_agent_lambda_handler", HandlerPrefix + handlerMethod);
            try
            {
                using (var eventStream = new MemoryStream(Encoding.UTF8.GetBytes(eventJson)))
                {
                    result.Response = Program.Invoke(wrapper.Value, eventStream, new ExampleLambdaContext(clientContext));
                }
            }
            catch (Exception e)
            {
                result.Exception = e;
            }
            result.Items = fixture.Items(result.ApiKey);
            return result;
        }
    }
}
