using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sends the system log to a fresh local event log folder (Mono) and reads it back.
    /// </summary>
    public sealed class TestEventLog
    {
        private readonly string _source = new IxlaNo.Logging.SystemEventLogger().GetApplicationName();

        public static TestEventLog Start()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N")));
            return new TestEventLog();
        }

        public string[] Messages()
        {
            if (!EventLog.SourceExists(_source)) return new string[0];
            var log = new EventLog(EventLog.LogNameFromSourceName(_source, "."));
            return log.Entries.Cast<EventLogEntry>().Where(e => e.Source == _source).Select(e => e.Message).ToArray();
        }
    }
}

namespace Tests
{
    public class HostingTests
    {
        private sealed class CountingService : IxlaNo.WindowsService.IService
        {
            public int FailuresLeft, Starts, Disposals;

            public void Start()
            {
                Starts++;
                if (FailuresLeft-- > 0) throw new InvalidOperationException("not yet");
            }

            public void Dispose()
            {
                Disposals++;
            }
        }

        private sealed class Adapter : IxlaNo.WindowsService.WindowsServiceAdapter
        {
            public Adapter(IxlaNo.WindowsService.IService service, bool noDelay) : base(service)
            {
                if (noDelay)
                {
                    typeof(IxlaNo.WindowsService.WindowsServiceAdapter).GetField("_random", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, new NoDelay());
                }
            }

            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
        }

        /// <summary>
        /// Cancels the adapter's 10 s base of the retry delay.
        /// </summary>
        private sealed class NoDelay : Random
        {
            public override int Next(int maxValue) { return -10; }
        }

        private static void WaitFor(Func<bool> condition)
        {
            Func<bool> met = () => { try { return condition(); } catch (NullReferenceException) { return false; } }; // a log entry half written
            for (var i = 0; i < 100 && !met(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void HostSetsThePackageKeyAndTheAdapterStartsAndStopsTheService()
        {
            var log = TestEventLog.Start();
            var service = new CountingService();
            try
            {
                // Under plain mono ServiceBase.Run only tells to use mono-service and returns.
                IxlaNo.WindowsService.WindowsServiceHost.Host(service);
                Assert.Equal("xunit.console", AppDomain.CurrentDomain.GetData("PackageKey"));

                var adapter = new Adapter(service, false);
                adapter.Start();
                WaitFor(() => log.Messages().Contains("xunit.console started successfully"));
                adapter.Stop();

                Assert.Equal(1, service.Starts);
                Assert.Equal(1, service.Disposals);
                Assert.Equal("xunit.console stopped successfully", log.Messages().Last());
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("PackageKey", null);
            }
        }

        [Fact]
        public void AdapterRetriesAFailedStart()
        {
            var log = TestEventLog.Start();
            var service = new CountingService { FailuresLeft = 1 };
            var adapter = new Adapter(service, true);

            adapter.Start();
            WaitFor(() => service.Starts == 2);
            adapter.Stop();

            Assert.Equal(2, service.Disposals);
            var messages = log.Messages();
            Assert.StartsWith("System.InvalidOperationException: not yet", messages[0]);
            Assert.Equal(new[] { " failed to start. Will retry automatically.", " started successfully", " stopped successfully" }, messages.Skip(1));
        }

        [Fact]
        public void StopDuringTheRetryDelayEndsTheRetriesQuietly()
        {
            TestEventLog.Start();
            var service = new CountingService { FailuresLeft = int.MaxValue };
            var adapter = new Adapter(service, false);
            Exception unobserved = null;
            EventHandler<UnobservedTaskExceptionEventArgs> handler = (sender, e) => unobserved = e.Exception;
            TaskScheduler.UnobservedTaskException += handler;
            try
            {
                adapter.Start();
                WaitFor(() => service.Disposals == 1);
                Thread.Sleep(200);
                adapter.Stop();
                Thread.Sleep(200);
                adapter = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                Assert.Equal(1, service.Starts);
                Assert.Null(unobserved);
            }
            finally
            {
                TaskScheduler.UnobservedTaskException -= handler;
            }
        }
    }
}
