/*
 * Hooks that run around a handler call, with typed request and response. Through IOrdered, the
 * plugins can be ordered.
 */
using System;
using Renmelor.Agent.Core;

namespace Renmelor.Agent.Lambda.Core
{
    interface ILambdaHandlerPlugin<Req, Res> : IOrdered
    {
        void OnBeforeInvocation(LambdaContext context, Req request);

        void OnTimeout(LambdaContext context);

        void OnException(LambdaContext context, Exception e);

        void OnAfterInvocation(LambdaContext context, Res response);
    }
}
