namespace Renmelor.Agent.Core.Property
{
    /// <summary>
    /// Names of the agent's settings (see PropertyUtils for how they are read).
    /// </summary>
    public static class ConfigurationConstants
    {
        /// <summary>
        /// Each name is read from the environment with dots replaced by underscores, for example
        /// "renmelor_agent_disable". Case is kept as written, so API_KEY is read from
        /// "renmelor_agent_apiKey".
        /// </summary>
        public const string DISABLE = "renmelor.agent.disable";
        public const string DEBUG_ENABLE = "renmelor.agent.debug.enable";
        public const string API_KEY = "renmelor.agent.apiKey";
        public const string REPORT_REST_BASE_URL = "renmelor.agent.report.rest.baseUrl";

        public const string APPLICATION_NAME = "renmelor.agent.application.name";
        public const string APPLICATION_VERSION = "renmelor.agent.application.version";
        public const string APPLICATION_STAGE = "renmelor.agent.application.stage";

        /// <summary>
        /// Read as "renmelor_agent_lambda_handler", the name used in the Function example's
        /// summary.
        /// </summary>
        public const string LAMBDA_HANDLER = "renmelor.agent.lambda.handler";
        public const string LAMBDA_WARMUP_AWARE = "renmelor.agent.lambda.warmupAware";
        public const string LAMBDA_TIMEOUT_CHECK_DISABLE = "renmelor.agent.lambda.timeout.check.disable";
        /// <summary>
        /// Parsed as an integer; when unset or unparsable, RenmelorConfigProvider uses 1000.
        /// </summary>
        public const string LAMBDA_TIMEOUT_MARGIN = "renmelor.agent.lambda.timeout.margin";

        public const string LOG_LEVEL = "renmelor.agent.log.logLevel";
        public const string LOG_CONSOLE_DISABLE = "renmelor.agent.log.console.disable";

        /// <summary>
        /// RenmelorConfigProvider reads the http and aspnet settings in this group into
        /// TraceConfig.
        /// </summary>
        public const string TRACE_HTTP_TRACE_INJECTION_DISABLE = "renmelor.agent.trace.integrations.http.tracePropagation.disable";
        public const string TRACE_HTTP_BODY_MASK = "renmelor.agent.trace.integrations.http.body.mask";
        public const string TRACE_HTTP_REQUEST_BODY_MAX_SIZE = "renmelor.agent.trace.integrations.http.request.body.max.size";
        public const string TRACE_HTTP_URL_DEPTH = "renmelor.agent.trace.integrations.http.url.depth";
        public const string TRACE_HTTP_ERROR_ON_4XX_DISABLE = "renmelor.agent.trace.integrations.http.errorOn4xx.disable";
        public const string TRACE_HTTP_ERROR_ON_5XX_DISABLE = "renmelor.agent.trace.integrations.http.errorOn5xx.disable";
        public const string TRACE_ASPNET_REQUEST_SKIP = "renmelor.agent.trace.integrations.aspnet.request.skip";

        public const string KINESIS_UNMASK_RECORD = "renmelor.agent.trace.integrations.aws.kinesis.record.unmask";
        public const string LAMBDA_DISABLE_TRACE_INJECTION = "renmelor.agent.trace.integrations.aws.lambda.traceInjection.disable";
        public const string LAMBDA_MASK_PAYLOAD = "renmelor.agent.trace.integrations.aws.lambda.payload.mask";
        public const string SES_MASK_DESTINATION = "renmelor.agent.trace.integrations.aws.ses.destination.mask";
        public const string SES_MASK_MAIL = "renmelor.agent.trace.integrations.aws.ses.mail.mask";
        public const string SNS_DISABLE_TRACE_INJECTION = "renmelor.agent.trace.integrations.aws.sns.traceInjection.disable";
        public const string SNS_MASK_MESSAGE = "renmelor.agent.trace.integrations.aws.sns.message.mask";
        public const string SQS_DISABLE_TRACE_INJECTION = "renmelor.agent.trace.integrations.aws.sqs.traceInjection.disable";
        public const string SQS_MASK_MESSAGE = "renmelor.agent.trace.integrations.aws.sqs.message.mask";
        /// <summary>
        /// Unlike its neighbours, this name enables injection, so leaving it unset keeps DynamoDB
        /// injection off.
        /// </summary>
        public const string DYNAMODB_TRACE_INJECTION_ENABLE = "renmelor.agent.trace.integrations.aws.dynamodb.traceInjection.enable";
    }
}
