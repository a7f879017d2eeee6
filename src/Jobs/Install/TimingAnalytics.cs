using System.Collections.Concurrent;
using System.Diagnostics;

namespace Saturn.Jobs.Install
{
    /// <summary>
    /// One stopwatch per metric; starting a metric again goes on from its earlier time.
    /// </summary>
    public class TimingAnalytics
    {
        private readonly ConcurrentDictionary<TimingAnalyticsMetrics, Stopwatch> timers = new();

        public void Start(TimingAnalyticsMetrics metric)
        {
            timers.GetOrAdd(metric, _ => new Stopwatch()).Start();
        }

        public void Stop(TimingAnalyticsMetrics metric)
        {
            if (timers.TryGetValue(metric, out var timer))
                timer.Stop();
        }
    }
}
