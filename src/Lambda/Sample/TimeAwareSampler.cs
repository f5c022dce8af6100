/*
 * Samples at most once per timeFreq milliseconds of wall-clock time; the default comes from a
 * property, or 300000.
 */
using System;
using Renmelor.Agent.Core.Property;

namespace Renmelor.Agent.Lambda.Sample
{
    public class TimeAwareSampler : Sampler
    {
        private readonly long _timeFreq;
        private long _latestTime;
        private readonly static long DEFAULT_TIME_FREQ = PropertyUtils.GetLongProperty("renmelor.agent.sampler.timeAware.timeFreq") ?? 300000;

        public TimeAwareSampler() : this(DEFAULT_TIME_FREQ)
        {
        }

        public TimeAwareSampler(long timeFreq)
        {
            _timeFreq = timeFreq;
            _latestTime = 0;
        }

        public override bool IsSampled()
        {
            long curTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // _latestTime starts at 0, so the first call is sampled unless timeFreq exceeds the
            // current Unix time in milliseconds. With 300000, a call 299999 ms after the last
            // sampled one is rejected.
            if (curTime >= _latestTime + _timeFreq)
            {
                _latestTime = curTime;
                return true;
            }
            return false;
        }
    }
}
