/*
 * Raises the message size limits, reader quotas and timeouts on the three binding kinds to the
 * same values. Also builds endpoint addresses that give clients the server certificate as the
 * expected identity. The overloads differ only in whether the binding exposes MaxBufferSize.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public static class Bindings
    {
        public static void ApplyDefaults(WSHttpBindingBase binding)
        {
            // The limit is 1,000,000,000 + 167,772,160 = 1,167,772,160 bytes. It is computed in
            // int arithmetic and stays below int.MaxValue, so it also fits the int-typed reader
            // quotas.
            binding.MaxReceivedMessageSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.ReaderQuotas.MaxStringContentLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
        }

        public static void ApplyDefaults(NetTcpBinding binding)
        {
            binding.MaxReceivedMessageSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            // Kept equal to MaxReceivedMessageSize, which WCF requires when the binding uses
            // buffered transfer.
            binding.MaxBufferSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.ReaderQuotas.MaxStringContentLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
        }

        public static void ApplyDefaults(NetNamedPipeBinding binding)
        {
            binding.MaxReceivedMessageSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.MaxBufferSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.ReaderQuotas.MaxStringContentLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
        }

        /// <summary>
        /// A client endpoint (isService false) expects the server certificate, when there is one,
        /// as the service identity.
        /// </summary>
        internal static EndpointAddress CreateAddress(Uri uri, bool isService, X509Certificate2 serverCertificate)
        {
            // Service endpoints never carry an identity. A client given a certificate gets an X509
            // identity, so WCF checks that the server presents that certificate.
            return isService || serverCertificate == null
                ? new EndpointAddress(uri)
                : new EndpointAddress(uri, EndpointIdentity.CreateX509CertificateIdentity(serverCertificate));
        }
    }
}
