/*
 * Holds an HTTP response together with its body already read as text; a null response throws
 * ArgumentNullException.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;

namespace Renmelor.Agent.Lambda.Rest
{
    public class RenmelorRequestResult : IRenmelorRequestResult
    {
        public RenmelorRequestResult(HttpResponseMessage response, string originalContent)
        {
            if (response == null)
                throw new ArgumentNullException(nameof(response));

            Body = originalContent;
            StatusCode = response.StatusCode;

            Response = response;
        }

        public string Body { get; protected set; } = null;
        public HttpStatusCode StatusCode { get; protected set; }
        public HttpContent OriginalContent => Response?.Content;
        public HttpResponseMessage Response
        {
            get;
            private set;
        }

        //implement interface
        HttpStatusCode IRenmelorRequestResult.StatusCode => Response.StatusCode;
    }
}
