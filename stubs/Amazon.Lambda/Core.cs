// Stand-in for the Amazon.Lambda.Core package, which NuGet here does not serve: only the members this agent and its examples use.
// LogLevel and LambdaContext are left out on purpose: they would clash with the agent's own types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Amazon.Lambda.Core
{
    /// <summary>
    /// What the Lambda runtime tells a handler about the current invocation.
    /// </summary>
    public interface ILambdaContext
    {
        string AwsRequestId { get; }

        IClientContext ClientContext { get; }

        string FunctionName { get; }

        string FunctionVersion { get; }

        string InvokedFunctionArn { get; }

        int MemoryLimitInMB { get; }

        TimeSpan RemainingTime { get; }
    }

    /// <summary>
    /// The client context a caller passed with the invoke.
    /// </summary>
    public interface IClientContext
    {
        IDictionary<string, string> Custom { get; }
    }

    /// <summary>
    /// Writes to the process's real standard output, so the text reaches the function log even
    /// while Console.Out is redirected.
    /// </summary>
    public static class LambdaLogger
    {
        private static readonly object writeLock = new object();
        private static Stream stdout;

        /// <summary>
        /// Writes the message; a line break is added when the message does not end with one.
        /// </summary>
        public static void Log(string message)
        {
            if (message == null)
            {
                return;
            }
            string text = message.EndsWith("\n", StringComparison.Ordinal) ? message : message + Environment.NewLine;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (writeLock)
            {
                if (stdout == null)
                {
                    stdout = Console.OpenStandardOutput();
                }
                stdout.Write(bytes, 0, bytes.Length);
                stdout.Flush();
            }
        }
    }
}
