/*
 * Sets the certificate that a client channel factory presents to the server, reusing the
 * endpoint's ClientCredentials behavior if it already has one and adding one if not.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    public class SecureChannelFactoryConfiguration : IChannelFactoryConfiguration
    {
        public SecureChannelFactoryConfiguration(X509Certificate2 clientCertificate)
        {
            _clientCertificate = clientCertificate;
        }

        public void Configure<TInterface>(ChannelFactory<TInterface> factory)
        {
            factory.Endpoint.Behaviors.FindOrCreate<ClientCredentials>().ClientCertificate.Certificate = _clientCertificate;
        }

        private readonly X509Certificate2 _clientCertificate;
    }
}
