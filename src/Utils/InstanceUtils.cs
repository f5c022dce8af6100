using System;
using System.Collections.Generic;
using System.Reflection;
using Renmelor.Agent.Core.Logging;

namespace Renmelor.Agent.Utils
{
    public static class InstanceUtils
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(InstanceUtils));

        /// <summary>
        /// Creates an instance of the type as a T: through a constructor taking the config
        /// (IDictionary&lt;string, object&gt;) if the type has one, else through its parameterless
        /// constructor. Returns default(T) (null for an interface) when the type is null, abstract,
        /// not a T, has neither constructor, or its constructor throws; the failure is logged.
        /// </summary>
        public static T TryCreateInstance<T>(Type type, IDictionary<string, object> config)
        {
            if (type == null)
            {
                return default(T);
            }
            try
            {
                if (type.IsAbstract || type.IsInterface || !typeof(T).IsAssignableFrom(type))
                {
                    logger.LogError("<Instance> " + type.FullName + " cannot be created as " + typeof(T).FullName);
                    return default(T);
                }

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (ConstructorInfo constructor in type.GetConstructors(flags))
                {
                    ParameterInfo[] parameters = constructor.GetParameters();
                    if (parameters.Length == 1 && TakesConfig(parameters[0].ParameterType, config))
                    {
                        return (T)constructor.Invoke(new object[] { config });
                    }
                }

                ConstructorInfo defaultConstructor = type.GetConstructor(flags, null, Type.EmptyTypes, null);
                if (defaultConstructor != null)
                {
                    return (T)defaultConstructor.Invoke(null);
                }
                if (type.IsValueType)
                {
                    return (T)Activator.CreateInstance(type);
                }

                logger.LogError("<Instance> " + type.FullName + " has neither a config nor a parameterless constructor");
            }
            catch (Exception e)
            {
                Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                logger.LogError(cause, "<Instance> Could not create " + type.FullName);
            }
            return default(T);
        }

        private static bool TakesConfig(Type parameterType, IDictionary<string, object> config)
        {
            if (parameterType == typeof(IDictionary<string, object>))
            {
                return true;
            }
            return config != null && parameterType != typeof(object) && parameterType.IsAssignableFrom(config.GetType());
        }
    }
}
