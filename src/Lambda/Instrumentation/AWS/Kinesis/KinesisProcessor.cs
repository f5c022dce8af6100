/*
 * Records Kinesis SDK calls on a span. On the request side it tags the operation type, and for
 * PutRecord and PutRecords it also tags the stream name and, when unmasked, the raw record bytes.
 * On the response side it turns each returned shard ID and sequence number into a trace link.
 * GenerateTraceLink reads the stream-name tag back from the span, so links only appear when
 * ProcessRequest already tagged the same span with a non-empty stream name. Errors leave the span
 * untouched.
 */
using System;
using System.Collections.Generic;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.Kinesis {
    
    public static class KinesisTags {
        public static String STREAM_NAME = "aws.kinesis.stream.name";
        public static String RECORD = "aws.kinesis.record";
        public static String RECORDS = "aws.kinesis.records";
    }
    
    internal class KinesisProcessor : IAWSSDKProcessor {

        /// <summary>
        /// Read once when the processor is created and false by default, so record bodies stay out
        /// of spans unless the property enables them.
        /// </summary>
        private bool UNMASK_RECORD = PropertyUtils.GetBoolProperty(ConfigurationConstants.KINESIS_UNMASK_RECORD, false);

        public override String ClassName {
            get { return "AWS-Kinesis"; }
        }

        public override String DomainName {
            get { return "Stream"; }
        }

        public override String AwsServiceName {
            get { return "AmazonKinesis"; }
        }

        public override String NormalizedAwsServiceName {
            get { return "AWS-Kinesis"; }
        }
        
        
        public override string OperationName(IAmazonWebServiceRequest request)
        {
            // For requests other than PutRecord and PutRecords, or when the stream name is null,
            // the base class chooses the operation name.
            return GetStreamName(request) ?? base.OperationName(request);
        }
        
        private String GetStreamName(IAmazonWebServiceRequest request) {
            if (request is Amazon.Kinesis.Model.PutRecordRequest) {
                return ((Amazon.Kinesis.Model.PutRecordRequest) request).StreamName;
            }
            else if (request is Amazon.Kinesis.Model.PutRecordsRequest) {
                return ((Amazon.Kinesis.Model.PutRecordsRequest) request).StreamName;
            }
            return null;
        }

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span) {
            // GetRecords is tagged only as a READ, with no stream name.
            if (request is Amazon.Kinesis.Model.GetRecordsRequest) {
                span.SetTag(CommonTags.OPERATION_TYPE, "READ");
            }
            else if (request is Amazon.Kinesis.Model.PutRecordRequest) {
                span.SetTag(KinesisTags.STREAM_NAME, GetStreamName(request));
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                if (this.UNMASK_RECORD) {
                    // Data is the SDK's MemoryStream, and ToArray copies its whole contents
                    // whatever the stream position.
                    span.SetTag(KinesisTags.RECORD, ((Amazon.Kinesis.Model.PutRecordRequest) request).Data.ToArray());
                }
            }
            else if (request is Amazon.Kinesis.Model.PutRecordsRequest) {
                span.SetTag(KinesisTags.STREAM_NAME, GetStreamName(request));
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                if (this.UNMASK_RECORD) {
                    List<Amazon.Kinesis.Model.PutRecordsRequestEntry> entries = ((Amazon.Kinesis.Model.PutRecordsRequest) request).Records;
                    // The list is pre-sized to the entry count and keeps one byte array per entry,
                    // in request order.
                    List<Byte[]> bodies = new List<Byte[]>(entries.Count);
                    foreach (Amazon.Kinesis.Model.PutRecordsRequestEntry entry in entries) {
                        bodies.Add(entry.Data.ToArray());
                    }
                    span.SetTag(KinesisTags.RECORDS, bodies);
                }
            }
        }

        public override void ProcessResponse(IRequest generatedRequest, Amazon.Runtime.AmazonWebServiceResponse response,
            IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
            if (response is Amazon.Kinesis.Model.PutRecordResponse)
            {
                Amazon.Kinesis.Model.PutRecordResponse putRecordResponse = response as Amazon.Kinesis.Model.PutRecordResponse;
                // The endpoint host supplies the region, for example
                // "kinesis.us-east-1.amazonaws.com".
                String link = GenerateTraceLink(span, generatedRequest.Endpoint.Host, putRecordResponse.ShardId, putRecordResponse.SequenceNumber);
                if (!String.IsNullOrEmpty(link)) {
                    // The trace-links tag is set only when a link could be built, for example not
                    // when the stream-name tag is missing.
                    span.SetTag(CommonTags.TRACE_LINKS, new List<string>(1){link});
                }
            }
            else if (response is Amazon.Kinesis.Model.PutRecordsResponse) {
                Amazon.Kinesis.Model.PutRecordsResponse putRecordsResponse = response as Amazon.Kinesis.Model.PutRecordsResponse;
                var links = new List<string>();
                List<Amazon.Kinesis.Model.PutRecordsResultEntry> entries = putRecordsResponse.Records;
                foreach (Amazon.Kinesis.Model.PutRecordsResultEntry entry in entries) {
                    var link = GenerateTraceLink(span, generatedRequest.Endpoint.Host, entry.ShardId, entry.SequenceNumber);
                    // Entries that yield no link are skipped, so the list can be shorter than the
                    // response records.
                    if (link != null) {
                        links.Add(link);    
                    }
                }

                if (links.Count > 0) {
                    span.SetTag(CommonTags.TRACE_LINKS, links);
                }
                
            }
        }

        /// <summary>
        /// Takes the region as the text between the first and second dots of the host. For
        /// "kinesis.us-east-1.amazonaws.com", first=7 and second=17, so Substring(8, 9) gives
        /// "us-east-1" and the link becomes
        /// "us-east-1:&lt;stream&gt;:&lt;shardId&gt;:&lt;sequenceNumber&gt;". It returns null when
        /// the host has fewer than two dots, starts with a dot, or the span has no stream name.
        /// </summary>
        private string GenerateTraceLink(StandardRenmelorSpan span, string endpoint, string shardId, string sequenceNumber) {
            int first = endpoint.IndexOf(".");
            // With no dot, first is -1 and this search also finds nothing; the first > 0 check
            // rejects that case.
            int second = endpoint.IndexOf(".", first + 1);
            if (first > 0 && second > 0) {
                var region = endpoint.Substring(first + 1, second - first - 1);
                var streamName = span.GetTag<string>(KinesisTags.STREAM_NAME);
                if (String.IsNullOrEmpty(streamName)) {
                    return null;
                }

                return region + ":" + streamName + ":" + shardId + ":" + sequenceNumber;
            }

            return null;
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }

    }
}
