using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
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
        /// <summary>
        /// Region-like host label, e.g. "us-east-1" in "firehose.us-east-1.amazonaws.com".
        /// </summary>
        private static readonly Regex REGION_LABEL = new Regex(@"^[a-z]{2}(-[a-z]+)+-\d+$", RegexOptions.CultureInvariant);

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
                return;
            }

            var records = new List<Record>();
            if (request is PutRecordRequest putRecordRequest)
            {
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
            var links = new List<string>(records.Count * 3);
            foreach (Record record in records)
            {
                if (record?.Data == null)
                {
                    continue;
                }
                // The trigger hashes the record's data as the event carries it, base64 text.
                string dataMd5Hash = IOUtils.CalculateMD5Hash(Convert.ToBase64String(record.Data.ToArray()));
                AddLink(links, region + ":" + streamName + ":" + timeInSeconds + ":" + dataMd5Hash);
                AddLink(links, region + ":" + streamName + ":" + (timeInSeconds - 1) + ":" + dataMd5Hash);
                AddLink(links, region + ":" + streamName + ":" + (timeInSeconds + 1) + ":" + dataMd5Hash);
            }

            if (links.Count > 0)
            {
                span.SetTag(CommonTags.TRACE_LINKS, links);
            }
        }

        private static void AddLink(List<string> links, string link)
        {
            if (!links.Contains(link))
            {
                links.Add(link);
            }
        }

        /// <summary>
        /// The region label of an AWS endpoint host; for any other endpoint (a local one such as
        /// 127.0.0.1) the region the request was signed for, then AWS_REGION / AWS_DEFAULT_REGION.
        /// </summary>
        private static string GetRegion(IRequest request)
        {
            string host = request.Endpoint?.Host;
            if (!String.IsNullOrEmpty(host))
            {
                foreach (string label in host.Split('.'))
                {
                    if (REGION_LABEL.IsMatch(label))
                    {
                        return label;
                    }
                }
            }
            if (!String.IsNullOrEmpty(request.DeterminedSigningRegion))
            {
                return request.DeterminedSigningRegion;
            }
            if (!String.IsNullOrEmpty(request.AuthenticationRegion))
            {
                return request.AuthenticationRegion;
            }
            if (request.AlternateEndpoint != null)
            {
                return request.AlternateEndpoint.SystemName;
            }
            string region = Environment.GetEnvironmentVariable("AWS_REGION");
            return String.IsNullOrEmpty(region) ? Environment.GetEnvironmentVariable("AWS_DEFAULT_REGION") : region;
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }
    }
}
