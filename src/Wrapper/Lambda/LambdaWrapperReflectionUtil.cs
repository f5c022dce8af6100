/*
 * Resolves the handler setting into a LambdaWrapperTypeInfo. It loads the assembly, finds the type
 * and a public method, picks the request type, and binds the serializer's generic Deserialize to
 * that type. Each failed step throws, so a wrong setting surfaces when this runs.
 */
using System;
using System.Linq;
using System.Reflection;
using Amazon.Lambda.Core;
using Amazon.Lambda.Serialization.SystemTextJson;
using Renmelor.Agent.Core.Property;

namespace Renmelor.Agent.Wrapper.Lambda
{
    /// <summary>
    /// Finds the user's handler named by the renmelor.agent.lambda.handler setting as
    /// "Assembly::Type::Method".
    /// </summary>
    static class LambdaWrapperReflectionUtil
    {
        public static LambdaWrapperTypeInfo GetHandlerTypeInfo(DefaultLambdaJsonSerializer serializer)
        {
            string handler = PropertyUtils.GetProperty(ConfigurationConstants.LAMBDA_HANDLER);
            // For example, "MyApp::MyApp.Function::Handle" gives three parts. A null setting gives
            // zero parts and fails the check below.
            string[] parts = handler == null ? new string[0] : handler.Split("::");
            if (parts.Length != 3)
            {
                throw new ArgumentException("The setting " + ConfigurationConstants.LAMBDA_HANDLER + " must name the handler as Assembly::Type::Method, not: " + handler);
            }
            // Passing true makes GetType throw when the namespace-qualified type is absent,
            // instead of returning null.
            Type type = Assembly.Load(new AssemblyName(parts[0])).GetType(parts[1], true);
            // Lookup is by name only, so an overloaded method name makes GetMethod throw
            // AmbiguousMatchException.
            MethodInfo method = type.GetMethod(parts[2], BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                ?? throw new MissingMethodException(parts[1], parts[2]);
            // The first parameter that is not ILambdaContext sets the request type. For example,
            // Handle(Order o, ILambdaContext c) gives Order, while a method taking only the
            // context gets object.
            Type requestType = method.GetParameters()
                .Select(p => p.ParameterType)
                .FirstOrDefault(t => t != typeof(ILambdaContext)) ?? typeof(object);
            return new LambdaWrapperTypeInfo
            {
                _type = type,
                _methodInfo = method,
                _requestType = requestType,
                _jsonSerializer = serializer,
                _deserializeMethod = serializer.GetType().GetMethod("Deserialize").MakeGenericMethod(requestType)
            };
        }
    }
}
