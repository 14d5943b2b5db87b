using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// A net.tcp endpoint: no security without a server certificate, else TLS with client
    /// certificates. A client endpoint (isService false) expects the server certificate as the
    /// service identity.
    /// </summary>
    public class TcpEndpointFactory : IServiceEndpointFactory
    {
        public TcpEndpointFactory(Uri uri, bool isService, X509Certificate2 serverCertificate)
        {
            _uri = uri;
            _isService = isService;
            _serverCertificate = serverCertificate;
        }

        public ServiceEndpoint CreateServiceEndpoint(ContractDescription description)
        {
            var binding = new NetTcpBinding(_serverCertificate == null ? SecurityMode.None : SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            Bindings.ApplyDefaults(binding);

            return new ServiceEndpoint(description, binding, Bindings.CreateAddress(_uri, _isService, _serverCertificate));
        }

        private readonly Uri _uri;
        private readonly bool _isService;
        private readonly X509Certificate2 _serverCertificate;
    }
}
