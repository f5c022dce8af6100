using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Instrumentation.AWS.DynamoDB;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.DynamoDB
{
    /// <summary>
    /// Tags DynamoDB calls as database spans (table, statement, READ/WRITE) and writes the SAVE and
    /// DELETE trace links that the DynamoDB trigger reads back from the table's stream records.
    /// </summary>
    internal class DynamoDBProcessor : IAWSSDKProcessor
    {
        private const string DB_TYPE = "aws-dynamodb";

        /// <summary>
        /// Placeholders that carry the span id attribute into an update expression.
        /// </summary>
        private const string SPAN_ID_NAME_PLACEHOLDER = "#renmelorSpanId";
        private const string SPAN_ID_VALUE_PLACEHOLDER = ":renmelorSpanId";

        /// <summary>
        /// The SET keyword of an update expression; placeholders (#set, :set) and nested paths are
        /// not keywords.
        /// </summary>
        private static readonly Regex SET_CLAUSE = new Regex(@"(?<![#:.\w])SET\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// When on, written items carry the span id (attribute RenmelorSpanContextKeys.SPAN_ID_KEY)
        /// and the links are "SAVE:"/"DELETE:" + span id; off by default, and then the links are
        /// hashes of the written attributes. Read once per processor instance.
        /// </summary>
        private bool TRACE_INJECTION_ENABLE = PropertyUtils.GetBoolProperty(ConfigurationConstants.DYNAMODB_TRACE_INJECTION_ENABLE, false);

        public override string ClassName
        {
            get { return "AWS-DynamoDB"; }
        }

        public override string DomainName
        {
            get { return "DB"; }
        }

        public override string AwsServiceName
        {
            get { return "AmazonDynamoDBv2"; }
        }

        public override string NormalizedAwsServiceName
        {
            get { return "AWS-DynamoDB"; }
        }

        public override string OperationName(IAmazonWebServiceRequest request)
        {
            // The span is named after the table; calls on no table or on several fall back to the
            // request name, e.g. "ListTables".
            return GetTableName(request) ?? base.OperationName(request);
        }

        private static string GetTableName(IAmazonWebServiceRequest request)
        {
            switch (request)
            {
                case GetItemRequest r:
                    return r.TableName;
                case PutItemRequest r:
                    return r.TableName;
                case UpdateItemRequest r:
                    return r.TableName;
                case DeleteItemRequest r:
                    return r.TableName;
                case QueryRequest r:
                    return r.TableName;
                case ScanRequest r:
                    return r.TableName;
                case BatchGetItemRequest r:
                    return SingleTableName(r.RequestItems?.Keys);
                case BatchWriteItemRequest r:
                    return SingleTableName(r.RequestItems?.Keys);
                case CreateTableRequest r:
                    return r.TableName;
                case DescribeTableRequest r:
                    return r.TableName;
                case UpdateTableRequest r:
                    return r.TableName;
                case DeleteTableRequest r:
                    return r.TableName;
                case DescribeTimeToLiveRequest r:
                    return r.TableName;
                case UpdateTimeToLiveRequest r:
                    return r.TableName;
                default:
                    return null;
            }
        }

        private static string SingleTableName(ICollection<string> tableNames)
        {
            if (tableNames != null && tableNames.Count == 1)
            {
                foreach (string tableName in tableNames)
                {
                    return tableName;
                }
            }
            return null;
        }

        private static string GetStatementType(IAmazonWebServiceRequest request)
        {
            if (request is GetItemRequest || request is QueryRequest || request is ScanRequest || request is BatchGetItemRequest)
            {
                return "READ";
            }
            if (request is PutItemRequest || request is UpdateItemRequest || request is DeleteItemRequest || request is BatchWriteItemRequest)
            {
                return "WRITE";
            }
            return null;
        }

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span)
        {
            string tableName = GetTableName(request);
            if (tableName != null)
            {
                span.SetTag(DBTags.DB_INSTANCE, tableName);
            }
            span.SetTag(DBTags.DB_TYPE, DB_TYPE);
            span.SetTag(DBTags.DB_STATEMENT, base.OperationName(request));

            string statementType = GetStatementType(request);
            if (statementType != null)
            {
                span.SetTag(DBTags.DB_STATEMENT_TYPE, statementType);
                span.SetTag(CommonTags.OPERATION_TYPE, statementType);
            }

            if (TRACE_INJECTION_ENABLE)
            {
                string spanId = span.GetSpanId();
                if (!String.IsNullOrEmpty(spanId))
                {
                    InjectSpanId(request, spanId);
                }
            }
        }

        /// <summary>
        /// Writes the span id into the items the request saves, so their stream records carry it.
        /// A delete with no return values asks for the old item, whose span id (if any) is what
        /// the REMOVE record shows.
        /// </summary>
        private void InjectSpanId(IAmazonWebServiceRequest request, string spanId)
        {
            if (request is PutItemRequest putItemRequest)
            {
                if (putItemRequest.Item != null)
                {
                    putItemRequest.Item[RenmelorSpanContextKeys.SPAN_ID_KEY] = new AttributeValue { S = spanId };
                }
            }
            else if (request is UpdateItemRequest updateItemRequest)
            {
                InjectSpanId(updateItemRequest, spanId);
            }
            else if (request is BatchWriteItemRequest batchWriteItemRequest && batchWriteItemRequest.RequestItems != null)
            {
                foreach (List<WriteRequest> writeRequests in batchWriteItemRequest.RequestItems.Values)
                {
                    foreach (WriteRequest writeRequest in writeRequests)
                    {
                        if (writeRequest?.PutRequest?.Item != null)
                        {
                            writeRequest.PutRequest.Item[RenmelorSpanContextKeys.SPAN_ID_KEY] = new AttributeValue { S = spanId };
                        }
                    }
                }
            }
            else if (request is DeleteItemRequest deleteItemRequest)
            {
                if (deleteItemRequest.ReturnValues == null)
                {
                    deleteItemRequest.ReturnValues = ReturnValue.ALL_OLD;
                }
            }
        }

        /// <summary>
        /// An update in the legacy form (AttributeUpdates/Expected) gets one more PUT action; any
        /// other update gets "#renmelorSpanId = :renmelorSpanId" in its SET clause, since the two
        /// forms cannot be mixed in one request.
        /// </summary>
        private static void InjectSpanId(UpdateItemRequest request, string spanId)
        {
            bool legacy = String.IsNullOrWhiteSpace(request.UpdateExpression)
                && ((request.AttributeUpdates != null && request.AttributeUpdates.Count > 0)
                    || (request.Expected != null && request.Expected.Count > 0));
            if (legacy)
            {
                request.AttributeUpdates[RenmelorSpanContextKeys.SPAN_ID_KEY] = new AttributeValueUpdate
                {
                    Action = AttributeAction.PUT,
                    Value = new AttributeValue { S = spanId }
                };
                return;
            }

            string assignment = SPAN_ID_NAME_PLACEHOLDER + " = " + SPAN_ID_VALUE_PLACEHOLDER;
            string expression = request.UpdateExpression;
            if (String.IsNullOrWhiteSpace(expression))
            {
                request.UpdateExpression = "SET " + assignment;
            }
            else
            {
                Match setKeyword = SET_CLAUSE.Match(expression);
                request.UpdateExpression = setKeyword.Success
                    ? expression.Insert(setKeyword.Index + setKeyword.Length, " " + assignment + ",")
                    : "SET " + assignment + " " + expression;
            }
            if (request.ExpressionAttributeNames == null)
            {
                request.ExpressionAttributeNames = new Dictionary<string, string>();
            }
            if (request.ExpressionAttributeValues == null)
            {
                request.ExpressionAttributeValues = new Dictionary<string, AttributeValue>();
            }
            request.ExpressionAttributeNames[SPAN_ID_NAME_PLACEHOLDER] = RenmelorSpanContextKeys.SPAN_ID_KEY;
            request.ExpressionAttributeValues[SPAN_ID_VALUE_PLACEHOLDER] = new AttributeValue { S = spanId };
        }

        public override void ProcessResponse(IRequest generatedRequest, AmazonWebServiceResponse response, IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
            AmazonWebServiceRequest request = generatedRequest?.OriginalRequest;
            if (request == null)
            {
                return;
            }

            // Same window as the trigger's: the write is stamped with its whole second, and
            // links are added for the seconds before and after it.
            long timeInSeconds = LambdaUtils.GetCurrentTimeinMillis() / 1000;
            string region = GetRegion(generatedRequest);
            var links = new List<string>();

            if (request is PutItemRequest putItemRequest)
            {
                AddSaveLinks(links, region, putItemRequest.TableName, timeInSeconds, putItemRequest.Item);
            }
            else if (request is UpdateItemRequest updateItemRequest)
            {
                string spanId = GetUpdatedSpanId(updateItemRequest, response as UpdateItemResponse);
                if (spanId != null)
                {
                    AddLink(links, "SAVE:" + spanId);
                }
                else
                {
                    AddHashedLinks(links, region, updateItemRequest.TableName, timeInSeconds, "SAVE", updateItemRequest.Key);
                }
            }
            else if (request is DeleteItemRequest deleteItemRequest)
            {
                Dictionary<string, AttributeValue> oldItem = (response as DeleteItemResponse)?.Attributes;
                string spanId = GetSpanId(oldItem);
                if (spanId != null)
                {
                    AddLink(links, "DELETE:" + spanId);
                }
                else
                {
                    AddHashedLinks(links, region, deleteItemRequest.TableName, timeInSeconds, "DELETE", deleteItemRequest.Key);
                }
            }
            else if (request is BatchWriteItemRequest batchWriteItemRequest && batchWriteItemRequest.RequestItems != null)
            {
                foreach (KeyValuePair<string, List<WriteRequest>> tableRequests in batchWriteItemRequest.RequestItems)
                {
                    foreach (WriteRequest writeRequest in tableRequests.Value)
                    {
                        if (writeRequest?.PutRequest != null)
                        {
                            AddSaveLinks(links, region, tableRequests.Key, timeInSeconds, writeRequest.PutRequest.Item);
                        }
                        else if (writeRequest?.DeleteRequest != null)
                        {
                            AddHashedLinks(links, region, tableRequests.Key, timeInSeconds, "DELETE", writeRequest.DeleteRequest.Key);
                        }
                    }
                }
            }

            if (links.Count > 0)
            {
                span.SetTag(CommonTags.TRACE_LINKS, links);
            }
        }

        /// <summary>
        /// Mirrors the trigger's INSERT/MODIFY branch: an item that carries a span id links by it,
        /// any other item by the hash of all its attributes (the record's new image).
        /// </summary>
        private static void AddSaveLinks(List<string> links, string region, string tableName, long timeInSeconds, Dictionary<string, AttributeValue> item)
        {
            string spanId = GetSpanId(item);
            if (spanId != null)
            {
                AddLink(links, "SAVE:" + spanId);
            }
            else
            {
                AddHashedLinks(links, region, tableName, timeInSeconds, "SAVE", item);
            }
        }

        /// <summary>
        /// The span id an update leaves in the item: the one this update sets, or the one in the
        /// whole new item when the caller asked for ALL_NEW; null when neither is known.
        /// </summary>
        private static string GetUpdatedSpanId(UpdateItemRequest request, UpdateItemResponse response)
        {
            if (request.AttributeUpdates != null
                && request.AttributeUpdates.TryGetValue(RenmelorSpanContextKeys.SPAN_ID_KEY, out AttributeValueUpdate update)
                && update?.Value?.S != null
                && (update.Action == null || update.Action == AttributeAction.PUT))
            {
                return update.Value.S;
            }
            if (request.ExpressionAttributeValues != null
                && request.ExpressionAttributeValues.TryGetValue(SPAN_ID_VALUE_PLACEHOLDER, out AttributeValue injected)
                && injected?.S != null)
            {
                return injected.S;
            }
            if (response != null && ReturnValue.ALL_NEW.Equals(request.ReturnValues))
            {
                return GetSpanId(response.Attributes);
            }
            return null;
        }

        private static string GetSpanId(Dictionary<string, AttributeValue> item)
        {
            if (item != null && item.TryGetValue(RenmelorSpanContextKeys.SPAN_ID_KEY, out AttributeValue spanIdAttribute) && spanIdAttribute != null)
            {
                // Like the trigger, only the string form is read.
                return spanIdAttribute.S ?? "";
            }
            return null;
        }

        /// <summary>
        /// region:table:seconds:operation:md5(attributes) for the second of the write and the
        /// seconds before and after it, in the trigger's order. No attributes, no links.
        /// </summary>
        private static void AddHashedLinks(List<string> links, string region, string tableName, long timeInSeconds, string operationType, Dictionary<string, AttributeValue> attributes)
        {
            if (attributes == null || attributes.Count == 0)
            {
                return;
            }
            string hash = IOUtils.CalculateMD5Hash(DynamoDBUtils.AttributesToString(attributes));
            if (hash == null)
            {
                return;
            }
            AddLink(links, region + ":" + tableName + ":" + timeInSeconds + ":" + operationType + ":" + hash);
            AddLink(links, region + ":" + tableName + ":" + (timeInSeconds - 1) + ":" + operationType + ":" + hash);
            AddLink(links, region + ":" + tableName + ":" + (timeInSeconds + 1) + ":" + operationType + ":" + hash);
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }
    }
}
