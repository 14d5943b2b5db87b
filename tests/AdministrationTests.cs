/*
 * Tests for the administration host and the generic command service. OwnThread runs WCF work on a
 * separate thread and rethrows any failure on the test thread. The health test joins a
 * TaskManagerService over in-memory task tables to a dispatcher whose health feeds
 * TaskDispatcherMelvitorHealthProvider. It then toggles fetch failures and watches the status
 * reported over net.tcp follow them. The command tests list, run and delete commands over net.tcp,
 * and check directly on the service the errors for unknown, duplicate and repeated names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaNo.Administration;
using IxlaNo.Tasks;
using IxlaNo.Tasks.Configuration;
using IxlaNo.Tasks.Server;
using IxlaNo.Wcf;
using Spicy.Tasks;
using Xunit;

namespace Tests
{
    static class OwnThread
    {
        /// <summary>
        /// Under Mono, opening a net.tcp host or calling over net.tcp leaves a TransactionScope as
        /// the thread's ambient transaction (completed once the channel closes), which later
        /// System.Transactions users on that thread then fail on; WCF tests run on a thread of their own.
        /// </summary>
        public static void Run(Action body)
        {
            // Written by the worker thread and read only after Join.
            Exception error = null;
            // Catching inside the thread keeps an exception from going unhandled on the worker
            // thread, which would end the process.
            var thread = new System.Threading.Thread(() => { try { body(); } catch (Exception e) { error = e; } });
            thread.Start();
            thread.Join();
            // ExceptionDispatchInfo rethrows the original exception with its stack trace, so an
            // assertion failure inside the body reports where it happened.
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    public class AdministrationServiceHostTests
    {
        [Fact]
        public void StatusFollowsTheTaskDispatchersOverNetTcp()
        {
            // Each net.tcp test in this assembly uses its own port (18401, 18402, 18201), so hosts
            // never share an address.
            const string uri = "net.tcp://127.0.0.1:18401/administration";
            var factory = new MemoryTaskTableFactory();
            // No configuration provider and no dispatchers are passed; the single dispatcher is
            // created by hand below.
            var service = new TaskManagerService(new[] { typeof(RecordLinkingTask) }, null, new List<TaskDispatcherConfiguration>(), factory, new InMemoryDemultiplexingOutputStore());
            var health = new TaskDispatcherMelvitorHealthProvider();
            // The instance name "" matches the Create("") call and the table lookup below. The 10
            // ms delays let the dispatcher poll and retry quickly enough for Wait.Until to see
            // status changes.
            var config = new TaskConfiguration { TaskDispatchers = new TaskDispatcherConfigurationCollection
            {
                new TaskDispatcherConfiguration { TaskName = "RecordLinkingTask", InstanceName = "", EmptyPollDelayMilliseconds = 10, FailedDispatchDelayMilliseconds = 10 }
            } };
            // The service is disposed even when the thread body throws.
            try
            {
                OwnThread.Run(() =>
                {
                    // The using blocks dispose in reverse: the dispatcher first, then the client,
                    // then the administration host.
                    using (new AdministrationServiceHost(health, uri))
                    using (var client = new InsecureClientProvider<IMelvitorAdministration>(uri))
                    using (new HealthProvidingTaskDispatcherFactory(health, new ConfigTaskDispatcherFactory(config))
                        .Create("", new TaskTableProvider(service), new DelegateProcessor<RecordLinkingTask>(task => { })))
                    {
                        // The table that the dispatcher polls, found by task type and the empty
                        // instance name.
                        var table = factory[typeof(RecordLinkingTask), ""];
                        // The dispatcher reports Healthy before any fetch has failed.
                        Assert.Equal(MelvitorHealthStatus.Healthy, client.GetClient().GetStatus());

                        // Fetches now fail. The status only changes as the dispatcher polls, so
                        // the test waits for it instead of asserting at once.
                        table.FailFetch = true;
                        Wait.Until(() => client.GetClient().GetStatus() == MelvitorHealthStatus.NonCriticalError);
                        // The health text carries the failure message as well as the status.
                        Assert.Contains("fetch failed", health.GetMelvitorHealth().Text);

                        table.FailFetch = false;
                        Wait.Until(() => client.GetClient().GetStatus() == MelvitorHealthStatus.Healthy);
                        // No web services were registered with the health provider, so the list is
                        // empty.
                        Assert.Empty(client.GetClient().GetWebServices());
                    }
                });
            }
            finally
            {
                service.Dispose();
            }
        }
    }

    public class GenericCommandServiceTests
    {
        [Fact]
        public void ListsAndExecutesCommandsOverNetTcp()
        {
            const string uri = "net.tcp://127.0.0.1:18402/commands";
            // The host below serves this very instance, so commands added or deleted on it are
            // visible to the client.
            var commands = new GenericCommandService();
            commands.AddCommand(new CommandDefinition("greet", new[] { new ParameterDefinition("name", "who to greet") }),
                parameters => new CommandResult("hello " + parameters["name"]));
            commands.AddCommand(new CommandDefinition("noop", new ParameterDefinition[0]), parameters => new CommandResult(""));

            OwnThread.Run(() =>
            {
                using (new ServiceHostWrapper(typeof(IGenericCommand), commands, new InsecureServiceHostBuilder(uri)))
                using (var provider = new InsecureClientProvider<IGenericCommand>(uri))
                {
                    var client = provider.GetClient();

                    var definitions = client.GetCommandDefinitions();
                    // Names are sorted, so the assertion does not depend on the order in which
                    // definitions come back.
                    Assert.Equal(new[] { "greet", "noop" }, definitions.Select(d => d.Name).OrderBy(n => n));
                    Assert.Equal("who to greet", definitions.Single(d => d.Name == "greet").Parameters.Single().Description);
                    // Parameters travel as key/value pairs, and the handler looks them up by name.
                    Assert.Equal("hello Ada", client.ExecuteCommand("greet", new[] { new KeyValuePair<string, string>("name", "Ada") }).Result);

                    // Deleted on the local object; the next call over the wire no longer lists it.
                    commands.DeleteCommand("noop");
                    Assert.Equal(new[] { "greet" }, client.GetCommandDefinitions().Select(d => d.Name));
                }
            });
        }

        [Fact]
        public void RejectsUnknownDuplicateAndRepeatedCommands()
        {
            // No host is opened: the rules are checked on the object itself.
            var commands = new GenericCommandService();
            commands.AddCommand(new CommandDefinition("greet", new ParameterDefinition[0]), parameters => new CommandResult("hi"));

            // A second registration of a name is rejected, whatever its parameters.
            Assert.Throws<InvalidOperationException>(() => commands.AddCommand(new CommandDefinition("greet", null), parameters => null));
            Assert.Throws<InvalidOperationException>(() => commands.ExecuteCommand("missing", new KeyValuePair<string, string>[0]));
            // Two values for parameter "a" make the call invalid even though the command exists.
            Assert.Throws<InvalidOperationException>(() => commands.ExecuteCommand("greet", new[] { new KeyValuePair<string, string>("a", "1"), new KeyValuePair<string, string>("a", "2") }));
            Assert.Throws<InvalidOperationException>(() => commands.DeleteCommand("missing"));
        }
    }
}
