namespace Renmelor.Agent.Lambda.Log
{
    /// <summary>
    /// Log levels numbered as Microsoft.Extensions.Logging.LogLevel is, so the two compare.
    /// </summary>
    public enum LogLevel
    {
        TRACE = 0,
        DEBUG = 1,
        INFO = 2,
        WARN = 3,
        ERROR = 4,
        FATAL = 5,
        NONE = 6
    }
}
