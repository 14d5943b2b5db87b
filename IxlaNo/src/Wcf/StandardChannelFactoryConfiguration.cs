using System.ServiceModel;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// Rethrows exceptions marshalled by the service's fault logging and sends the current
    /// activity along with each call.
    /// </summary>
    public class StandardChannelFactoryConfiguration : IChannelFactoryConfiguration
    {
        public void Configure<TInterface>(ChannelFactory<TInterface> factory)
        {
            factory.Endpoint.Behaviors.FindOrCreate<ExceptionMarshallingEndpointBehavior>();
            factory.Endpoint.Behaviors.FindOrCreate<ActivityTracingEndpointBehavior>();
        }
    }
}
