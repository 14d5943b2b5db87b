using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using Adapter.Proxies;
using IxlaNo.Tasks;
using IxlaNo.Wcf;
using Spicy.Primitives;
using Spicy.Proxies;
using Spicy.Tasks;
using Spicy.Wcf;
using Stubs;
using Xunit;

namespace Tests
{
    public class SpicyWcfTests
    {
        /// <summary>
        /// Builds a site whose SiteID carries n in its first four bytes with the rest zero. For
        /// example, Site(2, "EAST") gets 00000002-0000-0000-0000-000000000000 and the distinguished
        /// name CN=EAST.
        /// </summary>
        private static SiteLookupInfo Site(int n, string code)
        {
            return new SiteLookupInfo { SiteID = new Guid(n, 0, 0, new byte[8]), Code = code, DistinguishedName = "CN=" + code };
        }

        /// <summary>
        /// Each Create call appends the instance name, and each dispatcher removes its name again
        /// on Dispose, so InstanceNames lists the live dispatchers in creation order.
        /// </summary>
        private class RecordingDispatcherFactory : ITaskDispatcherFactory
        {
            public readonly List<string> InstanceNames = new List<string>();

            public ITaskDispatcher<TTask> Create<TTask>(string instanceName, ITaskTableProvider taskTableProvider, ITaskProcessor<TTask> taskProcessor) where TTask : Task, new()
            {
                InstanceNames.Add(instanceName);
                return new RecordingDispatcher<TTask>(this, instanceName);
            }

            /// <summary>
            /// Only the overload taking a ready processor is supported; a caller reaching this one
            /// gets NotSupportedException and the test fails.
            /// </summary>
            public ITaskDispatcher<TTask> Create<TTask>(string instanceName, ITaskTableProvider taskTableProvider, Func<ITaskProcessor<TTask>> taskProcessor) where TTask : Task, new()
            {
                throw new NotSupportedException();
            }
        }

        private class RecordingDispatcher<TTask> : ITaskDispatcher<TTask>
        {
            private readonly RecordingDispatcherFactory _factory;
            private readonly string _instanceName;

            public RecordingDispatcher(RecordingDispatcherFactory factory, string instanceName)
            {
                _factory = factory;
                _instanceName = instanceName;
            }

            public event Action DispatchSucceeded;
            public event Action<Exception> DispatchFailed;
            public IReadOnlyCollection<ITaskProcessor<TTask>> TaskProcessors { get { return new ITaskProcessor<TTask>[0]; } }

            public void Dispose()
            {
                // List.Remove takes out only the first matching entry, which is enough because the
                // names used here, site codes or SiteID strings, are all distinct.
                _factory.InstanceNames.Remove(_instanceName);
            }
        }

        [Fact]
        public void EntityLookupClientFeedsACacheAndOneDispatcherPerRemoteSite()
        {
            // The test body is handed to OwnThread.Run, as in every test of this class.
            OwnThread.Run(EntityLookupClientFeedsACacheAndOneDispatcherPerRemoteSiteOnOwnThread);
        }

        private void EntityLookupClientFeedsACacheAndOneDispatcherPerRemoteSiteOnOwnThread()
        {
            var local = Site(1, "LOCAL");
            var east = Site(2, "EAST");
            var west = Site(3, "WEST");
            var indexRequest = new SecureWebServiceLookupInfo { Uri = "net.tcp://127.0.0.1:18599/index", DistinguishedName = "CN=Index", Certificate = new byte[] { 1, 2 } };
            var blindedRecordIndex = new SecureWebServiceLookupInfo { Uri = "net.tcp://127.0.0.1:18598/bri", DistinguishedName = "CN=BRI" };
            var service = new EntityLookupStandIn(new[] { local, east, west }, indexRequest, blindedRecordIndex);
            const string uri = "net.tcp://127.0.0.1:18501/EntityLookup";

            using (service.Host(uri))
            using (var provider = new EntityLookupClientProvider(uri))
            {
                var cache = new EntityLookupCache(provider.GetClient());

                Assert.Equal("WEST", cache.GetSiteLookupInfoByDistinguishedName("CN=WEST").Code);
                Assert.Equal("WEST", cache.GetSiteLookupInfoBySiteID(west.SiteID).Code);
                Assert.Equal("CN=BRI", cache.GetBRILookupInfo().DistinguishedName);
                Assert.Equal(new byte[] { 1, 2 }, cache.GetIndexRequestServiceLookupInfo().Certificate);
                // Four lookups cost three service calls between them, so the cache answers at
                // least one from data it already fetched.
                Assert.Equal(3, service.Calls);

                var factory = new RecordingDispatcherFactory();
                using (new SiteBasedDispatcherCollection<DeleteRecordTask>(factory, null, null, cache, local.SiteID, false))
                {
                    Assert.Equal(new[] { "EAST", "WEST" }, factory.InstanceNames);
                }
                // Disposing the collection disposes the dispatchers it made, which empties the
                // recorded list.
                Assert.Empty(factory.InstanceNames);
                Assert.Equal("EAST", cache.GetSiteLookupInfoBySiteID(east.SiteID).Code);
                // Exactly one more service call is expected across the collection's lifetime and
                // this SiteID lookup.
                Assert.Equal(4, service.Calls);

                // This overload takes no local SiteID, and with true the expected names become
                // SiteID strings for all three sites, LOCAL included.
                using (new SiteBasedDispatcherCollection<DeleteRecordTask>(factory, null, null, cache, true))
                {
                    Assert.Equal(new[] { local, east, west }.Select(s => s.SiteID.ToString()), factory.InstanceNames);
                }
            }
        }

        [Fact]
        public void InternalIndexClientReadsGroupsAndRelations()
        {
            OwnThread.Run(InternalIndexClientReadsGroupsAndRelationsOnOwnThread);
        }

        private void InternalIndexClientReadsGroupsAndRelationsOnOwnThread()
        {
            var groupOne = new RecordGroup(new Guid(1, 0, 0, new byte[8]));
            groupOne.Members.Add(new Spicy.Primitives.Record { ID = new Guid(11, 0, 0, new byte[8]), SiteID = new Guid(7, 0, 0, new byte[8]) });
            var groupTwoID = new Guid(2, 0, 0, new byte[8]);
            var graph = new RecordGroupGraph();
            graph.InsertRecordGroup(groupOne);
            // Group two is only an end of the relation and is never inserted, so it has a relation
            // but no group of its own.
            graph.InsertRecordGroupRelation(new RecordGroupRelation(groupTwoID, groupOne.ID.Value, RecordGroupRelationType.Similar, 0.75m));
            const string uri = "net.tcp://127.0.0.1:18502/InternalIndex";

            using (new InternalIndexStandIn(graph, new[] { Site(1, "LOCAL") }).Host(uri))
            using (var provider = new InternalIndexClientProvider(uri))
            {
                var client = provider.GetClient();

                var group = client.GetRecordGroup(groupOne.ID.Value);
                // The group comes back over the wire with the same member ID, and that member's
                // SiteID is its only distinct site.
                Assert.Equal(groupOne.Members.Single().ID, group.Members.Single().ID);
                Assert.Equal(groupOne.Members.Single().SiteID, group.GetDistinctSiteIDs().Single());
                Assert.Null(client.GetRecordGroup(groupTwoID));
                var relation = client.GetRecordGroupRelations(groupTwoID).Single();
                // GetRelatedRecordGroup returns the end opposite the ID it is given, here group
                // one.
                Assert.Equal(groupOne.ID.Value, relation.GetRelatedRecordGroup(groupTwoID));
                Assert.Equal(RecordGroupRelationType.Similar, relation.RelationType);
                Assert.Equal(0.75m, relation.Score);
                Assert.Equal("LOCAL", client.GetSiteLookupInfos().Single().Code);
            }
        }

        [ServiceContract]
        public interface ICallerProbe
        {
            [OperationContract]
            string GetCaller();
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        [DistinguishedNameExtractorServiceBehavior]
        public class CallerProbe : ICallerProbe
        {
            /// <summary>
            /// Returns the caller name the thread holds when the operation starts, or (none) when
            /// that is null.
            /// </summary>
            public string GetCaller()
            {
                var caller = ThreadLocalCallerContext.CallerDistinguishedName ?? "(none)";
                // Left on the thread, so a call that skipped the extractor would read it back.
                ThreadLocalCallerContext.CallerDistinguishedName = "CN=Left Over";
                return caller;
            }
        }

        [Fact]
        public void DistinguishedNameExtractorRunsBeforeEveryOperation()
        {
            OwnThread.Run(DistinguishedNameExtractorRunsBeforeEveryOperationOnOwnThread);
        }

        private void DistinguishedNameExtractorRunsBeforeEveryOperationOnOwnThread()
        {
            const string uri = "net.tcp://127.0.0.1:18503/CallerProbe";
            var host = new InsecureServiceHostBuilder(uri).CreateServiceHost<ICallerProbe>(new CallerProbe());
            // .NET takes the attribute from the service class; Mono's ServiceHost reads no
            // IServiceBehavior attributes, so the attribute is added here as .NET would.
            host.Description.Behaviors.FindOrCreate<DistinguishedNameExtractorServiceBehaviorAttribute>();
            host.Open();
            try
            {
                // Gathers the dispatch operations of every ICallerProbe endpoint across all
                // channel dispatchers of the opened host.
                var operations = host.ChannelDispatchers.OfType<ChannelDispatcher>().SelectMany(c => c.Endpoints)
                    .Where(e => e.ContractName == "ICallerProbe").SelectMany(e => e.DispatchRuntime.Operations).ToList();
                Assert.NotEmpty(operations);
                // Each operation must carry exactly one DistinguishedNameExtractor among its call
                // context initializers, so the behaviour is neither missing nor applied twice.
                Assert.All(operations, o => Assert.Single(o.CallContextInitializers.OfType<DistinguishedNameExtractor>()));

                // Twenty calls give the service repeated chances to reuse a thread still holding
                // CN=Left Over; every answer staying (none) shows the value is reset before each
                // operation.
                using (var provider = new InsecureClientProvider<ICallerProbe>(uri))
                {
                    // No certificate on an insecure binding, so the caller has no name.
                    for (var i = 0; i < 20; i++)
                        Assert.Equal("(none)", provider.GetClient().GetCaller());
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the host does not outlive a failing test.
                host.CloseOrAbort();
            }
        }
    }
}
