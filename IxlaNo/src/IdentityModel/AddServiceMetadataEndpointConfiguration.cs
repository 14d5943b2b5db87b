/*
 * Turns on WSDL retrieval over HTTP GET at the given address and adds a metadata-exchange endpoint
 * with the mex HTTP binding at that same address. It reuses the host's ServiceMetadataBehavior if
 * one exists, and must run before the host opens.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using IxlaNo.Wcf;

namespace IxlaNo.IdentityModel
{
#pragma warning disable 0618 // disable deprecated warning
    [Obsolete]
    public class AddServiceMetadataEndpointConfiguration
        : IServiceHostConfiguration
    {
        private readonly Uri _mexUri;

        public AddServiceMetadataEndpointConfiguration(Uri mexUri)
        {
            _mexUri = mexUri;
        }

        public void Configure(ServiceHost host)
        {
            var serviceMetadataBehavior = host.Description.Behaviors.FindOrCreate<ServiceMetadataBehavior>();
            serviceMetadataBehavior.HttpGetEnabled = true;
            serviceMetadataBehavior.HttpGetUrl = _mexUri;

            // The GET page and the mex endpoint share one URI.
            host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexHttpBinding(), _mexUri);
        }
    }
#pragma warning restore 0618
}
