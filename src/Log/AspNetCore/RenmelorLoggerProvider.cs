/*
 * Creates a RenmelorLogger for each requested category and gives every logger this provider's
 * filter and formatter. The constructors chain together. With no filter argument, the minimum is
 * Trace. A minimum level is turned into a filter delegate by CreateLogLevelFilter.
 */
namespace Renmelor.Agent.Log.AspNetCore
{
    using Microsoft.Extensions.Logging;
    using System;

    public class RenmelorLoggerProvider : ILoggerProvider
    {
        private readonly Func<LogLevel, object, Exception, string> _customFormatter;
        private Func<string, LogLevel, bool> _filter;

        public RenmelorLoggerProvider(Func<LogLevel, object, Exception, string> formatter = null)
            : this(LogLevel.Trace, formatter)
        { }

        public RenmelorLoggerProvider(LogLevel minLevel, Func<LogLevel, object, Exception, string> formatter = null)
            : this(CreateLogLevelFilter(minLevel), formatter)
        { }

        public RenmelorLoggerProvider(Func<string, LogLevel, bool> filter, Func<LogLevel, object, Exception, string> formatter = null)
        {
            _filter = filter;
            _customFormatter = formatter;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new RenmelorLogger(categoryName, _filter, _customFormatter);
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public static Func<string, LogLevel, bool> CreateLogLevelFilter(LogLevel minLevel)
        {
            // The category is ignored. For example, minLevel Warning (3) admits Warning and every
            // higher value.
            return (category, logLevel) => logLevel >= minLevel;
        }
    }
}
