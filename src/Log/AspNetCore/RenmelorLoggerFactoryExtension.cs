/*
 * Extension overloads that register a RenmelorLoggerProvider with an ILoggerFactory and return the
 * same factory so calls can be chained. They differ only in filtering: the default admits Trace
 * and above, a minimum level admits that level and higher, and a filter delegate decides by
 * category and level.
 */
namespace Renmelor.Agent.Log.AspNetCore
{
    using Microsoft.Extensions.Logging;
    using System;

    public static class RenmelorLoggerFactoryExtension
    {
        public static ILoggerFactory AddRenmelorProvider(
            this ILoggerFactory factory,
            Func<LogLevel, object, Exception, string> formatter = null)
        {
            var provider = new RenmelorLoggerProvider(formatter);
            factory.AddProvider(provider);
            return factory;
        }

        public static ILoggerFactory AddRenmelorProvider(
            this ILoggerFactory factory,
            LogLevel minLevel)
        {
            var provider = new RenmelorLoggerProvider(minLevel, null);
            factory.AddProvider(provider);
            return factory;
        }

        public static ILoggerFactory AddRenmelorProvider(
            this ILoggerFactory factory,
            Func<string, LogLevel, bool> filter)
        {
            var provider = new RenmelorLoggerProvider(filter, null);
            factory.AddProvider(provider);
            return factory;
        }
    }
}
