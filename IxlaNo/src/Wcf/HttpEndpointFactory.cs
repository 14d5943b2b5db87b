using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// An HTTP endpoint at the host, port and path of the given address: plain http without a
    /// server certificate, else https with client certificates. A client endpoint (isService
    /// false) expects the server certificate as the service identity.
    /// </summary>
    public class HttpEndpointFactory : IServiceEndpointFactory
    {
        public HttpEndpointFactory(Uri uri, bool isService, X509Certificate2 serverCertificate)
        {
            _uri = uri;
            _isService = isService;
            _serverCertificate = serverCertificate;
        }

        public ServiceEndpoint CreateServiceEndpoint(ContractDescription description)
        {
            var binding = new WSHttpBinding(_serverCertificate == null ? SecurityMode.None : SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            Bindings.ApplyDefaults(binding);

            var uri = new UriBuilder(_uri) { Scheme = _serverCertificate == null ? Uri.UriSchemeHttp : Uri.UriSchemeHttps }.Uri;
            return new ServiceEndpoint(description, binding, Bindings.CreateAddress(uri, _isService, _serverCertificate));
        }

        private readonly Uri _uri;
        private readonly bool _isService;
        private readonly X509Certificate2 _serverCertificate;
    }
}
