/*
 * Supplies IInternalIndex clients through the insecure base client provider, parsing the given URI
 * string into a Uri first.
 */
using Spicy.Primitives;
using System;

namespace Adapter.Proxies
{
    public class InternalIndexClientProvider : IxlaNo.Wcf.InsecureClientProvider<IInternalIndex>
    {
        public InternalIndexClientProvider(string uri) : base(new Uri(uri), null)
        {
        }
    }
}
