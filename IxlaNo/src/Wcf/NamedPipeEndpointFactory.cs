using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// A named pipe endpoint, without security, at the host and path of the given address.
    /// </summary>
    public class NamedPipeEndpointFactory : IServiceEndpointFactory
    {
        public NamedPipeEndpointFactory(Uri uri)
        {
            _uri = uri;
        }

        public ServiceEndpoint CreateServiceEndpoint(ContractDescription description)
        {
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            Bindings.ApplyDefaults(binding);
            var uri = new UriBuilder(_uri) { Scheme = Uri.UriSchemeNetPipe, Port = -1 }.Uri;
            return new ServiceEndpoint(description, binding, new EndpointAddress(uri));
        }

        private readonly Uri _uri;
    }
}
