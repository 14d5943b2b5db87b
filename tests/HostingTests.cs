/*
 * Tests the service hosting layer, the service controller and the event log query builder, using
 * Mono's local event log and hand-made fakes. TestEventLog points MONO_EVENTLOG_TYPE at a new
 * folder and reads back the entries of the application's source. The hosting tests drive a
 * WindowsServiceAdapter subclass that exposes OnStart and OnStop, with a counting service that
 * fails a chosen number of starts and, if asked, a Random that removes the retry delay. The
 * controller tests answer every WMI property query with one fixed string, and the reader test
 * calls the private BuildQuery through reflection.
 */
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
        /// <summary>
        /// Computed once per instance; Messages keeps only the entries written under this source.
        /// </summary>
        private readonly string _source = new IxlaNo.Logging.SystemEventLogger().GetApplicationName();

        public static TestEventLog Start()
        {
            // Each call picks a new folder, so entries from earlier tests are not read back; the
            // variable is process-wide and stays set afterwards.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N")));
            return new TestEventLog();
        }

        public string[] Messages()
        {
            // Until something has been logged the source is not registered, so an empty array is
            // returned instead of opening a log.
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
                // Post-decrement: with FailuresLeft 1 the first call throws and the second
                // succeeds; int.MaxValue keeps every call failing.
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
                    // Depends on the base class having a private instance field named _random; if
                    // it is renamed, GetField returns null and SetValue throws.
                    typeof(IxlaNo.WindowsService.WindowsServiceAdapter).GetField("_random", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, new NoDelay());
                }
            }

            /// <summary>
            /// OnStart and OnStop are protected, so these wrappers let the tests call them directly
            /// without a service control manager.
            /// </summary>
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
            // Polls up to 100 times, 50 ms apart, about 5 s. The final check runs the condition
            // without the catch, so an exception that is still thrown then fails the test.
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
                // Host stores the package key in the AppDomain even though the service does not
                // run; the value is the name of the xunit.console runner.
                Assert.Equal("xunit.console", AppDomain.CurrentDomain.GetData("PackageKey"));

                var adapter = new Adapter(service, false);
                adapter.Start();
                // The start message is polled for, so Stop only comes after the start has
                // completed.
                WaitFor(() => log.Messages().Contains("xunit.console started successfully"));
                adapter.Stop();

                Assert.Equal(1, service.Starts);
                Assert.Equal(1, service.Disposals);
                Assert.Equal("xunit.console stopped successfully", log.Messages().Last());
            }
            finally
            {
                // The key must be cleared: without it, as in AdapterRetriesAFailedStart, the
                // messages begin with a bare space instead of a name.
                AppDomain.CurrentDomain.SetData("PackageKey", null);
            }
        }

        [Fact]
        public void AdapterRetriesAFailedStart()
        {
            var log = TestEventLog.Start();
            var service = new CountingService { FailuresLeft = 1 };
            // With noDelay the retry follows the failure at once instead of after the adapter's
            // delay.
            var adapter = new Adapter(service, true);

            adapter.Start();
            WaitFor(() => service.Starts == 2);
            adapter.Stop();

            // Two disposals: one after the failed start and one on Stop.
            Assert.Equal(2, service.Disposals);
            var messages = log.Messages();
            // messages[0] is the exception text. The other three begin with a space where the
            // first test's messages carry the package key.
            Assert.StartsWith("System.InvalidOperationException: not yet", messages[0]);
            Assert.Equal(new[] { " failed to start. Will retry automatically.", " started successfully", " stopped successfully" }, messages.Skip(1));
        }

        [Fact]
        public void StopDuringTheRetryDelayEndsTheRetriesQuietly()
        {
            TestEventLog.Start();
            var service = new CountingService { FailuresLeft = int.MaxValue };
            // The real delay is kept so that Stop arrives while the adapter is waiting for its
            // first retry.
            var adapter = new Adapter(service, false);
            Exception unobserved = null;
            EventHandler<UnobservedTaskExceptionEventArgs> handler = (sender, e) => unobserved = e.Exception;
            TaskScheduler.UnobservedTaskException += handler;
            try
            {
                adapter.Start();
                WaitFor(() => service.Disposals == 1);
                // 200 ms after the first disposal is well within the retry delay, which has a 10 s
                // base according to the NoDelay comment.
                Thread.Sleep(200);
                adapter.Stop();
                Thread.Sleep(200);
                // Dropping the adapter and forcing a collection with finalizers lets any faulted
                // task that nobody observed raise UnobservedTaskException before the assert.
                adapter = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                // A single start shows the retry never ran after Stop.
                Assert.Equal(1, service.Starts);
                Assert.Null(unobserved);
            }
            finally
            {
                TaskScheduler.UnobservedTaskException -= handler;
            }
        }
    }

    public class ServiceControlTests
    {
        /// <summary>
        /// WMI answers: one property value for every query, no management objects.
        /// </summary>
        private sealed class WmiAnswers : IxlaNo.Wmi.IWmiExecutor
        {
            public string Value;
            public readonly System.Collections.Generic.List<string> Queries = new System.Collections.Generic.List<string>();

            public string MachineAddress { get { return "."; } }

            public System.Collections.Generic.IEnumerable<System.Management.ManagementObject> GetManagementObjects(string query, string ns)
            {
                Queries.Add(query);
                return new System.Management.ManagementObject[0];
            }

            /// <summary>
            /// Throws, so any test that asks for a management class fails.
            /// </summary>
            public System.Management.ManagementClass GetManagementClass(string path, string ns) { throw new NotSupportedException(); }

            public string GetManagementObjectProperty(string query, string propertyName, string ns)
            {
                // Records each property query together with the property name; the tests compare
                // this as text.
                Queries.Add(query + " -> " + propertyName);
                return Value;
            }
        }

        /// <summary>
        /// The padded and spaced text " Stop Pending " still maps to StopPending, while
        /// unrecognized text and null both give NotFound.
        /// </summary>
        [Theory]
        [InlineData("Running", IxlaNo.WindowsService.WindowsServiceStates.Running)]
        [InlineData(" Stop Pending ", IxlaNo.WindowsService.WindowsServiceStates.StopPending)]
        [InlineData("Unknown", IxlaNo.WindowsService.WindowsServiceStates.NotFound)]
        [InlineData(null, IxlaNo.WindowsService.WindowsServiceStates.NotFound)]
        public void ServiceStateIsReadFromWin32Service(string state, IxlaNo.WindowsService.WindowsServiceStates expected)
        {
            var wmi = new WmiAnswers { Value = state };
            var controller = new IxlaNo.WindowsService.WindowsServiceController(".", wmi);

            Assert.Equal(expected, controller.GetServiceState(@"O'Neil\Svc"));
            // ServiceExists is true exactly when the same answer gives a state other than
            // NotFound.
            Assert.Equal(expected != IxlaNo.WindowsService.WindowsServiceStates.NotFound, controller.ServiceExists("Svc"));
            // The WQL literal escapes the name's quote as \' and doubles its backslash; only the
            // first recorded query is checked.
            Assert.Equal(@"SELECT * FROM Win32_Service WHERE Name='O\'Neil\\Svc' -> State", wmi.Queries[0]);
        }

        [Fact]
        public void AnAutoStartModeReadsAsAutomatic()
        {
            var controller = new IxlaNo.WindowsService.WindowsServiceController(".", new WmiAnswers { Value = "Auto" });
            Assert.Equal(IxlaNo.WindowsService.WindowsServiceStartModes.Automatic, controller.GetServiceStartMode("Svc"));
        }

        [Fact]
        public void StoppingAStoppedServiceDoesNothing()
        {
            var wmi = new WmiAnswers { Value = "Stopped" };
            // A single query means only the state was read; no management objects were fetched to
            // stop the service.
            new IxlaNo.WindowsService.WindowsServiceController(".", wmi).StopService("Svc");
            Assert.Single(wmi.Queries);
        }

        /// <summary>
        /// The program path comes from the service's path name, either bare or quoted with
        /// arguments, and the temp file name contains a space. A missing file is reported by its
        /// name. An existing file, in either form, passes that check, and the start then fails with
        /// ServiceNotFound instead.
        /// </summary>
        [Theory]
        [InlineData(false, false, "Unable to start service because the following file was not found: ")]
        [InlineData(true, true, "Failed to start 'Svc' service with result 'ServiceNotFound'.")]
        [InlineData(true, false, "Failed to start 'Svc' service with result 'ServiceNotFound'.")]
        public void FailedStartNamesAMissingProgramFile(bool exists, bool quoted, string message)
        {
            var file = Path.Combine(Path.GetTempPath(), "svc " + Guid.NewGuid().ToString("N") + ".exe");
            if (exists) File.WriteAllText(file, "");
            var wmi = new WmiAnswers { Value = quoted ? "\"" + file + "\" -run" : file };

            var error = Assert.Throws<InvalidOperationException>(() => new IxlaNo.WindowsService.WindowsServiceController(".", wmi).StartService("Svc"));

            Assert.StartsWith(message, error.Message);
            if (exists) File.Delete(file);
        }
    }

    public class EventLogReaderTests
    {
        [Fact]
        public void QueryCombinesTheFiltersAsXPath()
        {
            // The deployment key "ab" enters the query as the hex of its ASCII bytes, 0x61 and
            // 0x62, giving Binary="6162"; the reader built with true adds this filter.
            AppDomain.CurrentDomain.SetData("DeploymentKey", "ab");
            try
            {
                var reader = new IxlaNo.Logging.WindowsEventLogReader(true);
                // BuildQuery is private, so it is fetched by reflection; Invoke wraps any
                // exception it throws in TargetInvocationException.
                var buildQuery = typeof(IxlaNo.Logging.WindowsEventLogReader).GetMethod("BuildQuery", BindingFlags.NonPublic | BindingFlags.Instance);
                var from = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                var filter = new IxlaNo.Logging.EventLogFilter("localhost", "IxlaNoLog") { Source = "Svc", From = from, To = from.AddHours(1), Level = IxlaNo.Logging.EventLogLevel.Information };

                // Each set filter adds one clause joined by "and". Times are written as UTC in
                // round-trip format, and Information matches level 4 as well as level 0.
                Assert.Equal("*[EventData/Binary=\"6162\" and System/Provider[@Name=\"Svc\"] and System/TimeCreated[@SystemTime>='2020-01-02T03:04:05.0000000Z'] and System/TimeCreated[@SystemTime<='2020-01-02T04:04:05.0000000Z'] and System[(Level=0 or Level=4)]]", buildQuery.Invoke(reader, new object[] { filter }));
                // With the flag false and no filters set, the query is the match-all *[*].
                Assert.Equal("*[*]", buildQuery.Invoke(new IxlaNo.Logging.WindowsEventLogReader(false), new object[] { new IxlaNo.Logging.EventLogFilter("localhost", "IxlaNoLog") }));

                // GetEntries itself does not load under Mono (no System.Diagnostics.Eventing.Reader).
                filter.To = from.AddHours(-1);
                // A To earlier than From is rejected with InvalidOperationException, which appears
                // here as the inner exception of the reflection call.
                Assert.IsType<InvalidOperationException>(Assert.Throws<TargetInvocationException>(() => buildQuery.Invoke(reader, new object[] { filter })).InnerException);
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("DeploymentKey", null);
            }
        }
    }
}
