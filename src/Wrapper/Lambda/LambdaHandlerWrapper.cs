using System;
using System.Collections.Concurrent;
using System.Reflection;
using Amazon.Lambda.Core;

namespace Renmelor.Agent.Wrapper.Lambda
{
    /// <summary>
    /// Calls the user's handler by reflection, so its exceptions arrive as
    /// TargetInvocationException. One instance of a handler type serves the whole process, as the
    /// Lambda runtime keeps it.
    /// </summary>
    class LambdaHandlerWrapper
    {
        private static readonly ConcurrentDictionary<Type, object> handlerInstances = new ConcurrentDictionary<Type, object>();

        private readonly LambdaWrapperTypeInfo typeInfo;

        public LambdaHandlerWrapper(LambdaWrapperTypeInfo typeInfo)
        {
            this.typeInfo = typeInfo;
        }

        public object DoHandleRequest(object request, ILambdaContext lambdaContext)
        {
            MethodInfo method = typeInfo._methodInfo;
            object instance = method.IsStatic ? null : handlerInstances.GetOrAdd(typeInfo._type, t => Activator.CreateInstance(t));
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                args[i] = parameters[i].ParameterType == typeof(ILambdaContext) ? lambdaContext : request;
            }
            return method.Invoke(instance, args);
        }
    }
}
