/*
 * Supplies IIndexResponse clients through the secure base provider, forwarding the service URI,
 * both certificate distinguished names in order, and null.
 */
using IxlaNo.Wcf;
using Spicy.Primitives;

namespace Spicy.Proxies
{
    public class IndexResponseClientProvider : SecureClientProvider<IIndexResponse>
    {
        public IndexResponseClientProvider(string serviceUri, string certificateDistinguishedName, string identityCertificateDistinguishedName) :
            base(serviceUri, certificateDistinguishedName, identityCertificateDistinguishedName, null)
        {
        }
    }
}
