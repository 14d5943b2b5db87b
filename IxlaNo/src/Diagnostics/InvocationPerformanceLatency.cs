/*
 * A plain data holder for three durations (average, maximum and minimum), each a settable
 * TimeSpan.
 */
using System;

namespace IxlaNo.Diagnostics
{
    public class InvocationPerformanceLatency
    {
        public TimeSpan AverageDuration { get; set; }
        public TimeSpan MaxDuration { get; set; }
        public TimeSpan MinDuration { get; set; }
    }
}
