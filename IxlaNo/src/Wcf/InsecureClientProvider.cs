/*
 * Client provider for service T over TCP with no certificates. Every constructor ends in the last
 * one, which builds a TCP channel factory, a ChannelPool on that factory and a ChannelPerCallProxy
 * on the pool. GetClient returns that one proxy every time, and each call on it takes a channel
 * from the pool. Dispose closes or aborts the factory.
 */
using IxlaNo.Configuration;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public class InsecureClientProvider<T> : IClientProvider<T>, IDisposable
    {
        public InsecureClientProvider(string uri) : this(uri, false)
        {
        }

        public InsecureClientProvider(string uri, bool doNotRetry) : this(new Uri(uri), doNotRetry, null)
        {
        }

        public InsecureClientProvider(Uri uri, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfigurations = null) : this (uri, false, additionalConfigurations)
        {
        }

        public InsecureClientProvider(Uri uri, bool doNotRetry, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfigurations)
        {
            // Null becomes an empty array because the factory helper enumerates the collection.
            additionalConfigurations = additionalConfigurations ?? new IChannelFactoryConfiguration[0];
            _channelFactory = ChannelPool<T>.CreateTcpChannelFactory(uri, additionalConfigurations);
            _channelPool = new ChannelPool<T>(_channelFactory);
            // doNotRetry false means ChannelPerCallProxy retries communication errors; true sends
            // them straight back to the caller.
            _proxy = new ChannelPerCallProxy<T>(_channelPool, doNotRetry).GetProxy();
        }

        public static InsecureClientProvider<T> FromWebServiceConfiguration(WebServiceConfiguration relyingPartyConfiguration, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfigurations = null)
        {
            // Providers built from configuration always keep retries on.
            return new InsecureClientProvider<T>(new Uri(relyingPartyConfiguration.Uri), additionalConfigurations);
        }

        public T GetClient()
        {
            return _proxy;
        }

        public void Dispose()
        {
            _channelFactory.CloseOrAbort();
        }

        private readonly ChannelPool<T> _channelPool;
        private readonly ChannelFactory<T> _channelFactory;
        private readonly T _proxy;
    }
}
