/*
 * Tags S3 SDK calls with the bucket name, object key and a READ or WRITE operation type for seven
 * request types. GetBucketName is shared by OperationName and ProcessRequest, so a known request's
 * operation name is its bucket. Every response, whatever its request type, gets its AWS request ID
 * as a trace link.
 */
using System;
using System.Collections.Generic;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.S3 {
    
    internal static class S3Tags {
        public static string BUCKET_NAME = "aws.s3.bucket.name";
        public static string OBJECT_NAME = "aws.s3.object.name";
    }

    internal class S3Processor : IAWSSDKProcessor {

        public override string ClassName {
            get { return "AWS-S3"; }
        }

        public override string DomainName {
            get { return "Storage"; }
        }

        public override string AwsServiceName {
            get { return "Amazon S3"; }
        }

        public override String NormalizedAwsServiceName {
            get { return "AWS-S3"; }
        }
        
        
        public override string OperationName(IAmazonWebServiceRequest request)
        {
            // The operation name is the bucket, not the S3 action; unrecognised requests, or a
            // null bucket, fall back to the base class.
            return GetBucketName(request) ?? base.OperationName(request);
        }
        
        private String GetBucketName(IAmazonWebServiceRequest request) {
            if (request is Amazon.S3.Model.GetObjectRequest) {
                return ((Amazon.S3.Model.GetObjectRequest) request).BucketName;
            }
            else if (request is Amazon.S3.Model.SelectObjectContentRequest) {
                // SelectObjectContentRequest exposes its bucket as Bucket rather than BucketName.
                return ((Amazon.S3.Model.SelectObjectContentRequest) request).Bucket;
            }
            else if (request is Amazon.S3.Model.PutObjectRequest) {
                return ((Amazon.S3.Model.PutObjectRequest) request).BucketName;
            }
            else if (request is Amazon.S3.Model.InitiateMultipartUploadRequest) {
                return ((Amazon.S3.Model.InitiateMultipartUploadRequest) request).BucketName;
            }
            else if (request is Amazon.S3.Model.UploadPartRequest) {
                return ((Amazon.S3.Model.UploadPartRequest) request).BucketName;
            }
            else if (request is Amazon.S3.Model.DeleteObjectRequest) {
                return ((Amazon.S3.Model.DeleteObjectRequest) request).BucketName;
            }
            else if (request is Amazon.S3.Model.DeleteObjectsRequest) {
                return ((Amazon.S3.Model.DeleteObjectsRequest) request).BucketName;
            }
            return null;
        }

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span) {
            String bucketName = GetBucketName(request);
            // Unrecognised request types get no bucket tag.
            if (bucketName != null) {
                span.SetTag(S3Tags.BUCKET_NAME, bucketName);
            }

            // Get and Select are reads; put, multipart initiation, part upload and both deletes
            // count as writes.
            if (request is Amazon.S3.Model.GetObjectRequest) {
                span.SetTag(CommonTags.OPERATION_TYPE, "READ");
                span.SetTag(S3Tags.OBJECT_NAME, ((Amazon.S3.Model.GetObjectRequest) request).Key);
            }
            else if (request is Amazon.S3.Model.SelectObjectContentRequest) {
                span.SetTag(CommonTags.OPERATION_TYPE, "READ");
                span.SetTag(S3Tags.OBJECT_NAME, ((Amazon.S3.Model.SelectObjectContentRequest) request).Key);
            }
            else if (request is Amazon.S3.Model.PutObjectRequest) {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                span.SetTag(S3Tags.OBJECT_NAME, ((Amazon.S3.Model.PutObjectRequest) request).Key);
            }
            else if (request is Amazon.S3.Model.InitiateMultipartUploadRequest) {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                span.SetTag(S3Tags.OBJECT_NAME, ((Amazon.S3.Model.InitiateMultipartUploadRequest) request).Key);
            }
            else if (request is Amazon.S3.Model.UploadPartRequest) {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                span.SetTag(S3Tags.OBJECT_NAME, ((Amazon.S3.Model.UploadPartRequest) request).Key);
            }
            else if (request is Amazon.S3.Model.DeleteObjectRequest) {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                span.SetTag(S3Tags.OBJECT_NAME, ((Amazon.S3.Model.DeleteObjectRequest) request).Key);
            }
            else if (request is Amazon.S3.Model.DeleteObjectsRequest) {
                // DeleteObjects carries a list of keys, so no single object name is tagged.
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
            }
        } 

        public override void ProcessResponse(IRequest request, Amazon.Runtime.AmazonWebServiceResponse response,
            IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
            // Unlike the request side, this runs for every S3 response, so untagged request types
            // still get a trace link.
            string requestId = response.ResponseMetadata.RequestId;
            List<string> traceLinks = new List<string>();
            traceLinks.Add(requestId);
            span.SetTag(CommonTags.TRACE_LINKS, traceLinks);
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }

    }
}
