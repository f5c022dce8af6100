/*
 * Provides an ILogger that formats each message and prefixes it with the chain of open scopes.
 * When the entry's level reaches the configured threshold, it is sent as a structured log to
 * LogSupport and also echoed to LambdaLogger when running on AWS. Trace, transaction and span
 * identifiers are read from LogSupport while the entry is built. Each logger reads its
 * configuration once, at construction.
 */
namespace Renmelor.Agent.Log.AspNetCore
{
    using Renmelor.Agent.Core;
    using Renmelor.Agent.Lambda.Config;
    using Renmelor.Agent.Lambda.Core;
    using Renmelor.Agent.Log.Model;
    using Amazon.Lambda.Core;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Text;

    public class RenmelorLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly Func<string, LogLevel, bool> _filter;
        private readonly Func<LogLevel, object, Exception, string> _customFormatter;
        private readonly RenmelorConfig _config;

        public RenmelorLogger(string categoryName, Func<string, LogLevel, bool> filter, Func<LogLevel, object, Exception, string> customFormatter = null)
        {
            _categoryName = categoryName;
            _filter = filter;
            _customFormatter = customFormatter;
            // Read once per logger. If this is null, Log still formats messages but reports
            // nothing.
            _config = RenmelorConfigProvider.GetRenmelorConfig();
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // A null state is rejected before it can become the innermost scope.
            if (state == null)
                throw new ArgumentNullException(nameof(state));

            return RenmelorLogScope.Push(_categoryName, state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // A null filter enables every level; otherwise the filter decides for this category
            // and level.
            return _filter == null || _filter(_categoryName, logLevel);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            if (formatter == null)
                throw new ArgumentNullException(nameof(formatter));

            var message = formatter(state, exception);

            // There is nothing to write without both text and an exception. An empty message that
            // carries an exception still goes ahead.
            if (string.IsNullOrEmpty(message) && exception == null)
            {
                return;
            }

            var scopeInfo = GetScopeInformation();

            if (exception != null)
            {
                // Example: with scopes A then B and message "x", the result is "=> A => B: x", a
                // newline, the exception text and another newline.
                message = scopeInfo + message + Environment.NewLine + exception.ToString() + Environment.NewLine;
            }
            else
            {
                message = scopeInfo + message + Environment.NewLine;
            }

            if (_config != null)
            {
                // Compares integer values. If the configured level's value is 2, Information (2)
                // and higher are reported, and Debug (1) is dropped.
                var generateRenmelorLog = (int)logLevel >= (int)_config.LogConfig.LogLevel;
                if (generateRenmelorLog)
                {
                    LogSupport.ReportLog(BuildRenmelorLog(logLevel, message));
                    if (LambdaUtils.IsRunningOnAWS())
                    {
                        // Console output happens only on AWS, and only for entries that passed the
                        // threshold.
                        LambdaLogger.Log(message);
                    }
                }
            }
        }

        private IMutableLog BuildRenmelorLog(LogLevel logLevel, string message)
        {
            // Fills a StandardLog with the application info, the formatted message, the level
            // name, the numeric level, the current time in milliseconds and the category.
            IMutableLog log = new StandardLog(MonitoringSupport.GetApplicationInfo());
            log.SetLogMessage(message);
            log.SetLogLevel(ConverRenmelorLogLevel(logLevel));
            log.SetLogLevelCode((int)logLevel);
            log.SetLogTimestamp(LambdaUtils.GetCurrentTimeinMillis());
            log.SetLogContextName(_categoryName);

            // The identifiers are read at the moment the entry is built, so they reflect whatever
            // LogSupport reports then.
            log.SetTraceId(LogSupport.GetActiveTraceId());
            log.SetTransactionId(LogSupport.GetActiveTransactionId());
            log.SetSpanId(LogSupport.GetActiveSpanId());

            return log;
        }

        private string ConverRenmelorLogLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return "TRACE";
                case LogLevel.Debug:
                    return "DEBUG";
                case LogLevel.Information:
                    return "INFO";
                case LogLevel.Warning:
                    return "WARN";
                case LogLevel.Error:
                    return "ERROR";
                case LogLevel.Critical:
                    // Critical maps to FATAL.
                    return "FATAL";
                case LogLevel.None:
                    return "NONE";
                default:
                    // Any value outside the named levels also maps to NONE.
                    return "NONE";
            }
        }

        private static string GetScopeInformation()
        {
            var scope = RenmelorLogScope.Current;
            var current = scope;
            var stringBuilder = new StringBuilder();
            while (current != null)
            {
                var scopeText = string.Format("=> {0}", current);
                // The walk goes from innermost to outermost, and each text is inserted at the
                // front, so the result reads outermost first. Example: A then B gives "=> A => B".
                stringBuilder.Insert(0, scopeText);
                current = current.Parent;
                if (current != null)
                    stringBuilder.Insert(0, " ");
            }
            // The separator is added only when at least one scope exists, so with no scopes the
            // prefix is empty.
            if (scope != null)
                stringBuilder.Append(": ");
            return stringBuilder.ToString();
        }        
    }
}
