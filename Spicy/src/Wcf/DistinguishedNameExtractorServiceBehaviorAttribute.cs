/*
 * Adds a service-level attribute that attaches an endpoint behavior to every endpoint, and that
 * behavior in turn adds a call-context initializer to every dispatch operation. Before each
 * operation runs, the initializer reads the caller's distinguished name from the current WCF
 * context through a helper. It stores that name in
 * ThreadLocalCallerContext.CallerDistinguishedName, where service code can read it. Only the
 * dispatch-side hooks do any work; the binding, client and validation hooks are empty.
 */
using Spicy.Primitives;
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Spicy.Wcf
{
    public class DistinguishedNameExtractorServiceBehaviorAttribute : Attribute, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                // A new behavior instance is added to each endpoint in the service description.
                endpoint.Behaviors.Add(new DistinguishedNameExtractorBehavior());
            }
        }

        public void Validate(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
        }
    }

    public class DistinguishedNameExtractorBehavior : IEndpointBehavior 
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                // Each operation gets its own stateless initializer, so every service call on this
                // endpoint sets the caller name first.
                operation.CallContextInitializers.Add(new DistinguishedNameExtractor());
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    public class DistinguishedNameExtractor : ICallContextInitializer
    {
        public void AfterInvoke(object correlationState)
        {
        }

        public object BeforeInvoke(System.ServiceModel.InstanceContext instanceContext, System.ServiceModel.IClientChannel channel, Message message)
        {
            ThreadLocalCallerContext.CallerDistinguishedName = IxlaNo.Wcf.WcfContextHelper.GetDistinguishedNameFromContext();
            // Returns null because AfterInvoke ignores its correlation state.
            return null;
        }
    }
}
