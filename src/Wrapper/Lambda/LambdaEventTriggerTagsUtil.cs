/*
 * Tags a Lambda invocation span with the source that triggered it. The object-typed entry checks
 * the request's runtime type and hands it to the matching overload. Each overload sets trigger
 * domain, class and operation-name tags on the span and repeats them through
 * InvocationSupport.SetAgentTag. Most overloads also collect incoming trace-link strings for
 * InvocationTraceHelper.AddIncomingTraceLinks. These links are built from record identifiers, from
 * span IDs stored in DynamoDB images, or from payload hashes paired with second-level timestamps.
 * The object-typed entry catches every exception, so a malformed event can never fail the handler
 * through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.Lambda.APIGatewayEvents;
using Amazon.Lambda.CloudWatchEvents;
using Amazon.Lambda.CloudWatchEvents.ScheduledEvents;
using Amazon.Lambda.CloudWatchLogsEvents;
using Amazon.Lambda.Core;
using Amazon.Lambda.DynamoDBEvents;
using Amazon.Lambda.KinesisEvents;
using Amazon.Lambda.KinesisFirehoseEvents;
using Amazon.Lambda.SNSEvents;
using Amazon.Lambda.SQSEvents;
using Amazon.Runtime;
using Amazon.S3.Util;
using Newtonsoft.Json.Linq;
using Renmelor.Agent.Core;
using Renmelor.Agent.Instrumentation.AWS.DynamoDB;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Trace.Codec;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Wrapper.Lambda
{
    /// <summary>
    /// Holds only static methods and keeps no state of its own; all results go to the span, the
    /// agent tags and the invocation's trace-link list.
    /// </summary>
    internal class LambdaEventTriggerTagsUtil
    {

        /// <summary>
        /// A null request matches none of the `is` checks and falls to the final else branch. That
        /// branch adds the default links and reads the client context. The span context and Lambda
        /// context are passed unchanged to whichever overload handles the request.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, object request)
        {
            try
            {
                if (request is KinesisEvent)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (KinesisEvent)request);
                }
                else if (request is KinesisFirehoseEvent)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (KinesisFirehoseEvent)request);
                }
                else if (request is DynamoDBEvent)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (DynamoDBEvent)request);
                }
                else if (request is SNSEvent)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (SNSEvent)request);
                }
                else if (request is SQSEvent)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (SQSEvent)request);
                }
                else if (request is S3EventNotification)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (S3EventNotification)request);
                }
                else if (request is ScheduledEvent)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (ScheduledEvent)request);
                }
                else if (request is CloudWatchLogsEvent)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (CloudWatchLogsEvent)request);
                }
                else if (request is APIGatewayProxyRequest)
                {
                    InjectTriggerTags(span, propagatedSpanContext, context, (APIGatewayProxyRequest)request);
                }
                else if (request is APIGatewayCustomAuthorizerRequest)
                {
                    // The default links (request ID and X-Ray root) are added before the
                    // authorizer overload runs, because that overload adds no trace links of its
                    // own.
                    AddDefaultIncomingTraceLinks(context);
                    InjectTriggerTags(span, propagatedSpanContext, context, (APIGatewayCustomAuthorizerRequest)request);
                }
                else
                {
                    // Covers unrecognised request types and a null request. In this case trigger
                    // information can only come from the custom values the caller placed in the
                    // Lambda client context.
                    AddDefaultIncomingTraceLinks(context);
                    // Inject TriggerTags using ClientContext
                    InjectTriggerTagsFromContext(span, context);
                }

            }
            catch (Exception)
            {
                // Ignore it
            }
        }

        /// <summary>
        /// Does nothing unless both ClientContext and its Custom dictionary are present. The domain
        /// and class tags are always written once the dictionary exists, even when their keys are
        /// missing. The operation-name tag is written only when a value is present.
        /// </summary>
        public static void InjectTriggerTagsFromContext(StandardRenmelorSpan span, LambdaContext context)
        {
            if (context.ClientContext != null && context.ClientContext.Custom != null)
            {
                IDictionary<string, string> custom = context.ClientContext.Custom;
                string domainName;
                // When the key is absent, TryGetValue leaves domainName null, so the tag below is
                // set with a null value rather than skipped.
                custom.TryGetValue(RenmelorSpanContextKeys.TRIGGER_DOMAIN_NAME_TAG, out domainName);
                span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, domainName);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, domainName);

                string className;
                custom.TryGetValue(RenmelorSpanContextKeys.TRIGGER_CLASS_NAME_TAG, out className);
                span.SetTag(CommonTags.TRIGGER_CLASS_NAME, className);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, className);

                string operationName;
                custom.TryGetValue(RenmelorSpanContextKeys.TRIGGER_OPERATION_NAME_TAG, out operationName);
                if (!string.IsNullOrEmpty(operationName))
                {
                    // Wrapped in a one-element array because operation names are always a
                    // collection, matching the sets and lists the other overloads use.
                    string[] operationNames = { operationName };
                    span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, operationNames);
                    InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, operationNames);
                }
            }
        }

        /// <summary>
        /// Every record's stream is collected into one set of operation names, so a batch from two
        /// streams yields two names. Each record also contributes a region:stream:eventId trace
        /// link.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, KinesisEvent request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "Stream");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-Kinesis");

            HashSet<string> streamNames = new HashSet<string>();
            var records = request.Records;
            // Capacity is one link per record, or zero when Records is null.
            List<string> traceLinks = new List<string>(records != null ? records.Count : 0);
            try
            {
                if (records != null)
                {
                    foreach (var record in records)
                    {
                        string eventSource = record.EventSourceARN;
                        // This is a break, not a continue: the first record with no source ARN
                        // stops the loop. Names and links gathered from earlier records are still
                        // applied below.
                        if (String.IsNullOrEmpty(eventSource))
                        {
                            break;
                        }
                        // Takes everything after the first '/'. For example,
                        // "arn:aws:kinesis:us-east-1:123:stream/orders" gives "orders". If the ARN
                        // has no '/', IndexOf returns -1 and the whole ARN is kept.
                        string streamName = eventSource.Substring(eventSource.IndexOf('/') + 1);
                        if (!String.IsNullOrEmpty(streamName))
                        {
                            streamNames.Add(streamName);
                        }
                        String traceLink = record.AwsRegion + ":" + streamName + ":" + record.EventId;
                        if (!String.IsNullOrEmpty(traceLink))
                        {
                            traceLinks.Add(traceLink);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore exception
            }

            // The operation-name tag is written only when at least one stream name was found. The
            // domain and class agent tags that follow are written in every case.
            if (streamNames.Count > 0)
            {
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, streamNames);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, streamNames);
            }
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "Stream");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-Kinesis");

            // AddIncomingTraceLinks is called only when at least one link was built.
            if (traceLinks.Count > 0)
            {
                InvocationTraceHelper.AddIncomingTraceLinks(traceLinks);
            }
        }

        /// <summary>
        /// A Firehose event names a single delivery stream, so at most one operation name is
        /// produced. Each record, however, yields three hash-based trace links.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, KinesisFirehoseEvent request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "Stream");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-Firehose");

            // Stays null when there are no records, and in that case null is what gets passed to
            // AddIncomingTraceLinks at the end.
            List<string> traceLinks = null;

            try
            {
                if (request.Records != null && request.Records.Count > 0)
                {
                    string deliveryStreamArn = request.DeliveryStreamArn;
                    // Same first-'/' rule as Kinesis. It is computed once per event, since every
                    // record shares the event's delivery stream ARN.
                    string streamName = deliveryStreamArn.Substring(deliveryStreamArn.IndexOf('/') + 1);
                    if (!String.IsNullOrEmpty(streamName))
                    {
                        HashSet<string> streamNames = new HashSet<string>(new List<string> { streamName });
                        span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, streamNames);
                        InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, streamNames);
                    }

                    // Three links per record: the arrival second, the second before it and the
                    // second after it.
                    traceLinks = new List<string>(request.Records.Count * 3);
                    foreach (KinesisFirehoseEvent.FirehoseRecord record in request.Records)
                    {
                        // The value is treated as epoch milliseconds. For example, 1700000000500
                        // becomes 1700000000 seconds, producing links for ...999, ...000 and
                        // ...001.
                        long timestamp = record.ApproximateArrivalEpoch;
                        // The hash is taken over the record's Base64EncodedData value as the event
                        // carries it, and forms the last segment of each link.
                        String dataMd5Hash = IOUtils.CalculateMD5Hash(record.Base64EncodedData);

                        // Primitive way to make trace-links queryable regardless of timestamps
                        // by generating trace-links for arrival-timestamp-1s and arrival-timestamp+1s
                        long arrivalEpochInSecs = timestamp / 1000;
                        long arrivalEpochInSecsMinus1 = arrivalEpochInSecs - 1;
                        long arrivalEpochInSecsPlus1 = arrivalEpochInSecs + 1;

                        // Link format is region:stream:epochSecond:hash. A link built elsewhere
                        // from the same data within one second of this arrival time can then match
                        // one of the three variants.
                        traceLinks.Add(request.Region + ":" + streamName + ":" + arrivalEpochInSecs + ":" + dataMd5Hash);
                        traceLinks.Add(request.Region + ":" + streamName + ":" + arrivalEpochInSecsMinus1 + ":" + dataMd5Hash);
                        traceLinks.Add(request.Region + ":" + streamName + ":" + arrivalEpochInSecsPlus1 + ":" + dataMd5Hash);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore exception
            }

            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "Stream");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-Firehose");

            InvocationTraceHelper.AddIncomingTraceLinks(traceLinks);
        }

        /// <summary>
        /// For each change record, the table name is collected. A trace link is then taken from a
        /// stored span ID when the changed item carries one. Otherwise the record falls back to
        /// hash links over its keys and image, stamped with its creation time.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, DynamoDBEvent request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "DB");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-DynamoDB");
            List<string> traceLinks = null;
            HashSet<string> tableNames = new HashSet<string>();
            try
            {
                if (request.Records != null && request.Records.Count > 0)
                {
                    // Capacity of three per record covers the common case. INSERT and MODIFY
                    // fallbacks can add up to six per record, and the list grows as needed.
                    traceLinks = new List<string>(3 * request.Records.Count);
                    foreach (var record in request.Records)
                    {
                        string eventSourceArn = record.EventSourceArn;
                        // The table name is the text between the first and second '/'. For
                        // example, "arn:aws:dynamodb:us-east-1:123:table/Orders/stream/x" gives
                        // "Orders". Without a second '/', the computed length is negative and
                        // Substring throws. The catch below then ends the loop but keeps what was
                        // collected so far.
                        int firstSlash = eventSourceArn.IndexOf('/');
                        int secondSlash = eventSourceArn.IndexOf('/', firstSlash + 1);
                        string tableName = eventSourceArn.Substring(firstSlash + 1, secondSlash - firstSlash - 1);
                        if (!String.IsNullOrEmpty(tableName))
                        {
                            tableNames.Add(tableName);
                        }
                        var dynamodb = record.Dynamodb;

                        string eventName = record.EventName;
                        // Records whether a stored span ID produced a link. Only records without
                        // one get the hash-based fallback.
                        var traceLinkAdded = false;
                        // We are return back the saved span id only if it is modified by Renmelor
                        if ("INSERT".Equals(eventName, StringComparison.InvariantCultureIgnoreCase)
                                || "MODIFY".Equals(eventName, StringComparison.InvariantCultureIgnoreCase))
                        {

                            // For writes, the span ID is read from the item as written. The
                            // attribute's S member holds its string value.
                            Dictionary<string, Amazon.DynamoDBv2.Model.AttributeValue> newImage = dynamodb.NewImage;
                            if (newImage != null && newImage.ContainsKey(RenmelorSpanContextKeys.SPAN_ID_KEY))
                            {
                                Amazon.DynamoDBv2.Model.AttributeValue spanIdAttribute = newImage[RenmelorSpanContextKeys.SPAN_ID_KEY];
                                if (spanIdAttribute != null)
                                {
                                    string spanId = spanIdAttribute.S;
                                    // The "SAVE:" prefix keeps write links distinct from the
                                    // "DELETE:" links created for removals.
                                    traceLinks.Add("SAVE:" + spanId);
                                    traceLinkAdded = true;
                                }
                            }

                        }
                        else
                        {
                            // For removals the new image is absent, so the span ID is read from
                            // the item as it was before deletion.
                            if ("REMOVE".Equals(eventName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Dictionary<string, Amazon.DynamoDBv2.Model.AttributeValue> oldImage = dynamodb.OldImage;
                                if (oldImage != null && oldImage.ContainsKey(RenmelorSpanContextKeys.SPAN_ID_KEY))
                                {
                                    Amazon.DynamoDBv2.Model.AttributeValue spanIdAttribute = oldImage[RenmelorSpanContextKeys.SPAN_ID_KEY];
                                    if (spanIdAttribute != null)
                                    {
                                        string spanId = spanIdAttribute.S;
                                        traceLinks.Add("DELETE:" + spanId);
                                        traceLinkAdded = true;
                                    }
                                }
                            }
                        }

                        // Event names other than INSERT, MODIFY and REMOVE add no fallback links.
                        // A write adds two groups of three (keys, then new image), while a removal
                        // adds one group over the keys.
                        if (!traceLinkAdded)
                        {
                            DateTime creationTime = dynamodb.ApproximateCreationDateTime;

                            // Primitive way to make trace-links queryable regardless of timestamps
                            // by generating trace-links for creation-timestamp-1s and creation-timestamp+1s
                            if ("INSERT".Equals(eventName, StringComparison.InvariantCultureIgnoreCase)
                                || "MODIFY".Equals(eventName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                AddDynamoDBTraceLinks(traceLinks, record.AwsRegion, tableName, creationTime, "SAVE", dynamodb.Keys);
                                AddDynamoDBTraceLinks(traceLinks, record.AwsRegion, tableName, creationTime, "SAVE", dynamodb.NewImage);
                            }
                            else
                            {
                                if ("REMOVE".Equals(eventName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    AddDynamoDBTraceLinks(traceLinks, record.AwsRegion, tableName, creationTime, "DELETE", dynamodb.Keys);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Ignore it
            }

            // The table tag is written only when a name was extracted. The domain and class agent
            // tags follow unconditionally.
            if (tableNames.Count > 0)
            {
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, tableNames);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, tableNames);
            }

            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "DB");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-DynamoDB");

            // traceLinks is null here when the event had no records.
            InvocationTraceHelper.AddIncomingTraceLinks(traceLinks);
        }

        /// <summary>
        /// Adds nothing when the attribute map is null or empty, or when hashing returns null.
        /// Otherwise it adds three links of the form region:table:second:operation:hash, for the
        /// creation second and one second either side.
        /// </summary>
        private static void AddDynamoDBTraceLinks(List<string> traceLinks, string region, string tableName, DateTime time, string operationType, Dictionary<string, Amazon.DynamoDBv2.Model.AttributeValue> attributes)
        {
            if (attributes != null && attributes.Count > 0)
            {
                // The attributes are first turned into one string by DynamoDBUtils, so the hash
                // covers the whole key or image map, not any single attribute.
                var attributesMd5Hash = IOUtils.CalculateMD5Hash(DynamoDBUtils.AttributesToString(attributes));
                if (attributesMd5Hash != null)
                {
                    long timeInMillis = LambdaUtils.GetTimestampinMillis(time);

                    // Integer division truncates to whole seconds. For example, 1700000000999 ms
                    // becomes 1700000000, so the links cover ...999, ...000 and ...001.
                    long timestampInSeconds = timeInMillis / 1000;
                    long timestampInSecondsMinus1 = (timestampInSeconds - 1);
                    long timestampInSecondsPlus1 = (timestampInSeconds + 1);

                    traceLinks.Add(region + ":" + tableName + ":" + timestampInSeconds + ":" + operationType + ":" + attributesMd5Hash);
                    traceLinks.Add(region + ":" + tableName + ":" + timestampInSecondsMinus1 + ":" + operationType + ":" + attributesMd5Hash);
                    traceLinks.Add(region + ":" + tableName + ":" + timestampInSecondsPlus1 + ":" + operationType + ":" + attributesMd5Hash);
                }

            }
        }

        /// <summary>
        /// Collects the distinct topic names of all records as operation names, and each non-empty
        /// SNS message ID as a trace link.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, SNSEvent request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "Messaging");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-SNS");

            List<string> traceLinks = null;
            HashSet<string> topicNames = new HashSet<string>();
            try
            {
                if (request.Records != null && request.Records.Count > 0)
                {
                    traceLinks = new List<string>(request.Records.Count);
                    foreach (var record in request.Records)
                    {
                        // Topic Name
                        string topicArn = record.Sns.TopicArn;
                        // The topic name is the text after the last ':'. For example,
                        // "arn:aws:sns:us-east-1:123:alerts" gives "alerts".
                        string topicName = topicArn.Substring(topicArn.LastIndexOf(':') + 1);
                        if (!String.IsNullOrEmpty(topicName))
                        {
                            topicNames.Add(topicName);
                        }

                        // TraceLink (MessageId)
                        if (!String.IsNullOrEmpty(record.Sns.MessageId))
                        {
                            traceLinks.Add(record.Sns.MessageId);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore exception
            }

            // The topic tag is written only when at least one name was found. The domain and class
            // agent tags follow unconditionally.
            if (topicNames.Count > 0)
            {
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, topicNames);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, topicNames);
            }
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "Messaging");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-SNS");

            // The null check is needed because traceLinks is only created when records exist.
            if (traceLinks != null && traceLinks.Count > 0)
            {
                InvocationTraceHelper.AddIncomingTraceLinks(traceLinks);
            }
        }

        /// <summary>
        /// Same shape as the SNS overload. Queue names come from each record's source ARN, and each
        /// message ID becomes a trace link.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, SQSEvent request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "Messaging");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-SQS");

            List<string> traceLinks = null;
            HashSet<string> queueNames = new HashSet<string>();
            try
            {
                if (request.Records != null && request.Records.Count > 0)
                {
                    traceLinks = new List<string>(request.Records.Count);
                    foreach (var record in request.Records)
                    {
                        // Queue Name
                        string eventSourceArn = record.EventSourceArn;
                        // The queue name is the text after the last ':'. For example,
                        // "arn:aws:sqs:us-east-1:123:jobs" gives "jobs".
                        string queueName = eventSourceArn.Substring(eventSourceArn.LastIndexOf(':') + 1);
                        if (!String.IsNullOrEmpty(queueName))
                        {
                            queueNames.Add(queueName);
                        }

                        // TraceLink (MessageId)
                        if (!String.IsNullOrEmpty(record.MessageId))
                        {
                            traceLinks.Add(record.MessageId);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignore exception
            }

            if (queueNames.Count > 0)
            {
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, queueNames);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, queueNames);
            }
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "Messaging");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-SQS");

            if (traceLinks != null && traceLinks.Count > 0)
            {
                InvocationTraceHelper.AddIncomingTraceLinks(traceLinks);
            }
        }

        /// <summary>
        /// Bucket names become operation names, and each record's x-amz-request-id from
        /// ResponseElements becomes a trace link.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, S3EventNotification request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "Storage");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-S3");

            List<string> traceLinks = null;
            HashSet<string> bucketNames = new HashSet<string>();
            try
            {
                if (request.Records != null && request.Records.Count > 0)
                {
                    traceLinks = new List<string>(request.Records.Count);
                    foreach (var record in request.Records)
                    {
                        // If S3, Bucket or ResponseElements is null, the property chain throws.
                        // The catch below then stops the loop but keeps everything gathered up to
                        // that record.
                        if (!String.IsNullOrEmpty(record.S3.Bucket.Name))
                        {
                            bucketNames.Add(record.S3.Bucket.Name);
                        }
                        if (!String.IsNullOrEmpty(record.ResponseElements.XAmzRequestId))
                        {
                            traceLinks.Add(record.ResponseElements.XAmzRequestId);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignore exception
            }

            if (bucketNames.Count > 0)
            {
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, bucketNames);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, bucketNames);
            }
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "Storage");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-S3");

            if (traceLinks != null && traceLinks.Count > 0)
            {
                InvocationTraceHelper.AddIncomingTraceLinks(traceLinks);
            }
        }

        /// <summary>
        /// Rule names taken from the event's resource ARNs become operation names. This overload
        /// adds no trace links.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, ScheduledEvent request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "Schedule");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-CloudWatch-Schedule");
            HashSet<string> ruleNames = new HashSet<string>();
            try
            {
                if (request.Resources != null && request.Resources.Count > 0)
                {
                    String ruleName = null;
                    foreach (var resource in request.Resources)
                    {
                        // The rule name is everything after the first '/'. For example,
                        // "arn:aws:events:us-east-1:123:rule/nightly" gives "nightly".
                        ruleName = resource.Substring(resource.IndexOf('/') + 1);
                        if (!String.IsNullOrEmpty(ruleName))
                        {
                            ruleNames.Add(ruleName);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignore exception
            }

            if (ruleNames.Count > 0)
            {
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, ruleNames);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, ruleNames);
            }
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "Schedule");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-CloudWatch-Schedule");
        }

        /// <summary>
        /// Uses the log group named in the decoded payload as the single operation name. No trace
        /// links are added.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, CloudWatchLogsEvent request)
        {
            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "Log");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-CloudWatch-Log");

            // Decoding happens outside the try, so a failure here propagates to the caller. The
            // object-typed entry catches it there.
            string logEvent = request.Awslogs.DecodeData();
            try
            {
                // If parsing fails, control jumps to the catch and the domain and class agent tags
                // below are never set. Only the two span tags above remain.
                var jsonData = JObject.Parse(logEvent);
                var logGroup = jsonData["logGroup"];
                List<string> logGroups = new List<string>();
                if (logGroup != null)
                {
                    string logGroupStr = logGroup.Value<string>();
                    if (!String.IsNullOrEmpty(logGroupStr))
                    {
                        logGroups.Add(logGroupStr);
                        span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, logGroups);
                        InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, logGroups);
                    }
                }
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "Log");
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-CloudWatch-Log");
            }
            catch (Exception)
            {
                //ignore exception
            }

        }

        /// <summary>
        /// The resource template becomes the operation name. The span ID from the propagated
        /// context, when present, becomes the only incoming trace link.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, APIGatewayProxyRequest request)
        {

            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "API");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-APIGateway");

            string resource = request.Resource;
            if (!string.IsNullOrEmpty(resource))
            {
                List<string> resources = new List<string> { resource };
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, resources);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, resources);
            }

            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "API");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-APIGateway");

            // The context is null when the caller found no propagated span, and in that case no
            // trace link is added.
            if (propagatedSpanContext != null)
            {
                string parentSpanId = propagatedSpanContext.SpanId;
                // Add spanId as IncomingTraceLink
                if (!string.IsNullOrEmpty(parentSpanId))
                {
                    InvocationTraceHelper.AddIncomingTraceLinks(new List<string>(1) { parentSpanId });
                }
            }

        }

        /// <summary>
        /// Derives the resource path from the method ARN and uses it as the single operation name.
        /// Trace links are left to the dispatcher, which adds the defaults before calling here.
        /// </summary>
        public static void InjectTriggerTags(StandardRenmelorSpan span, StandardRenmelorSpanContext propagatedSpanContext, LambdaContext context, APIGatewayCustomAuthorizerRequest request)
        {

            span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "API");
            span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-APIGateway");
            List<string> operationNames = new List<string>();

            try
            {
                string apiGatewayArn = request.MethodArn;
                //Example usage plan ARN for custom authorization
                //(arn:aws:execute-api:<regionId>:<accountId>:<apiId>/<stage>/<method>/<resourcePath>)
                int lastPartStartIndex = apiGatewayArn.IndexOf("/");
                // For example, with "arn:aws:execute-api:us-east-1:123:abc/prod/GET/users/42",
                // this keeps "prod/GET/users/42", and the split gives ["prod","GET","users","42"].
                string lastPart = apiGatewayArn.Substring(lastPartStartIndex + 1);
                string[] lastPartList = lastPart.Split('/');

                var sb = new System.Text.StringBuilder(32);
                sb.Append("/");
                // Starts at index 2 to skip the stage and the method. The example gives
                // "/users/42". With fewer than three parts, only "/" is produced.
                for (int i = 2; i < lastPartList.Length; ++i)
                {
                    if (i > 2)
                    {
                        sb.Append("/");
                    }
                    sb.Append(lastPartList[i]);
                }
                operationNames.Add(sb.ToString());
            }
            catch (Exception)
            {
                // Ignore Exception
            }

            // The list is empty only when parsing threw, for example on a null MethodArn.
            if (operationNames.Count > 0)
            {
                span.SetTag(CommonTags.TRIGGER_OPERATION_NAMES, operationNames);
                InvocationSupport.SetAgentTag(CommonTags.TRIGGER_OPERATION_NAMES, operationNames);
            }

            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, "API");
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-APIGateway");
        }

        /// <summary>
        /// The Lambda request ID is always the first link. The X-Ray root trace ID is added after
        /// it only when the environment supplies one.
        /// </summary>
        public static void AddDefaultIncomingTraceLinks(LambdaContext lambdaContext)
        {
            var incomingTraceLinkNames = new List<string>(2) { lambdaContext.AwsRequestId };
            string xrayTraceId = GetTraceIdFromEnvironmentVariable();
            if (xrayTraceId != null)
            {
                incomingTraceLinkNames.Add(xrayTraceId);
            }
            InvocationTraceHelper.AddIncomingTraceLinks(incomingTraceLinkNames);
        }

        /// <summary>
        /// The variable holds ';'-separated key=value pairs. For example,
        /// "Root=1-aaa-bbb;Parent=ccc;Sampled=1" returns "1-aaa-bbb".
        /// </summary>
        private static string GetTraceIdFromEnvironmentVariable()
        {
            string xrayTraceId = Environment.GetEnvironmentVariable("_X_AMZN_TRACE_ID");
            if (xrayTraceId != null)
            {
                foreach (var segment in xrayTraceId.Split(';'))
                {
                    var keyValuePair = segment.Split('=');
                    // The key match is case-sensitive. A segment that does not split into exactly
                    // two parts is skipped. Null is returned when the variable is unset or has no
                    // Root entry.
                    if (keyValuePair.Length == 2 && "Root".Equals(keyValuePair[0]))
                    {
                        return keyValuePair[1];
                    }
                }
            }

            return null;
        }
    }
}
