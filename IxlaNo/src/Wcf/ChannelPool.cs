/*
 * Thread-safe pool of client channels for one ChannelFactory<T>, kept on a ConcurrentStack so the
 * most recently returned channel is reused first. Take creates a new channel when the stack is
 * empty, Return pushes a channel back, and Dispose closes or aborts one. After a communication
 * error, NoteException closes every idle channel so that later calls start on fresh ones. Static
 * helpers build TCP channel factories through ChannelFactoryBuilder with the standard
 * configuration, an optional client-certificate configuration and any extra configurations from
 * the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace IxlaNo.Wcf
{
    public class ChannelPool<T> : IChannelPool<T>
    {
        private readonly ChannelFactory<T> _channelFactory;
        private readonly ConcurrentStack<ChannelPoolItem<T>> _channelPool = new ConcurrentStack<ChannelPoolItem<T>>();

        public ChannelPool(ChannelFactory<T> channelFactory)
        {
            _channelFactory = channelFactory;
        }

        public ChannelPoolItem<T> Take()
        {
            ChannelPoolItem<T> channel;
            if (_channelPool.TryPop(out channel))
            {
                return channel;
            }

            // The new channel is not opened here, so a connection failure shows up on the first
            // call made through it.
            return new ChannelPoolItem<T>(_channelFactory, _channelFactory.CreateChannel());
        }

        public void Return(ChannelPoolItem<T> channel)
        {
            _channelPool.Push(channel);
        }

        public void Dispose(ChannelPoolItem<T> channel)
        {
            var client = channel.Channel as IClientChannel;
            // The channel is not pushed back, so it simply leaves the pool.
            client.CloseOrAbort();
        }

        /// <summary>
        /// Both parameters go unused: any reported error empties the stack and closes each idle
        /// channel, while channels currently taken stay with their callers.
        /// </summary>
        public void NoteException(ChannelPoolItem<T> channel, CommunicationException communicationException)
        {
            ChannelPoolItem<T> stale;
            while (_channelPool.TryPop(out stale))
            {
                Dispose(stale);
            }
        }

        public static ChannelFactory<T> CreateTcpChannelFactory(Uri uri, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate, System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            // All configurations here use the default priority, so they run in the order added:
            // standard, then certificate, then the additional ones in collection order.
            return CreateChannelFactory(new ChannelFactoryBuilder(new TcpEndpointFactory(uri, false, serverCertificate)).WithConfiguration(new IxlaNo.Wcf.StandardChannelFactoryConfiguration()).WithConfiguration(new SecureChannelFactoryConfiguration(clientCertificate)), additionalConfiguration);
        }

        public static ChannelFactory<T> CreateTcpChannelFactory(Uri uri, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            return CreateChannelFactory(new ChannelFactoryBuilder(new TcpEndpointFactory(uri, false, null)).WithConfiguration(new IxlaNo.Wcf.StandardChannelFactoryConfiguration()), additionalConfiguration);
        }

        private static ChannelFactory<T> CreateChannelFactory(ChannelFactoryBuilder builder, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfiguration)
        {
            // additionalConfiguration must not be null, since foreach over null throws;
            // InsecureClientProvider substitutes an empty array for null.
            foreach (var configuration in additionalConfiguration)
            {
                builder.WithConfiguration(configuration);
            }

            return builder.CreateChannelFactory<T>();
        }
    }
}
