/*
 * Supplies IExternalIndex clients through the secure base provider, forwarding the service URI,
 * the two certificate distinguished names in order, and null.
 */
using IxlaNo.Wcf;
using Spicy.Primitives;

namespace Spicy.Proxies
{
    public class ExternalIndexClientProvider : SecureClientProvider<IExternalIndex>
    {
        public ExternalIndexClientProvider(string serviceUri, string certificateDistinguishedName, string identityCertificateDistinguishedName) :
            base(serviceUri, certificateDistinguishedName, identityCertificateDistinguishedName, null)
        {
        }
    }
}
