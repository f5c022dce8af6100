/*
 * Checks how the agent's AWS SDK instrumentation turns SDK calls into spans. The theory runs the
 * example's Aws Lambda handler through LambdaInvoker against the fixture's AWS endpoint, with the
 * agent's SQS, SNS and DynamoDB settings set in the environment only during the invocation. It
 * checks each child span's class, domain, operation, type and tags, then reads the sent message,
 * notification and item back to see which span ids were injected. Another test makes a call fail
 * inside the handler. A third drives the Kinesis, Firehose, SES and Lambda processors directly
 * with hand-built requests and responses, through Process, which starts a span and runs the
 * request step and then the response step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.SimpleNotificationService;
using Amazon.SQS;
using Amazon.SQS.Model;
using Renmelor.Agent.Lambda.Instrumentation.AWS;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Firehose;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Kinesis;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Lambda;
using Renmelor.Agent.Lambda.Instrumentation.AWS.SES;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Tests.Support;
using Renmelor.Agent.Trace.Span;
using Xunit;

namespace Renmelor.Agent.Tests
{
    [Collection(AgentCollection.Name)]
    public class AwsSpanTests
    {
        private readonly AgentFixture fixture;

        public AwsSpanTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The example's Aws handler against moto; flipped turns the SQS and SNS masking and injection
        /// settings on and DynamoDB injection on (the handler's new clients read them).
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SdkCallsInInvocationBecomeChildSpans(bool flipped)
        {
            // A short unique name for the queue, topic and the handler's bucket and table, so runs
            // never share resources.
            string n = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var sqs = new AmazonSQSClient();
            // The queue shows its message again at once; the topic's notifications go to queue n-n.
            string queueUrl = (await sqs.CreateQueueAsync(new CreateQueueRequest { QueueName = n, Attributes = { ["VisibilityTimeout"] = "0" } })).QueueUrl;
            string notifications = (await sqs.CreateQueueAsync(n + "-n")).QueueUrl;
            var sns = new AmazonSimpleNotificationServiceClient();
            // The subscription endpoint is the ARN of queue n-n, built by hand, so the topic's
            // notifications can be read back below.
            await sns.SubscribeAsync((await sns.CreateTopicAsync(n)).TopicArn, "sqs", "arn:aws:sqs:us-east-1:123456789012:" + n + "-n");
            string[] settings = { "sqs_message_mask", "sqs_traceInjection_disable", "sns_message_mask", "sns_traceInjection_disable", "dynamodb_traceInjection_enable" };
            // Setting null removes a variable, so the unflipped run uses the agent's defaults. The
            // next statement clears the settings again for later tests.
            Array.ForEach(settings, s => Environment.SetEnvironmentVariable("renmelor_agent_trace_integrations_aws_" + s, flipped ? "true" : null));
            // The payload gives the same name n to the bucket, queue, topic and table the handler
            // uses.
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Aws", "{\"bucket\":\"" + n + "\",\"queue\":\"" + n + "\",\"topic\":\"" + n + "\",\"table\":\"" + n + "\"}");
            Array.ForEach(settings, s => Environment.SetEnvironmentVariable("renmelor_agent_trace_integrations_aws_" + s, null));

            Assert.Null(result.Exception);
            // The root is the one span without a parent. Span checks that every SDK span is its
            // direct child.
            JsonElement root = result.Items.Single(i => Text(i, "type") == "Span" && Text(i, "parentSpanId") == null);
            JsonElement put = Span(result, root, "PutObject", "AWS-S3", "Storage", n, "WRITE", "aws.s3.bucket.name", n, "aws.s3.object.name", "hello.txt");
            JsonElement get = Span(result, root, "GetObject", "AWS-S3", "Storage", n, "READ", "aws.s3.object.name", "hello.txt");
            // Each S3 span has exactly one link, and that link is not empty.
            Assert.All(new[] { put, get }, s => Assert.NotEmpty(Links(s).Single()));
            // With masking on, the message tags are absent, and Span treats a null value as "no
            // such tag".
            string message = flipped ? null : "hello";
            JsonElement send = Span(result, root, "SendMessage", "AWS-SQS", "Messaging", n, "WRITE", "aws.sqs.queue.name", n, "aws.sqs.message", message);
            // The messages tag is a JSON array, which Tag returns as raw text, hence the quoted
            // form.
            Span(result, root, "ReceiveMessage", "AWS-SQS", "Messaging", n, "READ", "aws.sqs.messages", flipped ? null : "[\"hello\"]");
            JsonElement publish = Span(result, root, "Publish", "AWS-SNS", "Messaging", n, "WRITE", "aws.sns.topic.name", n, "aws.sns.message", message);
            // The publish span's only link must equal the value the handler returned under "sns".
            Assert.Equal(((Dictionary<string, string>)result.Response)["sns"], Links(publish).Single());
            JsonElement putItem = Span(result, root, "PutItem", "AWS-DynamoDB", "DB", n, "WRITE", "db.instance", n, "db.type", "aws-dynamodb", "db.statement", "PutItem", "db.statement.type", "WRITE");
            // The read has no trace.links tag at all, so null is expected.
            Span(result, root, "GetItem", "AWS-DynamoDB", "DB", n, "READ", "db.statement", "GetItem", "db.statement.type", "READ", "trace.links", null);
            string rid = Tag(root, "aws.lambda.invocation.request_id");
            // For a link such as "us-east-1:n:12345:SAVE:<hash>", Split(':')[2] gives 12345, the
            // second of the write. When flipped, the link has another form, so Now() is used and
            // the range check always passes.
            long second = flipped ? Now() : long.Parse(Links(putItem)[0].Split(':')[2]);
            Assert.InRange(second, Now() - 10, Now());
            // As the DynamoDB trigger links the record: its new image hashed, for the write's second and those around it.
            string hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("{\"id\":{\"S\":\"" + rid + "\"},\"value\":{\"S\":\"hello\"}}")));
            // When flipped, injection gives one SAVE link naming the span. Otherwise, for a second
            // of 100 the links end in 100, 99 and 101, in that order.
            Assert.Equal(flipped ? new[] { "SAVE:" + Text(putItem, "spanId") } : new[] { second, second - 1, second + 1 }.Select(t => "us-east-1:" + n + ":" + t + ":SAVE:" + hash), Links(putItem));

            // Read back outside the invocation, which makes no spans.
            int recorded = TraceSupport.Tracer.SpanRecorder.Get().Count;
            // Single requires that the handler's message is the only one in the queue.
            Message received = (await new AmazonSQSClient().ReceiveMessageAsync(new ReceiveMessageRequest { QueueUrl = queueUrl, MessageAttributeNames = { "All" } })).Messages.Single();
            // The send span's link is the SQS message id.
            Assert.Equal(Links(send).Single(), received.MessageId);
            // The span-id attribute is there only while SQS injection is on, which is the
            // unflipped case.
            Assert.Equal(flipped ? null : Text(send, "spanId"), received.MessageAttributes.GetValueOrDefault("x-renmelor-span-id")?.StringValue);
            using (JsonDocument notification = JsonDocument.Parse((await new AmazonSQSClient().ReceiveMessageAsync(notifications)).Messages.Single().Body))
            {
                // SNS delivers to SQS as a JSON envelope whose MessageAttributes map holds each
                // attribute's Value. The map is absent when nothing was injected.
                Assert.Equal(flipped ? null : Text(publish, "spanId"),
                    notification.RootElement.TryGetProperty("MessageAttributes", out JsonElement a) && a.TryGetProperty("x-renmelor-span-id", out JsonElement v) ? v.GetProperty("Value").GetString() : null);
            }
            // The DynamoDB client is given the fixture's endpoint explicitly through ServiceURL.
            var dynamo = new AmazonDynamoDBClient(new AmazonDynamoDBConfig { ServiceURL = fixture.AwsEndpoint });
            var item = (await dynamo.GetItemAsync(n, new Dictionary<string, AttributeValue> { { "id", new AttributeValue(rid) } })).Item;
            // The injection rule is reversed here: the item carries the span id only when flipped
            // turned DynamoDB injection on.
            Assert.Equal(flipped ? Text(putItem, "spanId") : null, item.GetValueOrDefault("x-renmelor-span-id")?.S);
            // An unchanged recorder count shows the SDK calls made outside an invocation created
            // no spans.
            Assert.Equal(recorded, TraceSupport.Tracer.SpanRecorder.Get().Count);
        }

        [Fact]
        public void CallToMissingQueueFinishesItsSpanWithTheErrorAndThrowsToTheHandler()
        {
            InvocationResult result = LambdaInvoker.Invoke(fixture, "AwsMissingQueue", "{}");

            // The SDK's exception reaches the invoker with its own type.
            Assert.IsType<QueueDoesNotExistException>(result.Exception);
            JsonElement root = result.Items.Single(i => Text(i, "type") == "Span" && Text(i, "parentSpanId") == null);
            JsonElement send = Span(result, root, "SendMessage", "AWS-SQS", "Messaging", "renmelor-missing-queue", "WRITE", "error.kind", "Amazon.SQS.Model.QueueDoesNotExistException");
            // A positive finish timestamp shows the span was finished despite the error.
            Assert.True(send.GetProperty("finishTimestamp").GetInt64() > 0);
        }

        [Fact]
        public void StandInServiceProcessorsTagAndLink()
        {
            var data = new MemoryStream(Encoding.UTF8.GetBytes("hello"));
            // The region that opens the link comes from the endpoint host. Here it combines with
            // stream k1, shard-0 and sequence 42 into us-east-1:k1:shard-0:42.
            StandardRenmelorSpan kinesis = Process(new KinesisProcessor(), new Amazon.Kinesis.Model.PutRecordRequest { StreamName = "k1", Data = data },
                "kinesis.us-east-1", new Amazon.Kinesis.Model.PutRecordResponse { ShardId = "shard-0", SequenceNumber = "42" });
            Assert.Equal(new[] { "k1", "k1", "WRITE", "us-east-1:k1:shard-0:42" },
                new[] { kinesis.GetOperationName(), kinesis.GetTag<string>("aws.kinesis.stream.name"), kinesis.GetTag<string>("operation.type"), Link(kinesis, 0) });

            var batch = new Amazon.KinesisFirehose.Model.PutRecordBatchRequest { DeliveryStreamName = "f1", Records = { new Amazon.KinesisFirehose.Model.Record { Data = data } } };
            StandardRenmelorSpan firehose = Process(new FirehoseProcessor(), batch, "firehose.eu-west-2", new Amazon.KinesisFirehose.Model.PutRecordBatchResponse());
            // As the Firehose trigger links a record: md5 of its base64 data ("aGVsbG8="), arrival second and those around it.
            long second = long.Parse(Link(firehose, 0).Split(':')[2]);
            Assert.InRange(second, Now() - 2, Now());
            // The whole list is compared, so the single record gives exactly three links, ordered
            // second, second-1, second+1.
            Assert.Equal(new[] { second, second - 1, second + 1 }.Select(s => "eu-west-2:f1:" + s + ":0733351879b2fa9bd05c7ca3061529c0"), firehose.GetTag<List<string>>("trace.links"));
            Assert.Equal(new[] { "f1", "f1", "WRITE" }, new[] { firehose.GetOperationName(), firehose.GetTag<string>("aws.firehose.stream.name"), firehose.GetTag<string>("operation.type") });

            var mail = new Amazon.SimpleEmail.Model.SendEmailRequest { Source = "a@example.com", Destination = new Amazon.SimpleEmail.Model.Destination(), Message = new Amazon.SimpleEmail.Model.Message() };
            // A null response means only the request step runs, so every tag checked here comes
            // from the request.
            StandardRenmelorSpan ses = Process(new SESProcessor(), mail, "email.us-east-1", null);
            // The destination tag must equal the request's Destination object, and the subject tag
            // must be null when no subject is set.
            Assert.Equal(new object[] { "a@example.com", mail.Destination, null, "WRITE" },
                new[] { "aws.ses.mail.source", "aws.ses.mail.destination", "aws.ses.mail.subject", "operation.type" }.Select(t => ses.GetTag<object>(t)));

            var invoke = new Amazon.Lambda.Model.InvokeRequest { FunctionName = "fn", Qualifier = "3", InvocationType = "Event", ClientContext = "{\"custom\":{\"mine\":\"1\"},\"env\":{}}" };
            StandardRenmelorSpan lambda = Process(new LambdaProcessor(), invoke, "lambda.us-east-1",
                new Amazon.Lambda.Model.InvokeResponse { ResponseMetadata = new ResponseMetadata { RequestId = "req-1" } });
            Assert.Equal(new[] { "fn", "fn", "3", "Event", "CALL", "req-1" }, new[] { lambda.GetOperationName(), lambda.GetTag<string>("aws.lambda.name"),
                lambda.GetTag<string>("aws.lambda.qualifier"), lambda.GetTag<string>("aws.lambda.invocation.type"), lambda.GetTag<string>("operation.type"), Link(lambda, 0) });
            // The processor rewrote ClientContext in the request: the span id was added under
            // custom, and the existing custom entry is kept.
            using (JsonDocument clientContext = JsonDocument.Parse(invoke.ClientContext))
            {
                JsonElement custom = clientContext.RootElement.GetProperty("custom");
                Assert.Equal(new[] { lambda.GetSpanId(), "1" }, new[] { custom.GetProperty("x-renmelor-span-id").GetString(), custom.GetProperty("mine").GetString() });
            }
        }

        /// <summary>
        /// Starts a span named by the processor's operation name, then lets the processor tag it
        /// from the request. When a response is given, the request is wrapped in a DefaultRequest
        /// whose endpoint host carries the region, and the response step runs. The span is returned
        /// unfinished.
        /// </summary>
        private static StandardRenmelorSpan Process(IAWSSDKProcessor processor, AmazonWebServiceRequest request, string host, AmazonWebServiceResponse response)
        {
            var span = (StandardRenmelorSpan)TraceSupport.Tracer.BuildSpan(processor.OperationName(request)).Start();
            processor.ProcessRequest(request, span);
            if (response != null)
            {
                processor.ProcessResponse(new DefaultRequest(request, processor.AwsServiceName) { Endpoint = new Uri("https://" + host + ".amazonaws.com") }, response, null, span);
            }
            return span;
        }

        // The root's child span for the request, checked with the tag/value pairs given (null: no tag).
        private static JsonElement Span(InvocationResult result, JsonElement root, string request, string className, string domain, string operation, string type, params string[] tags)
        {
            // Matches on the aws.request.name tag, so PutObject finds PutObjectRequest. Single
            // requires exactly one such call per invocation.
            JsonElement span = result.Items.Single(i => Text(i, "type") == "Span" && Tag(i, "aws.request.name") == request + "Request");
            Assert.Equal(new[] { Text(root, "spanId"), className, domain, operation, type },
                new[] { Text(span, "parentSpanId"), Text(span, "className"), Text(span, "domainName"), Text(span, "operationName"), Tag(span, "operation.type") });
            // Tags come in name/value pairs, and a null value asserts that the tag is absent,
            // because Tag then returns null.
            for (int i = 0; i < tags.Length; i += 2)
            {
                Assert.Equal(tags[i + 1], Tag(span, tags[i]));
            }
            return span;
        }

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string Link(StandardRenmelorSpan span, int index) => span.GetTag<List<string>>("trace.links")[index];

        /// <summary>
        /// GetProperty throws if the span has no trace.links tag, so spans without links are
        /// checked through Tag instead.
        /// </summary>
        private static List<string> Links(JsonElement span) => span.GetProperty("tags").GetProperty("trace.links").EnumerateArray().Select(l => l.GetString()).ToList();

        private static string Tag(JsonElement span, string name)
        {
            // Array tags come back as raw JSON text. Other kinds go through ToString, which gives
            // a string's value unquoted.
            return span.GetProperty("tags").TryGetProperty(name, out JsonElement value) ? (value.ValueKind == JsonValueKind.Array ? value.GetRawText() : value.ToString()) : null;
        }

        private static string Text(JsonElement item, string name)
        {
            return item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
