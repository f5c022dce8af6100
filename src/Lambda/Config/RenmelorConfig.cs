/*
 * Plain holders for the agent's settings, grouped into log, metric and trace sections. Each
 * section object is created up front so nested values can be read without null checks, while every
 * Sampler stays null until the application sets it.
 */
using Renmelor.Agent.Lambda.Log;
using Renmelor.Agent.Lambda.Sample;

namespace Renmelor.Agent.Lambda.Config
{
    /// <summary>
    /// The agent's configuration, read from the settings by RenmelorConfigProvider. The samplers
    /// are not settings: they are set on this object by the application.
    /// </summary>
    public class RenmelorConfig
    {
        public string ApiKey { get; set; }
        public string ReportRestBaseUrl { get; set; }
        public bool DisableTimeoutCheck { get; set; }
        public bool WarmupAware { get; set; }
        /// <summary>
        /// Nullable here, but the provider always fills it and uses 1000 when the property is unset
        /// or unparsable.
        /// </summary>
        public int? TimeoutMargin { get; set; }
        public LogConfig LogConfig { get; set; } = new LogConfig();
        public MetricConfig MetricConfig { get; set; } = new MetricConfig();
        public TraceConfig TraceConfig { get; set; } = new TraceConfig();
    }

    public class LogConfig
    {
        public bool DisableConsoleLog { get; set; }
        /// <summary>
        /// INFO unless the provider parses another level.
        /// </summary>
        public LogLevel LogLevel { get; set; } = LogLevel.INFO;
        public Sampler Sampler { get; set; }
    }

    public class MetricConfig
    {
        public Sampler Sampler { get; set; }
    }

    public class TraceConfig
    {
        public Sampler Sampler { get; set; }
        public bool SkipRequest { get; set; }
        public bool HttpSpanContextInjectionDisable { get; set; }
        public bool HttpMaskRequestBody { get; set; }
        /// <summary>
        /// This is 0 on a bare instance, but the provider fills in 1024 when the property is unset.
        /// </summary>
        public int HttpRequestBodyMaxSize { get; set; }
        public int UrlDepth { get; set; }
        public bool HttpSetErrorFor4xxResponseCodeDisable { get; set; }
        public bool HttpSetErrorFor5xxResponseCodeDisable { get; set; }
    }
}
