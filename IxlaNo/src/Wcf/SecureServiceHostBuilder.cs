/*
 * Service host builder set up with a TCP endpoint secured by a server certificate; it registers
 * the endpoint, the standard host configuration and a certificate-based host configuration. The
 * certificate is either passed in or, in the string constructor, found by distinguished name in
 * the local machine's personal store. Both constructors register the same three parts in the same
 * order.
 */
using IxlaNo.Certificates;
using IxlaNo.IdentityModel.Configuration;
using System;
using System.Security.Cryptography.X509Certificates;

namespace IxlaNo.Wcf
{
    public class SecureServiceHostBuilder : ServiceHostBuilder
    {
        public SecureServiceHostBuilder(Uri uri, X509Certificate2 serverCertificate)
        {
            WithEndpoint(new TcpEndpointFactory(uri, true, serverCertificate));
            WithConfiguration(new StandardServiceHostConfiguration());
            WithConfiguration(new SecureServiceHostConfiguration(serverCertificate));
        }

        public SecureServiceHostBuilder(string uri, string serverCertificateName)
        {
            var serviceUri = new Uri(uri);
            var serverCertificate = new CertificateStore().GetMostRecentDistinguishedNameCertificate(StoreName.My, StoreLocation.LocalMachine, serverCertificateName);
            WithEndpoint(new TcpEndpointFactory(serviceUri, true, serverCertificate));
            WithConfiguration(new StandardServiceHostConfiguration());
            WithConfiguration(new SecureServiceHostConfiguration(serverCertificate));
        }

        public static SecureServiceHostBuilder FromRelyingPartyConfiguration(RelyingPartyConfiguration relyingPartyConfiguration)
        {
            // The configuration's issuer certificate name is passed as the distinguished name for
            // the server certificate lookup.
            return new SecureServiceHostBuilder(relyingPartyConfiguration.Uri, relyingPartyConfiguration.IssuerCertificateName);
        }
    }
}
