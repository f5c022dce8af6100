/*
 * Samples a span by comparing its duration with a fixed threshold, as longer-or-equal or
 * shorter-or-equal depending on longerThan.
 */
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Sample
{
    public class DurationAwareSampler : Sampler
    {
        private readonly long _duration;
        private readonly bool _longerThan = true;

        public DurationAwareSampler(long duration, bool longerThan)
        {
            _duration = duration;
            _longerThan = longerThan;
        }

        public override bool IsSampled()
        {
            // Can't decide without spans
            return true;
        }

        /// <summary>
        /// Both comparisons include the threshold: with duration 100 and longerThan true, a span of
        /// 100 is sampled and a span of 99 is not.
        /// </summary>
        public override bool IsSampled(object o)
        {
            try
            {
                IRenmelorSpan span = (IRenmelorSpan)o;
                if(_longerThan)
                {
                    return span.GetDuration() >= _duration;
                }
                else
                {
                    return span.GetDuration() <= _duration;
                }
            }
            catch
            {
                // A null argument or one that is not an IRenmelorSpan lands here and is sampled.
                return true;
            }
        }
    }
}
