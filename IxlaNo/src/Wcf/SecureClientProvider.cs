/*
 * Builds one net.tcp channel factory from the two certificates and any extra configurations, wraps
 * it in a channel pool, and builds a single proxy over that pool. GetClient returns that same
 * proxy every time, and Dispose closes the factory.
 */
using IxlaNo.Certificates;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// A certificate-secured net.tcp client; both certificates are found by distinguished name in
    /// the local machine's personal store.
    /// </summary>
    public class SecureClientProvider<T> : IClientProvider<T>, IDisposable
    {
        public SecureClientProvider(string uri, string clientCertificateName, string serverCertificateName, IReadOnlyCollection<IChannelFactoryConfiguration> additionalConfigurations)
        {
            // A null collection of extra configurations is treated as none.
            additionalConfigurations = additionalConfigurations ?? new IChannelFactoryConfiguration[0];
            var certificateStore = new CertificateStore();
            // Certificates are looked up once, here, so a certificate renewed later is not used by
            // this instance.
            var clientCertificate = certificateStore.GetMostRecentDistinguishedNameCertificate(StoreName.My, StoreLocation.LocalMachine, clientCertificateName);
            var serverCertificate = certificateStore.GetMostRecentDistinguishedNameCertificate(StoreName.My, StoreLocation.LocalMachine, serverCertificateName);
            _channelFactory = ChannelPool<T>.CreateTcpChannelFactory(new Uri(uri), clientCertificate, serverCertificate, additionalConfigurations);
            _channelPool = new ChannelPool<T>(_channelFactory);
            _proxy = new ChannelPerCallProxy<T>(_channelPool).GetProxy();
        }

        public T GetClient()
        {
            return _proxy;
        }

        public void Dispose()
        {
            // Only the factory is closed here; the pool and the proxy are not disposed.
            _channelFactory.CloseOrAbort();
        }

        private readonly ChannelPool<T> _channelPool;
        private readonly ChannelFactory<T> _channelFactory;
        private readonly T _proxy;
    }
}
