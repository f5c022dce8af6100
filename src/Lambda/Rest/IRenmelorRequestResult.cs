/*
 * The body and status code returned by a REST call.
 */
using System.Net;

namespace Renmelor.Agent.Lambda.Rest
{
    interface IRenmelorRequestResult
    {
        string Body { get; }
        HttpStatusCode StatusCode { get; }
    }
}
