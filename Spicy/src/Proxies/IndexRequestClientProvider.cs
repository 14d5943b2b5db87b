/*
 * Wraps a secure IIndexRequest provider. It asks that provider for a client only once, in the
 * constructor, and hands the same proxy to every GetClient caller. Dispose releases the inner
 * provider, but GetClient does not check whether the object has been disposed.
 */
using IxlaNo.Wcf;
using Spicy.Primitives;
using System;

namespace Spicy.Proxies
{
    public class IndexRequestClientProvider : IClientProvider<IIndexRequest>, IDisposable
    {
        private readonly SecureClientProvider<IIndexRequest> _clientProvider;
        private readonly IIndexRequest _proxy;

        public IndexRequestClientProvider(string serviceUri, string clientCertificateName, string serverCertificateName)
        {
            _clientProvider = new SecureClientProvider<IIndexRequest>(serviceUri, clientCertificateName, serverCertificateName, null);
            _proxy = _clientProvider.GetClient();
        }

        public IIndexRequest GetClient()
        {
            return _proxy;
        }

        public void Dispose()
        {
            _clientProvider.Dispose();
        }
    }
}
