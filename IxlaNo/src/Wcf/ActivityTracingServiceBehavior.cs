/*
 * Attaches the activity tracing and operation tracing endpoint behaviors to every endpoint of a
 * service when the host builds its dispatchers. As a result, a host needs only this one service
 * behavior to trace all of its endpoints.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// An ActivityTracingServiceBehavior that adds ActivityTracingEndpoint and OperationTracingEndpoint behaviors.
    /// </summary>
    public sealed class ActivityTracingServiceBehavior : IServiceBehavior
    {
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            var endpoints = serviceDescription.Endpoints;

            foreach (var endpoint in endpoints)
            {
                // KeyedByTypeCollection.Add throws if an endpoint already carries a behavior of
                // the same type, so an endpoint that already has either behavior makes this method
                // throw.
                endpoint.Behaviors.Add(new ActivityTracingEndpointBehavior());
                endpoint.Behaviors.Add(new OperationTracingEndpointBehavior());
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }
    }
}
