using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Lambda.APIGatewayEvents;
using Amazon.Lambda.CloudWatchEvents.ScheduledEvents;
using Amazon.Lambda.CloudWatchLogsEvents;
using Amazon.Lambda.Core;
using Amazon.Lambda.DynamoDBEvents;
using Amazon.Lambda.KinesisEvents;
using Amazon.Lambda.KinesisFirehoseEvents;
using Amazon.Lambda.SNSEvents;
using Amazon.Lambda.SQSEvents;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Amazon.SimpleNotificationService;
using Amazon.SQS;
using Microsoft.Extensions.Logging;
using Renmelor.Agent.Log.AspNetCore;

namespace Renmelor.Agent.Examples.Lambda
{
    /// <summary>
    /// The user's function. Each public method is a handler, named in renmelor_agent_lambda_handler
    /// as "Renmelor.Agent.Examples.Lambda::Renmelor.Agent.Examples.Lambda.Function::Method".
    /// </summary>
    public class Function
    {
        /// <summary>
        /// One client is shared by every invocation in this process, so its connections can be
        /// reused instead of being opened again on each call.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// The factory is built once per process, so the Renmelor provider is added only once
        /// however many times Log runs.
        /// </summary>
        private static readonly ILoggerFactory loggerFactory = new LoggerFactory().AddRenmelorProvider();

        public JsonElement Echo(JsonElement input, ILambdaContext context)
        {
            return input;
        }

        public string Console(JsonElement input, ILambdaContext context)
        {
            // Each line carries the request id, so the stdout and stderr lines can be matched to
            // this invocation.
            System.Console.Out.WriteLine("to stdout from " + context.AwsRequestId);
            System.Console.Error.WriteLine("to stderr from " + context.AwsRequestId);
            return "ok";
        }

        public string Log(JsonElement input, ILambdaContext context)
        {
            ILogger logger = loggerFactory.CreateLogger<Function>();
            // "{RequestId}" is a message-template placeholder filled by the argument; it is not
            // string formatting.
            logger.LogInformation("information from {RequestId}", context.AwsRequestId);
            logger.LogWarning("a warning");
            logger.LogDebug("a debug message");
            // The scope holds only inside the using block, so only the message logged within it
            // carries the function name.
            using (logger.BeginScope("scope {Function}", context.FunctionName))
            {
                logger.LogInformation("inside a scope");
            }
            return "ok";
        }

        public Dictionary<string, int> Http(JsonElement input, ILambdaContext context)
        {
            // This throws if the event is not an object or has no "url" property.
            string url = input.GetProperty("url").GetString();
            // The handler is synchronous, so it blocks on each call. Non-success responses do not
            // throw here, so 4xx and 5xx codes are returned as numbers.
            HttpResponseMessage get = httpClient.GetAsync(url).GetAwaiter().GetResult();
            HttpResponseMessage post = httpClient.PostAsync(url, new StringContent("{\"from\":\"Function.Http\"}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            // For example, {"get":200,"post":405}.
            return new Dictionary<string, int> { { "get", (int)get.StatusCode }, { "post", (int)post.StatusCode } };
        }

        /// <summary>
        /// S3, SQS, SNS and DynamoDB calls against AWS_ENDPOINT_URL (moto_server in the runs here),
        /// with the names given in the event.
        /// </summary>
        public async Task<Dictionary<string, string>> Aws(JsonElement input, ILambdaContext context)
        {
            string bucket = input.GetProperty("bucket").GetString();
            string queue = input.GetProperty("queue").GetString();
            string topic = input.GetProperty("topic").GetString();
            string table = input.GetProperty("table").GetString();
            var result = new Dictionary<string, string>();

            // Path style puts the bucket in the request path instead of the host name, so the
            // bucket name does not have to resolve as a host.
            using (var s3 = new AmazonS3Client(new AmazonS3Config { ForcePathStyle = true }))
            {
                await s3.PutBucketAsync(bucket);
                await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "hello.txt", ContentBody = "hello" });
                using (GetObjectResponse s3Object = await s3.GetObjectAsync(bucket, "hello.txt"))
                {
                    // Reads the whole object body, which is "hello" here.
                    result["s3"] = new System.IO.StreamReader(s3Object.ResponseStream).ReadToEnd();
                }
            }
            using (var sqs = new AmazonSQSClient())
            {
                // The queue URL returned here is used by the send and the receive that follow.
                string queueUrl = (await sqs.CreateQueueAsync(queue)).QueueUrl;
                await sqs.SendMessageAsync(queueUrl, "hello");
                var receive = new Amazon.SQS.Model.ReceiveMessageRequest { QueueUrl = queueUrl, MessageAttributeNames = new List<string> { "All" } };
                // The count is reported as text, for example "1" when the message just sent comes
                // back in this single receive.
                result["sqs"] = (await sqs.ReceiveMessageAsync(receive)).Messages.Count.ToString();
            }
            using (var sns = new AmazonSimpleNotificationServiceClient())
            {
                string topicArn = (await sns.CreateTopicAsync(topic)).TopicArn;
                result["sns"] = (await sns.PublishAsync(topicArn, "hello")).MessageId;
            }
            // AWSSDK.DynamoDBv2 3.3 does not read AWS_ENDPOINT_URL itself (its calls would go to AWS).
            var dynamoConfig = new AmazonDynamoDBConfig();
            // The endpoint is overridden only when the variable is set; otherwise the client keeps
            // its default endpoint.
            if (Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") != null)
            {
                dynamoConfig.ServiceURL = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
            }
            using (var dynamo = new AmazonDynamoDBClient(dynamoConfig))
            {
                // ListTables returns one page of names, so only that page is checked before the
                // table is created.
                if (!(await dynamo.ListTablesAsync()).TableNames.Contains(table))
                {
                    await dynamo.CreateTableAsync(table,
                        new List<KeySchemaElement> { new KeySchemaElement("id", KeyType.HASH) },
                        new List<AttributeDefinition> { new AttributeDefinition("id", ScalarAttributeType.S) },
                        new ProvisionedThroughput(1, 1));
                }
                // Using the request id as the key gives each invocation its own item.
                var key = new Dictionary<string, AttributeValue> { { "id", new AttributeValue(context.AwsRequestId) } };
                // This copies the key and adds "value", so key still holds only the hash key that
                // GetItem needs.
                await dynamo.PutItemAsync(table, new Dictionary<string, AttributeValue>(key) { { "value", new AttributeValue("hello") } });
                // If the item is missing, Item is empty and the indexer throws.
                result["dynamodb"] = (await dynamo.GetItemAsync(table, key)).Item["value"].S;
            }
            return result;
        }

        /// <summary>
        /// Sends to a queue that does not exist: the SDK's exception reaches the caller.
        /// </summary>
        public string AwsMissingQueue(JsonElement input, ILambdaContext context)
        {
            // If AWS_ENDPOINT_URL is unset, this throws a NullReferenceException. TrimEnd stops an
            // endpoint that ends in "/" from producing a double slash before the account part.
            string queueUrl = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL").TrimEnd('/') + "/123456789012/renmelor-missing-queue";
            using (var sqs = new AmazonSQSClient())
            {
                // GetResult rethrows the SDK's own exception rather than an AggregateException, so
                // the caller sees the original type.
                sqs.SendMessageAsync(queueUrl, "hello").GetAwaiter().GetResult();
            }
            return "sent";
        }

        public string Throw(JsonElement input, ILambdaContext context)
        {
            throw new InvalidOperationException("boom");
        }

        /// <summary>
        /// Sleeps the event's "ms" milliseconds, by default one second past the function's time.
        /// </summary>
        public string Slow(JsonElement input, ILambdaContext context)
        {
            JsonElement ms;
            // The object check must come first, because TryGetProperty throws on a non-object.
            // GetInt32 throws when "ms" is not an integer. By default, 3000 ms remaining gives a
            // 4000 ms sleep, which outlasts the timeout.
            int sleep = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("ms", out ms)
                ? ms.GetInt32() : (int)context.RemainingTime.TotalMilliseconds + 1000;
            Thread.Sleep(sleep);
            return "late";
        }

        public async Task<string> Async(JsonElement input, ILambdaContext context)
        {
            // The real await makes the handler return a task that is still pending.
            await Task.Delay(50);
            return "async";
        }

        // Handlers taking the event classes, so the trigger of each kind of event is tagged.

        public int Sqs(SQSEvent input, ILambdaContext context) => input.Records.Count;

        public int Sns(SNSEvent input, ILambdaContext context) => input.Records.Count;

        public int S3(S3EventNotification input, ILambdaContext context) => input.Records.Count;

        public int Kinesis(KinesisEvent input, ILambdaContext context) => input.Records.Count;

        public int Firehose(KinesisFirehoseEvent input, ILambdaContext context) => input.Records.Count;

        public int DynamoDB(DynamoDBEvent input, ILambdaContext context) => input.Records.Count;

        public string Scheduled(ScheduledEvent input, ILambdaContext context) => input.DetailType;

        /// <summary>
        /// Returns the decoded log data, not the raw encoded field.
        /// </summary>
        public string CloudWatchLogs(CloudWatchLogsEvent input, ILambdaContext context) => input.Awslogs.DecodeData();

        public APIGatewayProxyResponse ApiGateway(APIGatewayProxyRequest input, ILambdaContext context)
        {
            // The body echoes the request path, and the status is always 200.
            return new APIGatewayProxyResponse { StatusCode = 200, Body = input.Path };
        }

        public string Authorizer(APIGatewayCustomAuthorizerRequest input, ILambdaContext context) => input.MethodArn;
    }
}
