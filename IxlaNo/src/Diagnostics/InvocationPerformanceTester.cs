using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace IxlaNo.Diagnostics
{
    /// <summary>
    /// Measures latency and bandwidth of recorded invocations logs against a specified instance. Can be used
    /// to gain an estimate of invocation throughput and achieveable performance under given conditions.
    /// </summary>
    /// <typeparam name="TType">Type of instance to test against.</typeparam>
    public class InvocationPerformanceTester<TType>
    {
        private InvocationLogPlayer<TType> _player = new InvocationLogPlayer<TType>();

        public InvocationPerformanceTester()
        {
            this.InvocationLogs = new List<MethodInvocationCollection>();
        }

        /// <summary>
        /// Instance to test against.
        /// </summary>
        public TType InstanceToTest { get; set; }

        /// <summary>
        /// Collection of InvocationLogs to test with. All logs will be verified against the InstanceToTest.
        /// </summary>
        public List<MethodInvocationCollection> InvocationLogs { get; private set; }

        /// <summary>
        /// Measures the latency of the invocation logs against the instance to test in milliseconds. 
        /// </summary>
        /// <param name="numOfRuns">Number of runs to get an average over.</param>
        /// <returns>Latency of the test in milliseconds.</returns>
        public InvocationPerformanceLatency TestLatency(int numOfRuns)
        {
            this.VerifyInitialization();

            // Each run times one sequential playback of every log in order, so the min, max and
            // average describe a whole pass over all logs rather than a single log.
            var stopwatch = new StatsCollectingStopwatch();
            for (int i = 0; i < numOfRuns; i++)
            {
                stopwatch.Start();
                foreach (var invocationLog in this.InvocationLogs)
                {
                    this._player.Playback(this.InstanceToTest, invocationLog);
                }
                stopwatch.Stop();
            }

            // With numOfRuns zero or negative no run is recorded; computing AverageDuration then
            // divides by a zero run count and throws.
            return new InvocationPerformanceLatency
            {
                AverageDuration = stopwatch.AverageDuration,
                MaxDuration = stopwatch.MaxRunDuration,
                MinDuration = stopwatch.MinRunDuration
            };
        }

        /// <summary>
        /// Measures the bandwith of the logs sent to the instance in milliseconds. Each log is done in a separate
        /// thread. Note that some instances are "locked" during their calls and this can cause artificially decreased
        /// performance measurements.
        /// </summary>
        /// <param name="numOfRuns">Number of runs to get an average over.</param>
        /// <returns>Measured as invocationLogCount/second.</returns>
        public decimal TestBandwidth(int numOfRuns)
        {
            this.VerifyInitialization();

            // One thread per log; each thread replays its log numOfRuns times against the same
            // shared instance.
            var threads = new List<System.Threading.Thread>();
            foreach (var invocationLog in this.InvocationLogs)
            {
                // The lambda captures the foreach variable, which C# 5 and later scope per
                // iteration, so each thread gets its own log.
                threads.Add(new System.Threading.Thread(() =>
                {
                    this.ThreadMain(invocationLog, numOfRuns);
                }));
            }

            // The stopwatch starts only after all threads are created, so thread construction is
            // not counted, but thread start-up is.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            threads.ForEach((t) => t.Start());
            threads.ForEach((t) => t.Join());
            stopwatch.Stop();

            // Example: 3 logs and 50 runs give 150 playbacks; finishing in 2000 ms returns 150 *
            // 1000 / 2000 = 75 per second.
            var totalRunsAchieved = numOfRuns * this.InvocationLogs.Count;
            // A total under one millisecond leaves ElapsedMilliseconds at zero, and the decimal
            // division then throws.
            return ((decimal)totalRunsAchieved) * 1000 / stopwatch.ElapsedMilliseconds;
        }

        private void VerifyInitialization()
        {
            // For a value type the null check never fires, so only the log count is enforced.
            if (this.InstanceToTest == null)
            {
                throw new InvalidOperationException("Must specify InstanceToTest.");
            }

            if (this.InvocationLogs.Count == 0)
            {
                throw new InvalidOperationException("Must add at least one InvocationLog to test.");
            }
        }

        private void ThreadMain(MethodInvocationCollection invocationLog, int numOfRuns)
        {
            for (int i = 0; i < numOfRuns; i++)
            {
                this._player.Playback(this.InstanceToTest, invocationLog);
            }
        }

        /// <summary>
        /// Accumulates per-run statistics across repeated Start/Stop pairs; Start and Stop must
        /// strictly alternate or an exception is thrown.
        /// </summary>
        private class StatsCollectingStopwatch
        {
            public StatsCollectingStopwatch()
            {
                this.TotalElapsedTime = new TimeSpan(); // 0
                // Min begins at the largest tick count so the first recorded run always replaces
                // it.
                this.MinRunDuration = new TimeSpan(long.MaxValue);
            }

            private Stopwatch _stopwatch;
            private int _runCount;

            /// <summary>
            /// Total span of time that the stopwatch was running.
            /// </summary>
            public TimeSpan TotalElapsedTime { get; private set; }

            /// <summary>
            /// Max run duration of a single start/stop command.
            /// </summary>
            public TimeSpan MaxRunDuration { get; private set; }

            /// <summary>
            /// Min run duration of a single start/stop command.
            /// </summary>
            public TimeSpan MinRunDuration { get; private set; }

            /// <summary>
            /// Integer tick division truncates; example: 10 ticks over 3 runs gives 3 ticks.
            /// </summary>
            public TimeSpan AverageDuration { get { return new TimeSpan(this.TotalElapsedTime.Ticks / this._runCount); } }

            public void Start()
            {
                if (this._stopwatch != null)
                {
                    throw new InvalidOperationException("Stopwatch is already started.");
                }

                // The count rises on Start, so a run left without Stop still counts toward the
                // average but adds no time.
                this._runCount++;
                this._stopwatch = new Stopwatch();
                this._stopwatch.Start();
            }

            public void Stop()
            {
                if (this._stopwatch == null)
                {
                    throw new InvalidOperationException("Start must be called before stop.");
                }

                this._stopwatch.Stop();
                this.MaxRunDuration = new TimeSpan(Math.Max(this._stopwatch.Elapsed.Ticks, this.MaxRunDuration.Ticks));
                this.MinRunDuration = new TimeSpan(Math.Min(this._stopwatch.Elapsed.Ticks, this.MinRunDuration.Ticks));
                this.TotalElapsedTime += this._stopwatch.Elapsed;
                // Clearing the stopwatch is what allows the next Start to pass its check.
                this._stopwatch = null;
            }
        }
    }
}
