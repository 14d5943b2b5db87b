/*
 * Supplies IEntityLookup clients through the insecure base provider from a URI string.
 */
using IxlaNo.Wcf;
using Spicy.Primitives;

namespace Spicy.Proxies
{
    public class EntityLookupClientProvider : InsecureClientProvider<IEntityLookup>
    {
        public EntityLookupClientProvider(string uri) : base(uri)
        {
        }
    }
}
