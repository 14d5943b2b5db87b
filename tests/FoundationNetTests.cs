/*
 * Runs a local echo server on a fixed loopback port and checks the TCP stream-owner providers
 * against it, along with host-name and address helpers. xUnit builds a new instance per fact, so
 * the constructor opens the listener and Dispose stops it, which ends the accept loop. _accepted
 * counts accepted connections across threads, letting facts tell fresh connections from reused
 * ones. Echo sends one byte and reads it back to prove an owner's connection works.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IxlaNo.Configuration;
using IxlaNo.Net;
using Xunit;

namespace Tests
{
    public class TcpStreamOwnerTests : IDisposable
    {
        private const int Port = 18101;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, Port);
        /// <summary>
        /// Incremented on the accept thread and read with Volatile.Read in the facts.
        /// </summary>
        private int _accepted;

        public TcpStreamOwnerTests()
        {
            // ReuseAddress lets the next fact's listener bind the same fixed port right after the
            // previous one stopped.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Task.Run(() => AcceptLoop());
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        /// <summary>
        /// Echoes each byte it receives back to the sender, one connection per thread.
        /// </summary>
        private void AcceptLoop()
        {
            // Stopping the listener makes AcceptTcpClient throw, and the catches below end the
            // loop quietly.
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    Interlocked.Increment(ref _accepted);
                    Task.Run(() =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            int b;
                            // ReadByte returns -1 once the client closes, which ends the echo and
                            // disposes that connection.
                            while ((b = stream.ReadByte()) >= 0)
                                stream.WriteByte((byte)b);
                        }
                    });
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static TcpClientConfiguration Config(int port)
        {
            // The configured provider fact reads several of these values back from the opened
            // client.
            return new TcpClientConfiguration
            {
                IPEndpoint = new IPEndpointConfiguration { Address = "localhost", Port = port },
                NoDelay = true,
                ReceiveBufferSize = 4096,
                SendTimeout = 2000,
                ReceiveTimeout = 2000,
                LingerState = new LingerOptionConfiguration { Enabled = true, LingerTime = 1 },
            };
        }

        private static byte Echo(IStreamOwner owner, byte value)
        {
            var stream = owner.GetStream();
            stream.WriteByte(value);
            // The providers wrap the stream in a BufferedStream, so without Flush the byte would
            // stay buffered and the read would wait.
            stream.Flush();
            return (byte)stream.ReadByte();
        }

        [Fact]
        public void PooledConnectionsAreCappedAndReused()
        {
            // A pool capped at one connection, with each stream wrapped in a BufferedStream.
            using (var pool = new PoolingTcpStreamOwnerProvider(Config(Port), 1, stream => new BufferedStream(stream)))
            {
                var first = pool.GetStreamOwner();
                Assert.Equal(1, Echo(first, 1));

                var second = pool.GetStreamOwner();
                var waiting = Task.Run(() => Echo(second, 2));
                // While first holds the only connection, the second echo is expected to block.
                Assert.False(waiting.Wait(200));

                first.Dispose();
                // Disposing first returns the connection, so the waiting echo gets it.
                Assert.True(waiting.Wait(5000));
                Assert.Equal(2, waiting.Result);
                // A second GetStream on the same owner is expected to throw.
                Assert.Throws<InvalidOperationException>(() => second.GetStream());
                second.Dispose();
                // Only one accept happened, so the pooled connection was reused.
                Assert.Equal(1, Volatile.Read(ref _accepted));
            }
        }

        [Fact]
        public void ConfiguredProviderOpensANewDecoratedConnectionEachTime()
        {
            var provider = new ConfiguredTcpStreamOwnerProvider(Config(Port), stream => new BufferedStream(stream));
            using (var one = provider.GetStreamOwner())
            using (var two = provider.GetStreamOwner())
            {
                Assert.IsType<BufferedStream>(one.GetStream());
                Assert.True(one.TcpClient.NoDelay);
                Assert.Equal(4096, one.TcpClient.ReceiveBufferSize);
                Assert.Equal(IPAddress.Loopback, ((IPEndPoint)one.TcpClient.Client.RemoteEndPoint).Address);
                Assert.Equal(3, Echo(one, 3));
                Assert.Equal(4, Echo(two, 4));
                one.Dispose();
                // Dispose leaves TcpClient null.
                Assert.Null(one.TcpClient);
            }
            // The accept thread counts asynchronously, so the fact waits until both owners'
            // separate connections have been seen.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref _accepted) == 2, 2000));

            // Nothing listens on the next port.
            Assert.Throws<SocketException>(() => new ConfiguredTcpStreamOwnerProvider(Config(Port + 1)).GetStreamOwner());
        }

        [Fact]
        public void AddressesOfThisMachineResolveAlike()
        {
            var network = new NetworkUtility();
            Assert.Equal(IPAddress.Loopback, network.GetIPAddress("localhost"));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 80), new ConfiguredIPEndpointFactory().GetIPEndpoint(new IPEndpointConfiguration { Address = "localhost", Port = 80 }));

            // An empty string counts as local, while null throws.
            Assert.True(network.IsMachineLocal(""));
            Assert.True(network.IsMachineLocal("::1"));
            Assert.True(network.IsMachineLocal(Dns.GetHostName()));
            Assert.False(network.IsMachineLocal("192.0.2.1"));
            Assert.Throws<ArgumentNullException>(() => network.IsMachineLocal(null));

            // Names are compared after resolution, so a different case still matches the loopback
            // literal.
            Assert.True(network.DoAddressesResolveEqual("LOCALHOST", "127.0.0.1"));
            Assert.False(network.DoAddressesResolveEqual("127.0.0.1", "192.0.2.1"));
            Assert.True(network.DoAddressesResolveEqual("192.0.2.1", "192.0.2.1"));
            Assert.True(network.IsValidAddress("192.0.2.1"));
            Assert.True(network.IsValidAddress("localhost"));
        }
    }
}
