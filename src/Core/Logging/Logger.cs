using System;
using System.IO;
using Renmelor.Agent.Core.Property;

namespace Renmelor.Agent.Core.Logging
{
    /// <summary>
    /// Writes the agent's messages to the process's real standard error, so the console capture
    /// never reports them as the application's logs. Debug messages appear only when
    /// renmelor.agent.debug.enable is set.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// This opens the process's standard error stream directly instead of using Console.Error,
        /// so console redirection does not catch these lines. Synchronized keeps lines from
        /// different threads from mixing. AutoFlush sends each line out at once.
        /// </summary>
        private static readonly TextWriter output = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });

        public static ILogger GetLogger(Type type)
        {
            return new AgentLogger(type.Name);
        }

        private class AgentLogger : ILogger
        {
            private readonly string name;

            public AgentLogger(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// The setting is read on every debug call, so changing the environment variable takes
            /// effect without a restart.
            /// </summary>
            private static bool DebugEnabled()
            {
                return PropertyUtils.GetBoolProperty(ConfigurationConstants.DEBUG_ENABLE, false);
            }

            private void Write(string level, string message)
            {
                // For example, "[RENMELOR] ERROR Function - boom".
                output.WriteLine("[RENMELOR] " + level + " " + name + " - " + message);
            }

            public void LogDebug(string message)
            {
                if (DebugEnabled())
                {
                    Write("DEBUG", message);
                }
            }

            public void LogDebug(string message, string arg)
            {
                if (DebugEnabled())
                {
                    Write("DEBUG", message + " " + arg);
                }
            }

            public void LogError(string message)
            {
                Write("ERROR", message);
            }

            public void LogError(string message, Exception e)
            {
                // The exception's ToString, with its type, message and stack, goes on the lines
                // after the message.
                Write("ERROR", message + Environment.NewLine + e);
            }

            public void LogError(Exception e, string message)
            {
                LogError(message, e);
            }
        }
    }
}
