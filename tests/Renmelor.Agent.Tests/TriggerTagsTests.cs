/*
 * Checks the trigger tags and incoming trace links the agent derives from each kind of event.
 * Every test loads an event file from examples/events, optionally edits it or adds a client
 * context, invokes the matching handler, and reads the collector's items. The Invocation item must
 * be single, and the root span is the one Span item sharing its spanId. AssertTrigger compares
 * trigger names on both, and Links returns the invocation's incoming links in order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renmelor.Agent.Examples.Lambda;
using Renmelor.Agent.Tests.Support;
using Xunit;

namespace Renmelor.Agent.Tests
{
    [Collection(AgentCollection.Name)]
    public class TriggerTagsTests
    {
        /// <summary>
        /// When a case's firstLink equals this value, the expected first link is read from the root
        /// span's request-id tag instead.
        /// </summary>
        private const string RequestId = "<request id>";
        /// <summary>
        /// The expected single incoming link for the kinesis event, shared by the theory and the
        /// edited-records test.
        /// </summary>
        private const string KinesisLink = "us-east-1:orders-stream:shardId-000000000006:49590338271490256608559692538361571095921575989136588898";

        private readonly AgentFixture fixture;

        public TriggerTagsTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        // Each event file through its typed handler: trigger names on root span and invocation, first incoming link.
        [Theory]
        [InlineData("Sqs", "sqs", "Messaging", "AWS-SQS", "orders-queue", "059f36b4-87a3-44ab-83d2-661975830a7d")]
        [InlineData("Sns", "sns", "Messaging", "AWS-SNS", "orders-topic", "95df01b4-ee98-5cb9-9903-4c221d41eb5e")]
        [InlineData("S3", "s3", "Storage", "AWS-S3", "orders-bucket", "D82B88E5F771F645")]
        [InlineData("Kinesis", "kinesis", "Stream", "AWS-Kinesis", "orders-stream", KinesisLink)]
        // md5 of the record's data as sent, at its arrival second; md5 of {"Id":{"N":"101"}} (the keys) at its creation second.
        [InlineData("Firehose", "firehose", "Stream", "AWS-Firehose", "orders-delivery", "us-east-1:orders-delivery:1510772160:e87940b6df45d47268e367509f466873")]
        [InlineData("DynamoDB", "dynamodb", "DB", "AWS-DynamoDB", "orders", "us-east-1:orders:1428537600:SAVE:42a693dc464da39876e785a4215d0f84")]
        [InlineData("Scheduled", "scheduled", "Schedule", "AWS-CloudWatch-Schedule", "nightly-orders", null)]
        [InlineData("CloudWatchLogs", "cloudwatch-logs", "Log", "AWS-CloudWatch-Log", "/aws/lambda/orders", null)]
        [InlineData("ApiGateway", "apigateway", "API", "AWS-APIGateway", "/orders/{id}", null)]
        [InlineData("Authorizer", "authorizer", "API", "AWS-APIGateway", "/orders/42", RequestId)]
        [InlineData("Echo", "plain", null, null, null, RequestId)]
        public void RootSpanAndInvocationCarryTheTrigger(string handler, string eventFile, string domain, string className, string operation, string firstLink)
        {
            InvocationResult result = LambdaInvoker.Invoke(fixture, handler, Event(eventFile));

            Assert.Null(result.Exception);
            JsonElement rootTags = Root(result).GetProperty("tags");
            AssertTrigger(result, domain, className, operation);
            List<string> links = Links(result);
            // FirstOrDefault gives null when there are no links, which is the expectation for the
            // scheduled, logs and API Gateway cases.
            Assert.Equal(firstLink == RequestId ? Text(rootTags, "aws.lambda.invocation.request_id") : firstLink, links.FirstOrDefault());
        }

        [Fact]
        public void ApiGatewayRequestWithCallerHeadersJoinsTheCallersTrace()
        {
            // Parsing to JsonNode makes the event editable before it is serialized back for the
            // invocation.
            JsonNode request = JsonNode.Parse(Event("apigateway"));
            request["headers"]["x-renmelor-trace-id"] = "caller-trace";
            request["headers"]["x-renmelor-transaction-id"] = "caller-transaction";
            // The span-id header differs in letter case from the other two, and the assertions
            // still expect it to be used.
            request["headers"]["X-Renmelor-Span-Id"] = "caller-span";

            InvocationResult result = LambdaInvoker.Invoke(fixture, "ApiGateway", request.ToJsonString());

            Assert.Equal("caller-trace", Text(Root(result), "traceId"));
            Assert.Equal("caller-span", Text(Root(result), "parentSpanId"));
            // The caller's span is the only incoming link; none is taken from the request itself.
            Assert.Equal(new List<string> { "caller-span" }, Links(result));
        }

        // As LambdaProcessor fills an invoke's client context: the caller's trigger names and span context.
        [Fact]
        public void ClientContextTriggerValuesAndContextArePassedOn()
        {
            // These keys are the same names a caller would put into an invoke's client context.
            var custom = new Dictionary<string, string>
            {
                { "x-renmelor-trigger-domain-name", "API" }, { "x-renmelor-trigger-class-name", "AWS-Lambda" },
                { "x-renmelor-trigger-operation-name", "caller" }, { "x-renmelor-trace-id", "caller-trace" }, { "x-renmelor-span-id", "caller-span" }
            };

            // The plain Echo event carries no trigger, so any trigger tags found can only come
            // from the client context.
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Echo", "{\"a\":1}", new ExampleClientContext(custom));

            AssertTrigger(result, "API", "AWS-Lambda", "caller");
            Assert.Equal("caller-trace", Text(Root(result), "traceId"));
            Assert.Equal("caller-span", Text(Root(result), "parentSpanId"));
        }

        [Fact]
        public void KinesisRecordWithoutSourceArnEndsTheRecordsRead()
        {
            JsonNode request = JsonNode.Parse(Event("kinesis"));
            JsonArray records = request["Records"].AsArray();
            // Records become: the original, a copy without eventSourceARN, and a copy from another
            // stream.
            records.Add(records[0].DeepClone());
            records[1].AsObject().Remove("eventSourceARN");
            records.Add(records[0].DeepClone());
            records[2]["eventSourceARN"] = "arn:aws:kinesis:us-east-1:123456789012:stream/other-stream";

            InvocationResult result = LambdaInvoker.Invoke(fixture, "Kinesis", request.ToJsonString());

            // The handler still counts all three records.
            Assert.Equal(3, result.Response);
            // The trigger names only orders-stream, so the record from the other stream, which
            // follows the ARN-less one, is not read.
            AssertTrigger(result, "Stream", "AWS-Kinesis", "orders-stream");
            Assert.Equal(new List<string> { KinesisLink }, Links(result));
        }

        private static void AssertTrigger(InvocationResult result, string domain, string className, string operation)
        {
            // The same trigger tags must appear on the root span and on the Invocation item.
            foreach (JsonElement tags in new[] { Root(result).GetProperty("tags"), Invocation(result).GetProperty("tags") })
            {
                Assert.Equal(domain, Text(tags, "trigger.domainName"));
                Assert.Equal(className, Text(tags, "trigger.className"));
                JsonElement names;
                // Operation names are a JSON array joined with commas; a missing property compares
                // as null.
                Assert.Equal(operation, tags.TryGetProperty("trigger.operationNames", out names) ? string.Join(",", names.EnumerateArray().Select(n => n.GetString())) : null);
            }
        }

        /// <summary>
        /// Walks up from the output directory to the folder holding RenmelorAgent.csproj, where the
        /// examples live.
        /// </summary>
        private static string Event(string name)
        {
            DirectoryInfo directory = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "RenmelorAgent.csproj")))
            {
                directory = directory.Parent;
            }
            return File.ReadAllText(Path.Combine(directory.FullName, "examples", "events", name + ".json"));
        }

        private static JsonElement Root(InvocationResult result)
        {
            // Assert.Single fails unless exactly one Span item has the invocation's spanId.
            return Assert.Single(result.Items, item => Text(item, "type") == "Span" && Text(item, "spanId") == Text(Invocation(result), "spanId"));
        }

        private static JsonElement Invocation(InvocationResult result) => Assert.Single(result.Items, item => Text(item, "type") == "Invocation");

        private static List<string> Links(InvocationResult result)
        {
            // Links keep the order of the incomingTraceLinks array, so index 0 is the first link.
            return Invocation(result).GetProperty("incomingTraceLinks").EnumerateArray().Select(link => link.GetString()).ToList();
        }

        /// <summary>
        /// Returns null for a missing property or a value that isn't a string.
        /// </summary>
        private static string Text(JsonElement item, string name)
        {
            JsonElement value;
            return item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
