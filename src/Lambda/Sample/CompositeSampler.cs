/*
 * Combines several samplers with AND or OR into one decision, passing the same argument to each.
 */
using System.Collections.Generic;

namespace Renmelor.Agent.Lambda.Sample
{
    public class CompositeSampler : Sampler
    {
        public enum SamplerCompositionOperator
        {
            AND,
            OR
        }

        private readonly List<Sampler> Samplers;
        private readonly SamplerCompositionOperator SamplerOperator;

        public CompositeSampler(SamplerCompositionOperator SamplerOperator, List<Sampler> Samplers)
        {
            this.SamplerOperator = SamplerOperator;
            this.Samplers = Samplers;
        }

        /// <summary>
        /// The parameterless form passes null to each sampler's argument overload.
        /// </summary>
        public override bool IsSampled()
        {
            return IsSampled(null);
        }

        /// <summary>
        /// Every sampler is called, with no short-circuit, so stateful samplers such as
        /// CountAwareSampler or TimeAwareSampler advance on each call. An empty list gives true for
        /// AND and false for OR. Any exception, including one from a null list, gives true.
        /// </summary>
        public override bool IsSampled(object arg)
        {
            try
            {
                if (SamplerOperator == SamplerCompositionOperator.AND)
                {
                    bool res = true;
                    foreach (Sampler sampler in Samplers)
                    {
                        res &= sampler.IsSampled(arg);
                    }
                    return res;
                }
                else
                {
                    bool res = false;
                    foreach (Sampler sampler in Samplers)
                    {
                        res |= sampler.IsSampled(arg);
                    }
                    return res;
                }
            }
            catch
            {
                return true;
            }
        }
    }
}
