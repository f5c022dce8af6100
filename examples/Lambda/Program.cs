using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Amazon.Lambda.Core;
using Amazon.Lambda.Serialization.SystemTextJson;
using Renmelor.Agent.Wrapper.Lambda;

namespace Renmelor.Agent.Examples.Lambda
{
    /// <summary>
    /// Does the AWS Lambda runtime's part for an event file: the runtime's environment, an
    /// ILambdaContext per invocation, the event deserialized as the runtime does for the wrapper's
    /// object parameter, and LambdaWrapper.Handle called on one wrapper kept for the process.
    ///
    ///   dotnet run --project examples/Lambda -- EVENT.json [--repeat N] [--client-context FILE]
    ///
    /// The user's handler is named by renmelor_agent_lambda_handler, e.g.
    /// "Renmelor.Agent.Examples.Lambda::Renmelor.Agent.Examples.Lambda.Function::Echo".
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string eventFile = null;
            string clientContextFile = null;
            int repeat = 1;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--repeat" && i + 1 < args.Length)
                {
                    repeat = int.Parse(args[++i], CultureInfo.InvariantCulture);
                }
                else if (args[i] == "--client-context" && i + 1 < args.Length)
                {
                    clientContextFile = args[++i];
                }
                else
                {
                    eventFile = args[i];
                }
            }
            if (eventFile == null)
            {
                System.Console.Error.WriteLine("usage: Renmelor.Agent.Examples.Lambda EVENT.json [--repeat N] [--client-context FILE]");
                return 2;
            }

            SetRuntimeEnvironment();
            IClientContext clientContext = clientContextFile == null ? null : ExampleClientContext.FromFile(clientContextFile);
            LambdaWrapper wrapper = new LambdaWrapper();
            bool failed = false;
            for (int i = 0; i < repeat; i++)
            {
                try
                {
                    using (Stream eventStream = File.OpenRead(eventFile))
                    {
                        object response = Invoke(wrapper, eventStream, new ExampleLambdaContext(clientContext));
                        System.Console.WriteLine(ToJson(response));
                    }
                    failed = false;
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.GetType().FullName + ": " + e.Message);
                    failed = true;
                }
            }
            return failed ? 1 : 0;
        }

        /// <summary>
        /// Sets what the Lambda runtime sets, where it is not set already.
        /// </summary>
        public static void SetRuntimeEnvironment()
        {
            SetDefault("AWS_LAMBDA_FUNCTION_NAME", "renmelor-lambda-example");
            SetDefault("AWS_LAMBDA_FUNCTION_VERSION", "$LATEST");
            SetDefault("AWS_LAMBDA_FUNCTION_MEMORY_SIZE", "512");
            SetDefault("AWS_REGION", "us-east-1");
            SetDefault("AWS_LAMBDA_FUNCTION_TIMEOUT", "3");
        }

        private static void SetDefault(string name, string value)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
            {
                Environment.SetEnvironmentVariable(name, value);
            }
        }

        /// <summary>
        /// One invocation: the event is deserialized to object, as the runtime does for the
        /// wrapper's object parameter, and handed to the wrapper. A returned Task's result is
        /// unwrapped; the handler's exception reaches the caller.
        /// </summary>
        public static object Invoke(LambdaWrapper wrapper, Stream eventStream, ILambdaContext context)
        {
            object request = new DefaultLambdaJsonSerializer().Deserialize<object>(eventStream);
            object response = wrapper.Handle(request, context);
            Task task = response as Task;
            if (task == null)
            {
                return response;
            }
            task.GetAwaiter().GetResult();
            object result = task.GetType().GetProperty("Result")?.GetValue(task);
            // A plain Task is a Task<VoidTaskResult> inside: it has no result to give.
            return result != null && result.GetType().Name == "VoidTaskResult" ? null : result;
        }

        public static string ToJson(object response)
        {
            using (var stream = new MemoryStream())
            {
                new DefaultLambdaJsonSerializer().Serialize(response, stream);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }

    /// <summary>
    /// The context the runtime hands the handler: a new request id per invocation, the time left
    /// until start + AWS_LAMBDA_FUNCTION_TIMEOUT seconds, the memory from the environment.
    /// </summary>
    public class ExampleLambdaContext : ILambdaContext
    {
        private readonly DateTime deadline;

        public ExampleLambdaContext(IClientContext clientContext = null)
        {
            string region = Environment.GetEnvironmentVariable("AWS_REGION");
            AwsRequestId = Guid.NewGuid().ToString();
            ClientContext = clientContext;
            FunctionName = Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_NAME");
            FunctionVersion = Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_VERSION");
            InvokedFunctionArn = "arn:aws:lambda:" + region + ":123456789012:function:" + FunctionName;
            MemoryLimitInMB = int.Parse(Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_MEMORY_SIZE"), CultureInfo.InvariantCulture);
            double timeoutSeconds = double.Parse(Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_TIMEOUT"), CultureInfo.InvariantCulture);
            deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        }

        public string AwsRequestId { get; }

        public IClientContext ClientContext { get; }

        public string FunctionName { get; }

        public string FunctionVersion { get; }

        public string InvokedFunctionArn { get; }

        public int MemoryLimitInMB { get; }

        public TimeSpan RemainingTime => deadline - DateTime.UtcNow;
    }

    /// <summary>
    /// A caller's client context. The file holds the client context JSON as an invoke sends it
    /// ({"custom": {...}}) or only the custom map.
    /// </summary>
    public class ExampleClientContext : IClientContext
    {
        public ExampleClientContext(IDictionary<string, string> custom)
        {
            Custom = custom;
        }

        public IDictionary<string, string> Custom { get; }

        public static ExampleClientContext FromFile(string path)
        {
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement custom;
                if (!document.RootElement.TryGetProperty("custom", out custom))
                {
                    custom = document.RootElement;
                }
                var map = new Dictionary<string, string>();
                foreach (JsonProperty property in custom.EnumerateObject())
                {
                    map[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                }
                return new ExampleClientContext(map);
            }
        }
    }
}
