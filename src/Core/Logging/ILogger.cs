using System;

namespace Renmelor.Agent.Core.Logging
{
    /// <summary>
    /// The agent's own diagnostic log, kept apart from the application's logs.
    /// </summary>
    public interface ILogger
    {
        void LogDebug(string message);

        void LogDebug(string message, string arg);

        void LogError(string message);

        void LogError(string message, Exception e);

        void LogError(Exception e, string message);
    }
}
