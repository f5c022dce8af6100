/*
 * Builds the configuration once from environment-backed properties and applies a default for
 * anything unset or unparsable. It hands that same instance to every caller of GetRenmelorConfig.
 * Build runs lazily on the first call, and the Lazy default mode makes concurrent first calls
 * share a single build. Environment changes made after that call are never seen. Samplers and the
 * metric section are left as RenmelorConfig creates them, for the application to set on the shared
 * object.
 */
using System;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Log;

namespace Renmelor.Agent.Lambda.Config
{
    /// <summary>
    /// Builds the configuration from the settings once, on first use; every caller then shares
    /// that one object.
    /// </summary>
    public static class RenmelorConfigProvider
    {
        /// <summary>
        /// Used when the report base URL property is unset or blank.
        /// </summary>
        public static readonly string DEFAULT_REPORT_REST_BASE_URL = "https://collector.monitoring.example/";

        /// <summary>
        /// If Build throws, Lazy caches that exception and rethrows it on every later
        /// GetRenmelorConfig call.
        /// </summary>
        private static readonly Lazy<RenmelorConfig> config = new Lazy<RenmelorConfig>(Build);

        public static RenmelorConfig GetRenmelorConfig()
        {
            return config.Value;
        }

        private static RenmelorConfig Build()
        {
            LogLevel logLevel;
            // Matching ignores case, and a null or unknown name keeps INFO. Enum.TryParse also
            // accepts numeric text, so "7" yields the value 7 even if no level is defined for it.
            if (!Enum.TryParse(PropertyUtils.GetProperty(ConfigurationConstants.LOG_LEVEL), true, out logLevel))
            {
                logLevel = LogLevel.INFO;
            }
            // The MetricConfig and all Sampler properties are not set here, so they keep the
            // defaults from RenmelorConfig: an empty MetricConfig and null samplers.
            return new RenmelorConfig
            {
                ApiKey = PropertyUtils.GetProperty(ConfigurationConstants.API_KEY),
                ReportRestBaseUrl = PropertyUtils.GetProperty(ConfigurationConstants.REPORT_REST_BASE_URL) ?? DEFAULT_REPORT_REST_BASE_URL,
                DisableTimeoutCheck = PropertyUtils.GetBoolProperty(ConfigurationConstants.LAMBDA_TIMEOUT_CHECK_DISABLE, false),
                WarmupAware = PropertyUtils.GetBoolProperty(ConfigurationConstants.LAMBDA_WARMUP_AWARE, false),
                TimeoutMargin = PropertyUtils.GetIntegerProperty(ConfigurationConstants.LAMBDA_TIMEOUT_MARGIN) ?? 1000,
                LogConfig = new LogConfig
                {
                    DisableConsoleLog = PropertyUtils.GetBoolProperty(ConfigurationConstants.LOG_CONSOLE_DISABLE, false),
                    LogLevel = logLevel
                },
                TraceConfig = new TraceConfig
                {
                    SkipRequest = PropertyUtils.GetBoolProperty(ConfigurationConstants.TRACE_ASPNET_REQUEST_SKIP, false),
                    HttpSpanContextInjectionDisable = PropertyUtils.GetBoolProperty(ConfigurationConstants.TRACE_HTTP_TRACE_INJECTION_DISABLE, false),
                    HttpMaskRequestBody = PropertyUtils.GetBoolProperty(ConfigurationConstants.TRACE_HTTP_BODY_MASK, false),
                    HttpRequestBodyMaxSize = PropertyUtils.GetIntegerProperty(ConfigurationConstants.TRACE_HTTP_REQUEST_BODY_MAX_SIZE) ?? 1024,
                    UrlDepth = PropertyUtils.GetIntegerProperty(ConfigurationConstants.TRACE_HTTP_URL_DEPTH) ?? 1,
                    HttpSetErrorFor4xxResponseCodeDisable = PropertyUtils.GetBoolProperty(ConfigurationConstants.TRACE_HTTP_ERROR_ON_4XX_DISABLE, false),
                    HttpSetErrorFor5xxResponseCodeDisable = PropertyUtils.GetBoolProperty(ConfigurationConstants.TRACE_HTTP_ERROR_ON_5XX_DISABLE, false)
                }
            };
        }
    }
}
