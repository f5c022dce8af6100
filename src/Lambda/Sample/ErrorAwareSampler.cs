/*
 * Samples only invocations that InvocationSupport records as failed or timed out; if that lookup
 * throws, the invocation is sampled.
 */
using Renmelor.Agent.Lambda.Core;

namespace Renmelor.Agent.Lambda.Sample
{
    public class ErrorAwareSampler : Sampler
    {
        public override bool IsSampled()
        {
            try
            {
                if (InvocationSupport.GetError() != null || InvocationSupport.Timeout)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The argument is ignored.
        /// </summary>
        public override bool IsSampled(object o)
        {
            return IsSampled();
        }
    }
}
