/*
 * Carries the trace activity ID across WCF calls in a message header. On the client side, one
 * shared inspector adds the current Trace.CorrelationManager.ActivityId to every outgoing request.
 * On the service side, one shared initializer is added to each dispatch operation. It reads that
 * header before the operation runs and restores the previous ID afterwards. The header name and
 * namespace written by the inspector must match the ones the initializer looks up, or the service
 * never finds the header.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// An ActivityTracingEndpoint behavior that applies the client and dispatch behaviors specific to activity tracing.
    /// </summary>
    public sealed class ActivityTracingEndpointBehavior : IEndpointBehavior
    {
        private static readonly CallContextInitializer _callContextInitializer = new CallContextInitializer();
        private static readonly ClientMessageInspector _clientMessageInspector = new ClientMessageInspector();

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(_clientMessageInspector);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            var operations = endpointDispatcher.DispatchRuntime.Operations;

            // Covers the operations present when the behavior is applied, and each one gets the
            // same static initializer, which holds no per-call fields.
            foreach (var operation in operations)
            {
                operation.CallContextInitializers.Add(_callContextInitializer);
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// An ICallContextInitializer that applies the activity in the TraceActivityID header as the current activity.
        /// </summary>
        private sealed class CallContextInitializer : ICallContextInitializer
        {
            /// <summary>
            /// Reads the header body as a Guid whose element name and namespace match what
            /// MessageHeader&lt;Guid&gt;.GetUntypedHeader writes on the client.
            /// </summary>
            static readonly XmlObjectSerializer _serializer = new DataContractSerializer(typeof(Guid), "TraceActivityID", "http://ixlano.com");

            public object BeforeInvoke(InstanceContext instanceContext, System.ServiceModel.IClientChannel channel, Message message)
            {
                var index = message.Headers.FindHeader("TraceActivityID", "http://ixlano.com");
                // The current ID is captured before any change and returned as correlation state
                // so AfterInvoke can put it back. When the header is missing, the ID is left as is
                // but is still restored.
                var previous = Trace.CorrelationManager.ActivityId;
                if (index >= 0)
                {
                    Trace.CorrelationManager.ActivityId = message.Headers.GetHeader<Guid>(index, _serializer);
                }
                return previous;
            }

            public void AfterInvoke(object correlationState)
            {
                // Restores the ID that was current before the operation, so an ID taken from one
                // request does not stay on the thread for later work.
                Trace.CorrelationManager.ActivityId = (Guid)correlationState;
            }
        }

        /// <summary>
        /// An IClientMessageInspector that adds the current activity as a message header.
        /// </summary>
        private sealed class ClientMessageInspector : IClientMessageInspector
        {
            static readonly object _state = new object();

            public object BeforeSendRequest(ref Message request, System.ServiceModel.IClientChannel channel)
            {
                // Sends whatever ID is current, including Guid.Empty when no activity has been
                // set.
                var header = new System.ServiceModel.MessageHeader<Guid>(Trace.CorrelationManager.ActivityId);
                request.Headers.Add(header.GetUntypedHeader("TraceActivityID", "http://ixlano.com"));
                // The returned object is only a placeholder, because AfterReceiveReply ignores its
                // correlation state.
                return _state;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
            }
        }
    }
}
