/*
 * Integration tests for the WCF adapter layer, which host an in-process EchoService through
 * ServiceHostWrapper on loopback net.tcp addresses. The service is called through client
 * providers, channel pools and per-call proxies. FlakyPool scripts failures to check which
 * exceptions the proxy retries and how it disposes and reports channels. Other tests cover server
 * error logging and exception marshalling, activity and identity headers reaching the service, and
 * NetDataContract serialization of derived types. Each hosting test runs its body through
 * OwnThread.Run and uses a port of its own (18301 to 18306).
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Claims;
using System.ServiceModel;
using System.Threading;
using Adapter.Wcf;
using IxlaNo.IdentityModel;
using IxlaNo.Wcf;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One operation per behaviour under test. Grow and Keep use NetDataContractFormat so a Shape
    /// parameter or result can carry a Circle.
    /// </summary>
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);

        [OperationContract]
        void Fail(string message);

        [OperationContract]
        string Who();

        [OperationContract]
        [NetDataContractFormat]
        Shape Grow(Shape[] shapes, int by);

        [OperationContract]
        [NetDataContractFormat]
        void Keep(Shape shape);
    }

    /// <summary>
    /// Declares no known types, so sending a Circle where a Shape is declared depends on the
    /// NetDataContractFormat operations.
    /// </summary>
    [DataContract]
    public class Shape
    {
        [DataMember]
        public int Size { get; set; }
    }

    [DataContract]
    public class Circle : Shape
    {
        [DataMember]
        public string Colour { get; set; }
    }

    /// <summary>
    /// Single instance mode fits Host handing over one ready-made EchoService object, and Multiple
    /// concurrency lets calls on it run at once.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EchoService : IEchoService
    {
        public string Echo(string text)
        {
            return "echo " + text;
        }

        public void Fail(string message)
        {
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Reports what the host configurations placed on the service thread. It gives the user
        /// context's three IDs joined by slashes, then "|", then the userId claim of a
        /// ClaimsPrincipal, or the current principal's type name when there is no such claim.
        /// </summary>
        public string Who()
        {
            var user = ThreadLocal.UserContext;
            var principal = Thread.CurrentPrincipal as ClaimsPrincipal;
            var claim = principal == null ? null : principal.FindFirst("http://ixlano.com/userId");
            return (user == null ? "" : user.UserID + "/" + user.ApplicationID + "/" + user.SessionID) + "|" + (claim == null ? Thread.CurrentPrincipal.GetType().Name : claim.Value);
        }

        /// <summary>
        /// Grows and returns the very element it received. The reply must therefore carry the
        /// deserialized Circle back with its Colour, and the test expects Size 1 grown by 2 to 3.
        /// </summary>
        public Shape Grow(Shape[] shapes, int by)
        {
            shapes[0].Size += by;
            return shapes[0];
        }

        /// <summary>
        /// Static so the test can read the received argument through the type. It keeps its value
        /// after the test ends.
        /// </summary>
        public static Shape Kept;

        public void Keep(Shape shape)
        {
            Kept = shape;
        }
    }

    public class WcfTests
    {
        /// <summary>
        /// Applies each extra configuration to the builder, in the order given, before the wrapper
        /// is created. Callers dispose the wrapper to free the port.
        /// </summary>
        private static ServiceHostWrapper Host(string uri, params IServiceHostConfiguration[] configurations)
        {
            var builder = new InsecureServiceHostBuilder(uri);
            foreach (var configuration in configurations)
            {
                builder.WithConfiguration(configuration);
            }
            return new ServiceHostWrapper(typeof(IEchoService), new EchoService(), builder);
        }

        [Fact]
        public void ClientProviderCallsTheHostedServiceThroughThePool()
        {
            OwnThread.Run(ClientProviderCallsTheHostedServiceThroughThePoolOnOwnThread);
        }

        private void ClientProviderCallsTheHostedServiceThroughThePoolOnOwnThread()
        {
            const string uri = "net.tcp://127.0.0.1:18301/echo";
            using (Host(uri))
            using (var client = new InsecureClientProvider<IEchoService>(uri))
            {
                // Two GetClient calls in a row check that repeated calls through the provider both
                // reach the host.
                Assert.Equal("echo a", client.GetClient().Echo("a"));
                Assert.Equal("echo b", client.GetClient().Echo("b"));
            }

            // The wrapper closed the first host, so the address is free again.
            using (Host(uri))
            using (var client = new InsecureClientProvider<IEchoService>(uri))
            {
                Assert.Equal("echo c", client.GetClient().Echo("c"));
            }
        }

        /// <summary>
        /// Acts as both pool and channel. Take wraps the pool itself in the item, so the proxy's
        /// calls land on Echo here, and Echo counts each call and throws the next queued exception,
        /// if any. The counters record how often the proxy disposes and reports failing channels.
        /// </summary>
        private sealed class FlakyPool : IChannelPool<IEchoService>, IEchoService
        {
            public readonly System.Collections.Generic.Queue<Exception> Failures = new System.Collections.Generic.Queue<Exception>();
            public int Calls, Flushes, Disposed;

            public ChannelPoolItem<IEchoService> Take() { return new ChannelPoolItem<IEchoService>(null, this); }
            public void Return(ChannelPoolItem<IEchoService> channel) { }
            public void Dispose(ChannelPoolItem<IEchoService> channel) { Disposed++; }
            public void NoteException(ChannelPoolItem<IEchoService> channel, CommunicationException communicationException) { Flushes++; }

            public string Echo(string text)
            {
                Calls++;
                if (Failures.Count > 0) throw Failures.Dequeue();
                return "echo " + text;
            }

            public void Fail(string message) { }
            public string Who() { return null; }
            public Shape Grow(Shape[] shapes, int by) { return null; }
            public void Keep(Shape shape) { }
        }

        /// <summary>
        /// Rows trace the retry rules. Four EndpointNotFound failures and then a success take five
        /// calls. Four Communication failures end in an error after four calls. A FaultException is
        /// not retried, and doNotRetry stops at the first failure.
        /// </summary>
        [Theory]
        [InlineData("EndpointNotFound", 4, false, true, 5)]
        [InlineData("Communication", 4, false, false, 4)]
        [InlineData("Fault", 1, false, false, 1)]
        [InlineData("EndpointNotFound", 1, true, false, 1)]
        public void ProxyRetriesTransportFailuresButNotFaults(string kind, int failures, bool doNotRetry, bool succeeds, int calls)
        {
            var pool = new FlakyPool();
            for (var i = 0; i < failures; i++)
            {
                pool.Failures.Enqueue(kind == "Fault" ? new FaultException("no") : kind == "Communication" ? new CommunicationException("cut") : new EndpointNotFoundException("gone"));
            }

            var proxy = new ChannelPerCallProxy<IEchoService>(pool, doNotRetry).GetProxy();
            var error = Record.Exception(() => proxy.Echo("x"));

            Assert.Equal(succeeds, error == null);
            Assert.Equal(calls, pool.Calls);
            // Every failed call disposes its channel, and every failure except one that reaches
            // the caller is reported through NoteException. Four retried failures then success
            // give 4 and 4, while four Communication failures give 4 disposals and 3 reports.
            Assert.Equal(Math.Min(failures, calls), pool.Disposed);
            Assert.Equal(succeeds ? failures : calls - 1, pool.Flushes);
            if (!succeeds)
            {
                Assert.Equal(kind + "Exception", error.GetType().Name);
            }
        }

        [Fact]
        public void PoolReusesReturnedChannelsAndFlushesThemOnACommunicationFailure()
        {
            OwnThread.Run(PoolReusesReturnedChannelsAndFlushesThemOnACommunicationFailureOnOwnThread);
        }

        private void PoolReusesReturnedChannelsAndFlushesThemOnACommunicationFailureOnOwnThread()
        {
            const string uri = "net.tcp://127.0.0.1:18302/echo";
            using (Host(uri))
            using (var factory = ChannelPool<IEchoService>.CreateTcpChannelFactory(new Uri(uri), new IChannelFactoryConfiguration[0]))
            {
                // Taking after Return must hand back the same item, so an idle channel is reused.
                var pool = new ChannelPool<IEchoService>(factory);
                var first = pool.Take();
                first.Channel.Echo("e");
                pool.Return(first);
                Assert.Same(first, pool.Take());
                // The item is back in the pool when the failure is noted, so the test covers
                // closing an idle pooled channel and then building a new one.
                pool.Return(first);

                pool.NoteException(first, new CommunicationException("cut"));

                Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)first.Channel).State);
                Assert.NotSame(first, pool.Take());
            }
        }

        [Fact]
        public void MulticastPoolFallsBackToTcpAndFlushesOnSocketErrors()
        {
            OwnThread.Run(MulticastPoolFallsBackToTcpAndFlushesOnSocketErrorsOnOwnThread);
        }

        private void MulticastPoolFallsBackToTcpAndFlushesOnSocketErrorsOnOwnThread()
        {
            const string uri = "net.tcp://127.0.0.1:18303/echo";
            using (Host(uri))
            using (var pool = new MulticastChannelPool<IEchoService>(new Uri(uri)) { SkipPipe = true })
            {
                // With SkipPipe set, this first call is expected to reach the net.tcp host through
                // a per-call proxy over the pool.
                Assert.Equal("echo c", new ChannelPerCallProxy<IEchoService>(pool).GetProxy().Echo("c"));

                var item = pool.Take();
                // Two Takes in a row are expected to share one channel factory.
                Assert.Same(item.ChannelFactory, pool.Take().ChannelFactory);
                item.Channel.Echo("e");
                pool.Return(item);
                // The failure wraps a SocketException, which is the inner cause this pool is
                // expected to flush on.
                pool.NoteException(item, new CommunicationException("cut", new System.Net.Sockets.SocketException()));
                Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)item.Channel).State);
                Assert.NotSame(item, pool.Take());
            }
        }

        [Fact]
        public void ServerExceptionIsLoggedAndMarshalledAsItsOwnType()
        {
            OwnThread.Run(ServerExceptionIsLoggedAndMarshalledAsItsOwnTypeOnOwnThread);
        }

        private void ServerExceptionIsLoggedAndMarshalledAsItsOwnTypeOnOwnThread()
        {
            const string uri = "net.tcp://127.0.0.1:18304/echo";
            // Capture starts before the host opens so the server-side error write is recorded.
            var log = TestEventLog.Start();
            using (Host(uri))
            using (var client = new InsecureClientProvider<IEchoService>(uri))
            {
                Assert.NotNull(Record.Exception(() => client.GetClient().Fail("boom")));
                // A later call on the same provider must still succeed after the fault.
                Assert.Equal("echo d", client.GetClient().Echo("d"));
            }
            // Mono's dispatcher hands the error handler the TargetInvocationException around it.
            Assert.Contains(log.Messages(), m => m.Contains("System.InvalidOperationException: boom"));

            // The fault the service's error handler writes, read by the client's inspector. (Mono's
            // channel throws on a fault reply before the inspectors see it.)
            var errorHandler = (System.ServiceModel.Dispatcher.IErrorHandler)typeof(FaultLoggingServiceBehavior).GetField("_errorHandler", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Both are private static fields read by reflection. Renaming either one makes
            // GetField return null, and this line then fails with a NullReferenceException at run
            // time.
            var inspector = (System.ServiceModel.Dispatcher.IClientMessageInspector)typeof(ExceptionMarshallingEndpointBehavior).GetField("_messageInspector", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            System.ServiceModel.Channels.Message fault = null;
            // ProvideFault fills the ref message from the exception. The inspector is then
            // expected to throw, not return, an exception of the original type and message.
            errorHandler.ProvideFault(new InvalidOperationException("boom"), System.ServiceModel.Channels.MessageVersion.Soap12WSAddressing10, ref fault);
            var error = Record.Exception(() => inspector.AfterReceiveReply(ref fault, null));
            Assert.IsType<InvalidOperationException>(error);
            Assert.Equal("boom", error.Message);
        }

        /// <summary>
        /// Keeps only the first transfer traced for the Who operation: the activity current when
        /// the transfer fires and the one it transfers to. Write and WriteLine do nothing because
        /// only transfers matter here.
        /// </summary>
        private sealed class ActivityListener : TraceListener
        {
            public Guid From, To;

            public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId)
            {
                if (message == "IEchoService.Who" && From == Guid.Empty)
                {
                    From = Trace.CorrelationManager.ActivityId;
                    To = relatedActivityId;
                }
            }

            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }

        [Fact]
        public void ActivityAndIdentityHeaderReachTheService()
        {
            OwnThread.Run(ActivityAndIdentityHeaderReachTheServiceOnOwnThread);
        }

        private void ActivityAndIdentityHeaderReachTheServiceOnOwnThread()
        {
            const string uri = "net.tcp://127.0.0.1:18305/echo";
            // ApplicationId 7 shows up in Who's output between the two Guids.
            var header = new IdentityHeader { UserId = Guid.NewGuid(), ApplicationId = 7, SessionId = Guid.NewGuid() };
            var activity = Guid.NewGuid();
            var listener = new ActivityListener();
            // The level and listener belong to a shared trace source. The finally block puts both
            // back and clears the activity id so other tests run as before.
            var level = IxlaNo.Tracing.Tracer.Source.Switch.Level;
            IxlaNo.Tracing.Tracer.Source.Switch.Level = SourceLevels.ActivityTracing;
            IxlaNo.Tracing.Tracer.Source.Listeners.Add(listener);
            try
            {
                using (Host(uri, new UserContextServiceHostConfiguration(), new ThreadPrincipalServiceHostConfiguration()))
                using (var factory = ChannelPool<IEchoService>.CreateTcpChannelFactory(new Uri(uri), new IChannelFactoryConfiguration[0]))
                {
                    var proxy = new ChannelPerCallProxy<IEchoService>(new ChannelPool<IEchoService>(factory), header.CreateMessageHeader()).GetProxy();
                    // Set just before the call so it is the caller's activity when the proxy sends
                    // the request.
                    Trace.CorrelationManager.ActivityId = activity;
                    var who = proxy.Who();

                    // The user context; the thread principal needs the ServiceAuthorizationManager, which Mono never calls.
                    Assert.StartsWith(header.UserId + "/7/" + header.SessionId + "|", who);
                    // The operation runs in its own activity, transferred from the caller's.
                    Assert.Equal(activity, listener.From);
                    // From equal to the caller's id and To different from it shows that the
                    // service switched into a new activity.
                    Assert.NotEqual(activity, listener.To);
                }
            }
            finally
            {
                Trace.CorrelationManager.ActivityId = Guid.Empty;
                IxlaNo.Tracing.Tracer.Source.Listeners.Remove(listener);
                IxlaNo.Tracing.Tracer.Source.Switch.Level = level;
            }
        }

        [Fact]
        public void NetDataContractFormatCarriesADerivedType()
        {
            OwnThread.Run(NetDataContractFormatCarriesADerivedTypeOnOwnThread);
        }

        private void NetDataContractFormatCarriesADerivedTypeOnOwnThread()
        {
            const string uri = "net.tcp://127.0.0.1:18306/echo";
            using (Host(uri))
            using (var client = new InsecureClientProvider<IEchoService>(uri))
            {
                // Grow receives a Circle typed as Shape. Keep sends a default Circle, and the
                // static Kept lets the test check which type the service received.
                var result = client.GetClient().Grow(new Shape[] { new Circle { Size = 1, Colour = "red" } }, 2);
                client.GetClient().Keep(new Circle());
                Assert.Equal("red", Assert.IsType<Circle>(result).Colour);
                Assert.Equal(3, result.Size);
                Assert.IsType<Circle>(EchoService.Kept);
            }
        }
    }
}
