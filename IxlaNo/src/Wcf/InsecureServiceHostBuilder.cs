/*
 * Service host builder set up with a plain TCP endpoint, no server certificate, and the standard
 * host configuration; the string and configuration constructors only parse a URI and pass it on.
 */
using IxlaNo.Configuration;
using System;

namespace IxlaNo.Wcf
{
    public class InsecureServiceHostBuilder : ServiceHostBuilder
    {
        public InsecureServiceHostBuilder(Uri uri)
        {
            WithEndpoint(new TcpEndpointFactory(uri, true, null));
            WithConfiguration(new StandardServiceHostConfiguration());
        }

        public InsecureServiceHostBuilder(string uri) : this(new Uri(uri))
        {
        }

        public InsecureServiceHostBuilder(WebServiceConfiguration taskManagerService) : this(new Uri(taskManagerService.Uri))
        {
        }
    }
}
