/*
 * Service behavior that installs one shared error handler on every channel dispatcher of a host.
 * The handler passes over communication errors caused by pipe, socket or I/O exceptions and logs
 * every other error except faults. Serializable non-fault exceptions become SOAP faults whose
 * detail is the exception itself, serialized with NetDataContractSerializer, which
 * ExceptionMarshallingEndpointBehavior on the client can turn back into an exception.
 */
using IxlaNo.Logging;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace IxlaNo.Wcf
{
    public sealed class FaultLoggingServiceBehavior : IServiceBehavior
    {
        private static readonly ErrorHandler _errorHandler = new ErrorHandler();

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // OfType skips any dispatcher that is not a ChannelDispatcher.
            var dispatchers = serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>();
            foreach (var dispatcher in dispatchers)
            {
                dispatcher.ErrorHandlers.Add(_errorHandler);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        private sealed class ErrorHandler : IErrorHandler
        {
            /// <summary>
            /// Returning true tells WCF the error is handled; false leaves WCF's default handling
            /// in place.
            /// </summary>
            public bool HandleError(Exception error)
            {
                if (error is CommunicationException) {
                    // Transport failures such as a broken pipe or socket return at once, without
                    // logging.
                    if (error.InnerException is PipeException || error.InnerException is SocketException)
                    {
                        return false;
                    }
                    else if (error.InnerException is IOException)
                    {
                        return false;
                    }
                }

                if ((error is FaultException) == false)
                {
                    SystemLog.LogException(error);
                }

                // Non-serializable exceptions are logged but reported as unhandled, and
                // ProvideFault leaves WCF's own fault in place for them.
                if (!error.GetType().IsSerializable)
                {
                    return false;
                }

                return true;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                if (error is FaultException) return;
                if (!error.GetType().IsSerializable) return;

                // The reason carries only the message text; the whole exception, with its type,
                // goes in the fault detail.
                var code = new FaultCode("Sender");
                var reason = new FaultReason(error.Message);
                var detail = new NetDataContractSerializer();
                var faultMessage = MessageFault.CreateFault(code, reason, error, detail);
                fault = Message.CreateMessage(version, faultMessage, null);
            }
        }
    }
}
