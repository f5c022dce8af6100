/*
 * Classifies an AWS SDK operation as READ, WRITE, LIST, PERMISSION or TAGGING from the span class
 * name and the request type name. The static constructor parses an embedded JSON table once into
 * two lookups: per-service exclusions keyed by class name then operation, and regex patterns over
 * the operation name. GetOperationType strips "Request", consults the exclusions first and falls
 * back to the first matching pattern, so an exclusion overrides whatever a pattern would say.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace Renmelor.Agent.Lambda.Instrumentation.AWS
{
    public static class OperationTypeMapper
    {
        /// <summary>
        /// The outer key is a span class name such as AWS-SQS, and the inner key is an operation
        /// name without the Request part. It is filled once in the static constructor and only read
        /// afterwards.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Exclusions;

        /// <summary>
        /// Compiled from the pattern keys of the JSON; each value is the operation type returned
        /// for any operation name that its regex matches.
        /// </summary>
        private static Dictionary<Regex, string> Patterns = new Dictionary<Regex, string>();

        static OperationTypeMapper()
        {
            // The service keys must equal the ClassName values that processors put on spans, and
            // the operation keys must equal request type names minus Request, or an entry never
            // matches.
            var jsonStr = @"
            {
                'exclusions': {
                    'AWS-Lambda': {
                        'ListTags': 'READ',
                        'TagResource': 'WRITE',
                        'UntagResource': 'WRITE',
                        'EnableReplication': 'PERMISSION'
                    },
                    'AWS-S3': {
                        'HeadBucket': 'LIST',
                        'ListBucketByTags': 'READ',
                        'ListBucketMultipartUploads': 'READ',
                        'ListBucketVersions': 'READ',
                        'ListJobs': 'READ',
                        'ListMultipartUploadParts': 'READ',
                        'GetBucketTagging': 'READ',
                        'GetObjectVersionTagging': 'READ',
                        'GetObjectTagging': 'READ',
                        'GetBucketObjectLockConfiguration': 'WRITE',
                        'GetObjectLegalHold': 'WRITE',
                        'GetObjectRetention': 'WRITE',
                        'DeleteObjectTagging': 'TAGGING',
                        'DeleteObjectVersionTagging': 'TAGGING',
                        'PutBucketTagging': 'TAGGING',
                        'PutObjectTagging': 'TAGGING',
                        'PutObjectVersionTagging': 'TAGGING',
                        'AbortMultipartUpload': 'WRITE',
                        'ReplicateDelete': 'WRITE',
                        'ReplicateObject': 'WRITE',
                        'RestoreObject': 'WRITE',
                        'DeleteBucketPolicy': 'PERMISSION',
                        'ObjectOwnerOverrideToBucketOwner': 'PERMISSION',
                        'PutAccountPublicAccessBlock': 'PERMISSION',
                        'PutBucketAcl': 'PERMISSION',
                        'PutBucketPolicy': 'PERMISSION',
                        'PutBucketPublicAccessBlock': 'PERMISSION',
                        'PutObjectAcl': 'PERMISSION',
                        'PutObjectVersionAcl': 'PERMISSION'
                    },
                    'AWS-SNS': {
                        'ListPhoneNumbersOptedOut': 'READ',
                        'ListTagsForResource': 'READ',
                        'CheckIfPhoneNumberIsOptedOut': 'READ',
                        'UntagResource': 'TAGGING',
                        'ConfirmSubscription': 'WRITE',
                        'OptInPhoneNumber': 'WRITE',
                        'Subscribe': 'WRITE',
                        'Unsubscribe': 'WRITE'
                    },
                    'AWS-Athena': {
                        'BatchGetNamedQuery': 'READ',
                        'BatchGetQueryExecution': 'READ',
                        'ListTagsForResource': 'LIST',
                        'CreateWorkGroup': 'WRITE',
                        'UntagResource': 'TAGGING',
                        'TagResource': 'TAGGING',
                        'CancelQueryExecution': 'WRITE',
                        'RunQuery': 'WRITE',
                        'StartQueryExecution': 'WRITE',
                        'StopQueryExecution': 'WRITE'
                    },
                    'AWS-Kinesis': {
                        'ListTagsForStream': 'READ',
                        'SubscribeToShard': 'READ',
                        'AddTagsToStream': 'TAGGING',
                        'RemoveTagsFromStream': 'TAGGING',
                        'DecreaseStreamRetentionPeriod': 'WRITE',
                        'DeregisterStreamConsumer': 'WRITE',
                        'DisableEnhancedMonitoring': 'WRITE',
                        'EnableEnhancedMonitoring': 'WRITE',
                        'IncreaseStreamRetentionPeriod': 'WRITE',
                        'MergeShards': 'WRITE',
                        'RegisterStreamConsumer': 'WRITE',
                        'SplitShard': 'WRITE',
                        'UpdateShardCount': 'WRITE'
                    },
                    'AWS-Firehose': {
                        'DescribeDeliveryStream': 'LIST',
                        'StartDeliveryStreamEncryption': 'WRITE',
                        'StopDeliveryStreamEncryption': 'WRITE',
                        'TagDeliveryStream': 'WRITE',
                        'UntagDeliveryStream': 'WRITE'
                    },
                    'AWS-SQS': {
                        'ListDeadLetterSourceQueues': 'READ',
                        'ListQueueTags': 'READ',
                        'ReceiveMessage': 'READ',
                        'TagQueue': 'TAGGING',
                        'UntagQueue': 'TAGGING',
                        'PurgeQueue': 'WRITE',
                        'SetQueueAttributes': 'WRITE'
                    },
                    'AWS-DynamoDB': {
                        'BatchGetItem': 'READ',
                        'ConditionCheckItem': 'READ',
                        'ListStreams': 'READ',
                        'ListTagsOfResource': 'READ',
                        'Query': 'READ',
                        'Scan': 'READ',
                        'TagResource': 'TAGGING',
                        'UntagResource': 'TAGGING',
                        'BatchWriteItem': 'WRITE',
                        'PurchaseReservedCapacityOfferings': 'WRITE',
                        'RestoreTableFromBackup': 'WRITE',
                        'RestoreTableToPointInTime': 'WRITE'
                    },
                    'AWS-SES': {
                        'VerifyDomainDkim': 'READ',
                        'VerifyDomainIdentity': 'READ',
                        'VerifyEmailAddress': 'READ',
                        'VerifyEmailIdentity': 'READ',
                        'CloneReceiptRuleSet': 'WRITE',
                        'ReorderReceiptRuleSet': 'WRITE',
                        'TestRenderTemplate': 'WRITE',
                    }
                },
                'patterns': {
                    '^List.*$': 'LIST',
                    '^Get.*$': 'READ',
                    '^Create.*$': 'WRITE',
                    '^Delete.*$': 'WRITE',
                    '^Invoke.*$': 'WRITE',
                    '^Publish.*$': 'WRITE',
                    '^Put.*$': 'WRITE',
                    '^Update.*$': 'WRITE',
                    '^Describe.*$': 'READ',
                    '^Change.*$': 'WRITE',
                    '^Send.*$': 'WRITE',
                    '^.*Permission$': 'PERMISSION',
                    '^.*Tagging$': 'TAGGING',
                    '^.*Tags$': 'TAGGING',
                    '^Set.*$': 'WRITE'
                }
            }
            ";

            // Values of the untyped dictionary come back as Json.NET objects, so each section is
            // turned back into JSON text and parsed again into typed dictionaries.
            var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonStr);
            Exclusions = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(jsonObject["exclusions"].ToString());
            var patterns = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonObject["patterns"].ToString());
            foreach (KeyValuePair<string, string> item in patterns)
            {
                // Each key becomes a Regex. A malformed pattern would throw here and fail the type
                // initializer, making every later use of the mapper throw.
                Patterns.Add(new Regex(item.Key), item.Value);
            }
        }

        /// <summary>
        /// Example: class AWS-S3 with PutBucketTaggingRequest becomes PutBucketTagging, which the
        /// S3 exclusions map to TAGGING, although the ^Put.*$ pattern alone would give WRITE.
        /// ListQueuesRequest for AWS-SQS has no exclusion and matches ^List.*$, giving LIST.
        /// </summary>
        public static string GetOperationType(string className, string requestType)
        {
            // Removes the first occurrence of the seven-character word Request, not only a suffix.
            // An index of 0, for a name starting with Request, or of -1 leaves the name unchanged.
            var index = requestType.IndexOf("Request");
            if (index > 0)
            {
                requestType = requestType.Remove(index, 7);
            }

            var operationTypeFromExclusions = GetFromExclusions(className, requestType);

            // Null when neither lookup knows the operation, e.g. Scan for any class other than
            // AWS-DynamoDB.
            return operationTypeFromExclusions ?? GetFromPatterns(requestType);
        }

        private static string GetFromExclusions(string className, string requestType)
        {
            // Both checks are needed: a class absent from the table, such as the generic
            // AWSServiceRequest, or an operation absent from its service returns null so that the
            // patterns are tried.
            if (Exclusions.ContainsKey(className) && Exclusions[className].ContainsKey(requestType))
            {
                return Exclusions[className][requestType];
            }
            return null;
        }
        private static string GetFromPatterns(string requestType)
        {
            // Tries patterns in the dictionary's enumeration order and returns the first hit.
            // Order matters where two patterns can match, e.g. DescribeTags fits both ^Describe.*$
            // and ^.*Tags$.
            foreach (var pattern in Patterns.Keys)
            {
                if (pattern.IsMatch(requestType))
                {
                    return Patterns[pattern];
                }
            }
            return null;
        }
    }
}
