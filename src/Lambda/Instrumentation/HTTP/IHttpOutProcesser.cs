/*
 * Handles an outgoing HTTP exchange: first the request, then its response or an exception, each
 * matched by a span id.
 */
using System;
using System.Net.Http;

namespace Renmelor.Agent.Lambda.Instrumentation.HTTP
{
    interface IHttpOutProcesser
    {
        string ProcessRequest(HttpRequestMessage message);

        void ProcessResponse(HttpResponseMessage message, string spanId);

        void ProcessError(Exception exception, string spanId);
    }
}
