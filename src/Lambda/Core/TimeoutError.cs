using System;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// Recorded as the error of an invocation that ran out of time.
    /// </summary>
    public class TimeoutError : Exception
    {
        public TimeoutError(string message) : base(message)
        {
        }
    }
}
