/*
 * Registers a WCF behavior chain that gives each service operation a per-call user context. The
 * service behavior adds one endpoint behavior to every endpoint, and that behavior adds one call
 * context initializer to every dispatch operation. Before an operation runs, the initializer
 * builds a UserContext from the message's identity header and stores it in
 * ThreadLocal.UserContext. It clears that value afterwards. Configure has to run before the host
 * opens, because ApplyDispatchBehavior is called while the host builds its dispatch runtime.
 */
using IxlaNo.IdentityModel;
using IxlaNo.Wcf;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Adapter.Wcf
{
  public sealed class UserContextServiceHostConfiguration : IServiceHostConfiguration
  {
    /// <summary>
    /// One instance is shared by every host configured through this class; it keeps no fields of
    /// its own.
    /// </summary>
    private static readonly ServiceBehavior _serviceBehavior = new ServiceBehavior();

    public void Configure(ServiceHost host)
    {
      host.Description.Behaviors.Add(_serviceBehavior);
    }

    private sealed class ServiceBehavior : IServiceBehavior
    {
      private static readonly EndpointBehavior _endpointBehavior = new EndpointBehavior();

      public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
      {
      }

      public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
      {
      }

      public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
      {
        foreach (ServiceEndpoint endpoint in serviceDescription.Endpoints)
        {
          endpoint.Behaviors.Add(_endpointBehavior);
        }
      }
    }

    private sealed class EndpointBehavior : IEndpointBehavior
    {
      /// <summary>
      /// One initializer is shared by all operations and threads, which works because the per-call
      /// data lives in ThreadLocal and not in this instance.
      /// </summary>
      private static readonly CallContextInitializer _callContextInitializer = new CallContextInitializer();

      public void Validate(ServiceEndpoint endpoint)
      {
      }

      public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
      {
      }

      public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
      {
        foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
        {
          operation.CallContextInitializers.Add(_callContextInitializer);
        }
      }

      public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
      {
      }
    }

    private sealed class CallContextInitializer : ICallContextInitializer
    {
      /// <summary>
      /// Returned from BeforeInvoke as the correlation state; AfterInvoke does not read it.
      /// </summary>
      private readonly object _state = new object();

      public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
      {
        IdentityHeader identityHeader = IdentityHeader.FromMessageHeader(message.Headers);

        // The application, user and session ids come straight from the header and are visible to
        // the operation's code through ThreadLocal.
        ThreadLocal.UserContext = new UserContext(identityHeader.ApplicationId, identityHeader.UserId, identityHeader.SessionId);

        return _state;
      }

      public void AfterInvoke(object correlationState)
      {
        // Clearing the context stops it from carrying over to the next call that runs on this
        // thread.
        ThreadLocal.UserContext = null;
      }
    }
  }
}
