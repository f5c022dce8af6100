/*
 * Records Firehose PutRecord and PutRecordBatch calls as WRITE spans named after their delivery
 * stream, and after each such call returns adds trace links that a receiving Firehose trigger can
 * match. ProcessRequest sets the stream tag before the call; ProcessResponse takes the original
 * request from the generated one, hashes every record's data and sets the links as one list tag.
 * Any other Firehose request keeps the base operation name and gets neither tags nor links, and
 * errors add nothing.
 */
using System;
using System.Collections.Generic;
using Amazon.KinesisFirehose.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.Firehose
{
    public static class FirehoseTags
    {
        public static string DELIVERY_STREAM_NAME = "aws.firehose.stream.name";
    }

    /// <summary>
    /// Tags Firehose puts with the delivery stream and links each record the way the Firehose
    /// trigger links what it receives: region:stream:seconds:md5(base64 of the record data).
    /// </summary>
    internal class FirehoseProcessor : IAWSSDKProcessor
    {

        public override string ClassName
        {
            get { return "AWS-Firehose"; }
        }

        public override string DomainName
        {
            get { return "Stream"; }
        }

        public override string AwsServiceName
        {
            get { return "AmazonKinesisFirehose"; }
        }

        public override string NormalizedAwsServiceName
        {
            get { return "AWS-Firehose"; }
        }

        public override string OperationName(IAmazonWebServiceRequest request)
        {
            // Puts are named after their delivery stream; any other request, or a put whose stream
            // name is null, falls back to the base name.
            return GetDeliveryStreamName(request) ?? base.OperationName(request);
        }

        private static string GetDeliveryStreamName(IAmazonWebServiceRequest request)
        {
            if (request is PutRecordRequest putRecordRequest)
            {
                return putRecordRequest.DeliveryStreamName;
            }
            if (request is PutRecordBatchRequest putRecordBatchRequest)
            {
                return putRecordBatchRequest.DeliveryStreamName;
            }
            return null;
        }

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span)
        {
            if (request is PutRecordRequest || request is PutRecordBatchRequest)
            {
                span.SetTag(FirehoseTags.DELIVERY_STREAM_NAME, GetDeliveryStreamName(request));
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
            }
        }

        public override void ProcessResponse(IRequest generatedRequest, AmazonWebServiceResponse response, IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
            AmazonWebServiceRequest request = generatedRequest?.OriginalRequest;
            string streamName = GetDeliveryStreamName(request);
            if (String.IsNullOrEmpty(streamName))
            {
                // Stops when there is no original request, the request is not a put, or the stream
                // name is null or empty, so no link is built without a stream to put in it.
                return;
            }

            var records = new List<Record>();
            if (request is PutRecordRequest putRecordRequest)
            {
                // A single put's record may be null; the loop below skips it.
                records.Add(putRecordRequest.Record);
            }
            else if (request is PutRecordBatchRequest putRecordBatchRequest && putRecordBatchRequest.Records != null)
            {
                records.AddRange(putRecordBatchRequest.Records);
            }

            string region = GetRegion(generatedRequest);
            // The trigger stamps a record with the whole second of its arrival and also links the
            // seconds before and after it; the writer uses the second the put returned in.
            long timeInSeconds = LambdaUtils.GetCurrentTimeinMillis() / 1000;
            // Room for three links per record: the second of the response and the one on each side
            // of it.
            var links = new List<string>(records.Count * 3);
            foreach (Record record in records)
            {
                if (record?.Data == null)
                {
                    continue;
                }
                // The trigger hashes the record's data as the event carries it, base64 text.
                string dataMd5Hash = IOUtils.CalculateMD5Hash(Convert.ToBase64String(record.Data.ToArray()));
                // Example: at 12345678 ms the second is 12345, so a record gets links for seconds
                // 12345, 12344 and 12346, each ending in the same hash.
                AddLink(links, region + ":" + streamName + ":" + timeInSeconds + ":" + dataMd5Hash);
                AddLink(links, region + ":" + streamName + ":" + (timeInSeconds - 1) + ":" + dataMd5Hash);
                AddLink(links, region + ":" + streamName + ":" + (timeInSeconds + 1) + ":" + dataMd5Hash);
            }

            if (links.Count > 0)
            {
                // Set only when at least one record had non-null data, so a put whose records all
                // lack data leaves the tag unset.
                span.SetTag(CommonTags.TRACE_LINKS, links);
            }
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }
    }
}
