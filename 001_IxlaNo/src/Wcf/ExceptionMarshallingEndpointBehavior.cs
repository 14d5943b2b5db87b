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
            static readonly object _state = new object();

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                return _state;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
                if (!reply.IsFault) return;
                var replyBuffer = reply.CreateBufferedCopy(int.MaxValue);
                reply = replyBuffer.CreateMessage();
                var detail = ReadFaultDetail(replyBuffer.CreateMessage()) as Exception;
                if (detail != null)
                {
                    var field = typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        field.SetValue(detail, detail.StackTrace + Environment.NewLine);
                    }
                    throw detail;
                }
            }

            private static object ReadFaultDetail(Message reply)
            {
                using (var bodyReader = reply.GetReaderAtBodyContents())
                {
                    while (bodyReader.Read())
                    {
                        if (bodyReader.NodeType == XmlNodeType.Element && bodyReader.LocalName == "Detail")
                        {
                            break;
                        }
                    }

                    if (bodyReader.NodeType != XmlNodeType.Element || bodyReader.LocalName != "Detail" || !bodyReader.Read())
                    {
                        return null;
                    }

                    var serializer = new NetDataContractSerializer();
                    try
                    {
                        return serializer.ReadObject(bodyReader);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }
    }
}
