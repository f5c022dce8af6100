/*
 * Connects tracing to invocation records. One method appends incoming trace links to the current
 * flow's list. The other folds spans into per-resource summaries of count, duration and errors.
 */
using System.Collections.Generic;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Core
{
    public static class InvocationTraceHelper
    {
        /// <summary>
        /// A null list adds nothing.
        /// </summary>
        public static void AddIncomingTraceLinks(List<string> traceLinks)
        {
            if (traceLinks != null)
            {
                // Appends to InvocationSupport's live list, so duplicates are kept and the links
                // appear in later reads on the same flow.
                InvocationSupport.getIncomingTraceLinks().AddRange(traceLinks);
            }
        }

        /// <summary>
        /// Groups the spans that call out (those with a topology vertex tag, so not the root) by
        /// class, operation name and operation type.
        /// </summary>
        public static List<Resource> GetResources(List<IRenmelorSpan> spans)
        {
            var resources = new Dictionary<string, Resource>();
            foreach (IRenmelorSpan span in spans)
            {
                // Only a tag holding boolean true passes; a missing tag, false, or the string
                // "true" skips the span.
                if (!(span.GetTag<object>(CommonTags.TOPOLOGY_VERTEX) is bool vertex) || !vertex)
                {
                    continue;
                }
                string operation = span.GetTag<object>(CommonTags.OPERATION_TYPE)?.ToString();
                // A null operation type adds an empty part, so spans with no type and spans with
                // an empty type share one resource, which keeps the first span's value.
                string key = span.GetClassName() + "\n" + span.GetOperationName() + "\n" + operation;
                Resource resource;
                if (!resources.TryGetValue(key, out resource))
                {
                    resource = new Resource
                    {
                        resourceType = span.GetClassName(),
                        resourceName = span.GetOperationName(),
                        resourceOperation = operation
                    };
                    resources[key] = resource;
                }
                resource.resourceCount++;
                resource.resourceDuration += span.GetDuration();
                // Counts are per span, but kinds are stored once each: three matching spans, two
                // of them erroneous with kind "Timeout", give count 3, error count 2 and one
                // listed kind.
                if (span.GetTag<object>("error") is bool error && error)
                {
                    resource.resourceErrorCount++;
                    string kind = span.GetTag<string>("error.kind");
                    if (kind != null && !resource.resourceErrors.Contains(kind))
                    {
                        resource.resourceErrors.Add(kind);
                    }
                }
            }
            return new List<Resource>(resources.Values);
        }
    }
}
