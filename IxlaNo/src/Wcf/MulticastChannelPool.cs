/*
 * Client channel pool that reaches one service URI over named pipe, TCP or HTTP. The pipe factory
 * is built in the constructor; the TCP and HTTP factories are built on first use. Each new channel
 * is tried on pipe, then TCP, then HTTP, skipping any transport that has been switched off, and
 * idle channels of every transport share one stack. NoteException empties the stack on
 * transport-level errors, logs other inner exceptions, and on an address filter mismatch
 * permanently switches off pipe or TCP for this pool. Dispose closes whichever factories exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace IxlaNo.Wcf
{
    public class MulticastChannelPool<T> : IChannelPool<T>, IDisposable
    {
        public MulticastChannelPool(Uri uri, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate, System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate) : this(uri, clientCertificate, serverCertificate, new IChannelFactoryConfiguration[0])
        {
        }

        public MulticastChannelPool(Uri uri, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate, System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfigurations)
        {
            _pipeChannelFactory = CreatePipeChannelFactory(uri, additionalConfigurations);
            // Lazy defers building the TCP and HTTP factories until CreateChannel first needs
            // them; its default mode is thread-safe, so concurrent callers share one factory.
            _tcpChannelFactory = new Lazy<ChannelFactory<T>>(() => CreateTcpChannelFactory(uri, clientCertificate, serverCertificate, additionalConfigurations));
            _httpChannelFactory = new Lazy<ChannelFactory<T>>(() => CreateHttpChannelFactory(uri, clientCertificate, serverCertificate, additionalConfigurations));
        }

        public MulticastChannelPool(Uri uri) : this(uri, new IChannelFactoryConfiguration[0])
        {
        }

        public MulticastChannelPool(Uri uri, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            _pipeChannelFactory = CreatePipeChannelFactory(uri, additionalConfiguration);
            _tcpChannelFactory = new Lazy<ChannelFactory<T>>(() => CreateTcpChannelFactory(uri, additionalConfiguration));
            _httpChannelFactory = new Lazy<ChannelFactory<T>>(() => CreateHttpChannelFactory(uri, additionalConfiguration));
        }

        /// <summary>
        /// Read each time a new channel is created, so changing it affects only new channels; pipe
        /// channels already in the stack stay in use.
        /// </summary>
        public bool SkipPipe { get; set; }

        public ChannelPoolItem<T> Take()
        {
            ChannelPoolItem<T> channel;
            // The stack can hold channels of any transport; a pipe channel popped here is reused
            // even if pipe has been switched off since.
            if (_channelPool.TryPop(out channel))
            {
                return channel;
            }
            return CreateChannel();
        }

        public void Return(ChannelPoolItem<T> channel)
        {
            _channelPool.Push(channel);
        }

        public void Dispose(ChannelPoolItem<T> channel)
        {
            var clientChannel = channel.Channel as IClientChannel;
            clientChannel.CloseOrAbort();
        }

        public void NoteException(ChannelPoolItem<T> channel, CommunicationException communicationException)
        {
            if (communicationException.InnerException != null)
            {
                var ex = communicationException.InnerException;
                // Transport-level failures drop every idle channel, whatever transport it uses;
                // the failing channel itself is left to the caller.
                if (ex is PipeException || ex is SocketException || ex is WebException)
                {
                    ChannelPoolItem<T> stale;
                    while (_channelPool.TryPop(out stale))
                    {
                        Dispose(stale);
                    }
                }
                else
                {
                    // Other inner exceptions are only logged and the pool is left as it is.
                    IxlaNo.Logging.SystemLog.LogException(communicationException.InnerException);
                }
            }
            else if (communicationException.Message.Contains("AddressFilter mismatch"))
            {
                // With no inner exception, an address filter mismatch in the message text switches
                // off the transport of the failing channel for the rest of this pool's life.
                if (channel.ChannelFactory == _pipeChannelFactory)
                {
                    // CompareExchange sets the flag from 0 to 1 atomically, and no code sets it
                    // back; HTTP has no flag, so it always remains available.
                    Interlocked.CompareExchange(ref _disablePipe, 1, 0);
                }
                else if (_tcpChannelFactory.IsValueCreated && channel.ChannelFactory == _tcpChannelFactory.Value)
                {
                    Interlocked.CompareExchange(ref _disableTcp, 1, 0);
                }
            }
        }

        /// <summary>
        /// Only factories that were actually built are closed, so Dispose never builds one.
        /// </summary>
        public void Dispose()
        {
            _pipeChannelFactory.CloseOrAbort();
            if (_tcpChannelFactory.IsValueCreated) _tcpChannelFactory.Value.CloseOrAbort();
            if (_httpChannelFactory.IsValueCreated) _httpChannelFactory.Value.CloseOrAbort();
        }

        private ChannelPoolItem<T> CreateChannel()
        {
            // Pipe comes first unless the caller skipped it or an address mismatch switched it
            // off.
            if (!SkipPipe && _disablePipe == 0)
            {
                var channel = _pipeChannelFactory.CreateChannel();
                // Unlike ChannelPool, the channel is opened here so a missing endpoint shows up
                // now; only EndpointNotFoundException aborts the channel and moves on to the next
                // transport, while other open errors reach the caller.
                try
                {
                    (channel as IChannel).Open();
                    return new ChannelPoolItem<T>(_pipeChannelFactory, channel);
                }
                catch (EndpointNotFoundException)
                {
                    (channel as IChannel).Abort();
                }
            }

            // E.g. with pipe switched off and no TCP listener, this block aborts its channel and
            // control reaches the HTTP fallback below.
            if (_disableTcp == 0)
            {
                var channel = _tcpChannelFactory.Value.CreateChannel();
                try
                {
                    (channel as IChannel).Open();
                    return new ChannelPoolItem<T>(_tcpChannelFactory.Value, channel);
                }
                catch (EndpointNotFoundException)
                {
                    (channel as IChannel).Abort();
                }
            }

            // HTTP is the last resort: its channel is not opened here, so any failure shows up on
            // the first call, where ChannelPerCallProxy deals with it.
            return new ChannelPoolItem<T>(_httpChannelFactory.Value, _httpChannelFactory.Value.CreateChannel());
        }

        private static ChannelFactory<T> CreatePipeChannelFactory(Uri uri, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            // The pipe factory gets only the standard configuration; certificates are added only
            // for TCP and HTTP.
            return CreateChannelFactory(new ChannelFactoryBuilder(new NamedPipeEndpointFactory(uri)).WithConfiguration(new StandardChannelFactoryConfiguration()), additionalConfiguration);
        }

        private static ChannelFactory<T> CreateTcpChannelFactory(Uri uri, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate, System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            return CreateChannelFactory(new ChannelFactoryBuilder(new TcpEndpointFactory(uri, false, serverCertificate)).WithConfiguration(new StandardChannelFactoryConfiguration()).WithConfiguration(new SecureChannelFactoryConfiguration(clientCertificate)), additionalConfiguration);
        }

        private static ChannelFactory<T> CreateTcpChannelFactory(Uri uri, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            return CreateChannelFactory(new ChannelFactoryBuilder(new TcpEndpointFactory(uri, false, null)).WithConfiguration(new StandardChannelFactoryConfiguration()), additionalConfiguration);
        }

        private static ChannelFactory<T> CreateHttpChannelFactory(Uri uri, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate, System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            return CreateChannelFactory(new ChannelFactoryBuilder(new HttpEndpointFactory(uri, false, serverCertificate)).WithConfiguration(new StandardChannelFactoryConfiguration()).WithConfiguration(new SecureChannelFactoryConfiguration(clientCertificate)), additionalConfiguration);
        }

        private static ChannelFactory<T> CreateHttpChannelFactory(Uri uri, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            return CreateChannelFactory(new ChannelFactoryBuilder(new HttpEndpointFactory(uri, false, null)).WithConfiguration(new StandardChannelFactoryConfiguration()), additionalConfiguration);
        }

        private static ChannelFactory<T> CreateChannelFactory(ChannelFactoryBuilder builder, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            // Additional configurations get the default priority, so they run after the built-in
            // ones, in collection order.
            foreach (var configuration in additionalConfiguration)
            {
                builder.WithConfiguration(configuration);
            }

            return builder.CreateChannelFactory<T>();
        }

        private readonly ConcurrentStack<ChannelPoolItem<T>> _channelPool = new ConcurrentStack<ChannelPoolItem<T>>();
        private readonly Lazy<ChannelFactory<T>> _httpChannelFactory;
        private readonly Lazy<ChannelFactory<T>> _tcpChannelFactory;
        private readonly ChannelFactory<T> _pipeChannelFactory;
        /// <summary>
        /// 0 means the transport is enabled and 1 means switched off; int fields are used so
        /// Interlocked.CompareExchange can set them.
        /// </summary>
        private int _disablePipe = 0;
        private int _disableTcp = 0;
    }
}
