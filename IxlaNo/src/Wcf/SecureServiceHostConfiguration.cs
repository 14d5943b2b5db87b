/*
 * Sets the certificate that a service host presents to its clients; ServiceHostBuilder applies it
 * after the endpoints have been added.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public class SecureServiceHostConfiguration : IServiceHostConfiguration
    {
        public SecureServiceHostConfiguration(X509Certificate2 serverCertificate)
        {
            _serverCertificate = serverCertificate;
        }

        public void Configure(ServiceHost host)
        {
            host.Credentials.ServiceCertificate.Certificate = _serverCertificate;
        }

        private readonly X509Certificate2 _serverCertificate;
    }
}
