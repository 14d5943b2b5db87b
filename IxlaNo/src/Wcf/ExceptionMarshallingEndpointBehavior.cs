/*
 * Client endpoint behavior that turns SOAP faults back into the .NET exceptions they carry. It
 * adds one shared message inspector to the client runtime; when a reply is a fault, the inspector
 * buffers it, finds the Detail element in the body and deserializes its content with
 * NetDataContractSerializer. A binder admits only primitives, enums, strings, exception types,
 * arrays of these, and the dictionary type behind Exception.Data. If an exception comes out, its
 * stack trace is kept in the remote stack trace field and it is thrown from the proxy call;
 * otherwise the fault message passes on unchanged.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace IxlaNo.Wcf
{
    public sealed class ExceptionMarshallingEndpointBehavior : IEndpointBehavior
    {
        /// <summary>
        /// The inspector keeps no per-call state, so one instance serves every endpoint this
        /// behavior is applied to.
        /// </summary>
        private static readonly MessageInspector _messageInspector = new MessageInspector();

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(_messageInspector);
        }

        private sealed class MessageInspector : IClientMessageInspector
        {
            /// <summary>
            /// AfterReceiveReply never reads the correlation state, so this fixed object carries no
            /// information.
            /// </summary>
            static readonly object _state = new object();

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                return _state;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
                if (!reply.IsFault) return;
                // A Message can be read only once, so it is buffered: one copy replaces the reply
                // for the rest of the pipeline and a second is consumed by ReadFaultDetail.
                var replyBuffer = reply.CreateBufferedCopy(int.MaxValue);
                reply = replyBuffer.CreateMessage();
                var detail = ReadFaultDetail(replyBuffer.CreateMessage()) as Exception;
                if (detail != null)
                {
                    var field = typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        // Putting the trace in the remote stack trace field keeps it visible after
                        // the throw below resets StackTrace; if the field is absent, the exception
                        // is thrown without it.
                        field.SetValue(detail, detail.StackTrace + Environment.NewLine);
                    }
                    // Throwing from the inspector makes the proxy call fail with the deserialized
                    // exception in place of a FaultException.
                    throw detail;
                }
            }

            private static object ReadFaultDetail(Message reply)
            {
                using (var bodyReader = reply.GetReaderAtBodyContents())
                {
                    while (bodyReader.Read())
                    {
                        // Moves to the first element named Detail at any depth; the namespace is
                        // not checked.
                        if (bodyReader.NodeType == XmlNodeType.Element && bodyReader.LocalName == "Detail")
                        {
                            break;
                        }
                    }

                    // Returns null in three cases: no Detail element was found, the reader reached
                    // the end, or nothing follows the Detail start tag.
                    if (bodyReader.NodeType != XmlNodeType.Element || bodyReader.LocalName != "Detail" || !bodyReader.Read())
                    {
                        return null;
                    }

                    var serializer = new NetDataContractSerializer { Binder = new ExceptionBinder() };
                    try
                    {
                        // Any deserialization failure, including a type refused by the binder, is
                        // caught and treated as having no detail.
                        return serializer.ReadObject(bodyReader);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            private sealed class ExceptionBinder : SerializationBinder
            {
                /// <summary>
                /// Called for each type named in the payload, including member types; throwing here
                /// makes ReadObject fail, which ReadFaultDetail turns into null.
                /// </summary>
                public override Type BindToType(string assemblyName, string typeName)
                {
                    // The serializer names mscorlib "0".
                    var type = assemblyName == "0"
                        ? typeof(object).Assembly.GetType(typeName, false)
                        : Type.GetType(typeName + ", " + assemblyName, false);
                    if (type == null || !IsAllowed(type))
                    {
                        throw new SerializationException("Type is not permitted in fault detail.");
                    }
                    return type;
                }

                /// <summary>
                /// Array types are unwrapped to their element type first, so int[][] is judged as
                /// int.
                /// </summary>
                private static bool IsAllowed(Type type)
                {
                    while (type.IsArray) type = type.GetElementType();
                    // The prefix check also admits nested types of ListDictionaryInternal, because
                    // their full names start with the same text.
                    return type.IsPrimitive || type.IsEnum || type == typeof(string)
                        || typeof(Exception).IsAssignableFrom(type)
                        || (type.Assembly == typeof(Exception).Assembly && type.FullName != null
                            && type.FullName.StartsWith("System.Collections.ListDictionaryInternal", StringComparison.Ordinal));
                }
            }
        }
    }
}
