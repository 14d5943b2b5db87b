/*
 * Each operation dispatched on a service endpoint runs inside a Tracer bounded activity named
 * after its contract and operation; for example, operation Submit on contract Orders gives
 * Orders.Submit. ApplyDispatchBehavior adds one call context initializer per operation. The
 * dispatcher calls its BeforeInvoke before the service method and passes the activity returned
 * there to AfterInvoke, which disposes it and so restores the previous ActivityId. The client and
 * binding hooks do nothing.
 */
using IxlaNo.Tracing;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// An OperationTracingEndpoint behavior that traces each dispatched operation as a bounded activity.
    /// </summary>
    public sealed class OperationTracingEndpointBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Client proxies get no tracing.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            var operations = endpointDispatcher.DispatchRuntime.Operations;

            foreach (var operation in operations)
            {
                // The activity name is built once per operation here, not once per call.
                operation.CallContextInitializers.Add(new CallContextInitializer(string.Format("{0}.{1}", endpoint.Contract.Name, operation.Name)));
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// An ICallContextInitializer that starts the operation's activity before the call and ends it after.
        /// </summary>
        private sealed class CallContextInitializer : ICallContextInitializer
        {
            private readonly string _activityName;

            public CallContextInitializer(string activityName)
            {
                _activityName = activityName;
            }

            public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
            {
                // The activity returned here is the correlation state that the dispatcher passes
                // to AfterInvoke for the same call.
                return Tracer.StartBoundedActivity(_activityName);
            }

            public void AfterInvoke(object correlationState)
            {
                ((IDisposable)correlationState).Dispose();
            }
        }
    }
}
