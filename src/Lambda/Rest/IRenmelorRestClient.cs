/*
 * Posts requests asynchronously to endpoints under a base URL.
 */
using System;
using System.Threading.Tasks;

namespace Renmelor.Agent.Lambda.Rest
{
    interface IRenmelorRestClient
    {
        Uri BaseUrl { get; }

        Task<IRenmelorRequestResult> ExecutePostAsync(IRenmelorRestRequest renmelorRestRequest);
    }
}
