/*
 * Samples the first call and then every countFreq-th call after it; the default frequency comes
 * from a property, or 100.
 */
using Renmelor.Agent.Core.Property;

namespace Renmelor.Agent.Lambda.Sample
{
    public class CountAwareSampler : Sampler
    {
        private readonly long _countFreq;
        private readonly static long DEFAULT_COUNT_FREQ = PropertyUtils.GetLongProperty("renmelor.agent.sampler.countAware.countFreq") ?? 100;

        public CountAwareSampler() : this(DEFAULT_COUNT_FREQ)
        {
        }

        private long _counter = 0;

        public CountAwareSampler(long countFreq)
        {
            _countFreq = countFreq;
        }

        public override bool IsSampled()
        {
            // With a frequency of 100, calls 1, 101 and 201 see counter values 0, 100 and 200 and
            // are sampled.
            return _counter++ % _countFreq == 0;
        }
    }
}
