using System;
using System.Collections.Generic;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Log.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Context
{
    /// <summary>
    /// State of one Lambda invocation or one ASP.NET Core request, shared by the plugins.
    /// </summary>
    class ExecutionContext
    {
        /// <summary>
        /// The LambdaContext of an invocation, or the HttpContext of a request.
        /// </summary>
        public object OriginalContext { get; set; }

        public object OriginalRequest { get; set; }

        public object OriginalResponse { get; set; }

        public Exception Error { get; set; }

        public StandardInvocation InvocationData { get; set; }

        public List<ILog> Logs { get; } = new List<ILog>();

        public StandardRenmelorSpan RootSpan { get; set; }

        public string TraceId { get; set; }

        public string TransactionId { get; set; }

        public string SpanId { get; set; }

        public bool Timeout { get; set; }

        /// <summary>
        /// The spans recorded in this invocation or request so far, the root among them.
        /// </summary>
        public List<IRenmelorSpan> Spans => new List<IRenmelorSpan>(TraceSupport.Tracer.SpanRecorder.Get());
    }
}
