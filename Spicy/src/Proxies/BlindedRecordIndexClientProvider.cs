/*
 * Supplies IBlindedRecordIndex clients through the secure base provider, forwarding the service
 * URI, the client and server certificate names, and null.
 */
using IxlaNo.Wcf;
using Spicy.Primitives;

namespace Spicy.Proxies
{
    public class BlindedRecordIndexClientProvider : SecureClientProvider<IBlindedRecordIndex>
    {
        public BlindedRecordIndexClientProvider(string uri, string clientCertificateName, string serverCertificateName) :
            base(uri, clientCertificateName, serverCertificateName, null)
        {
        }
    }
}
