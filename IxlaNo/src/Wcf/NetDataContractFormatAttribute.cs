using System;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// Serializes the operation's parameters and return value with the NetDataContractSerializer,
    /// which writes the CLR types, so subclasses of the declared parameter types travel without
    /// known types. Both the client and the service must carry it (it sits on the shared contract).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NetDataContractFormatAttribute : Attribute, IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy)
        {
            proxy.Formatter = new Formatter(description);
        }

        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
        {
            dispatch.Formatter = new Formatter(description);
        }

        public void Validate(OperationDescription description)
        {
        }

        /// <summary>
        /// The request body holds the input parameters one by one (an object[] would lose the item
        /// types under Mono), the reply body the return value.
        /// </summary>
        private sealed class Formatter : IClientMessageFormatter, IDispatchMessageFormatter
        {
            private readonly string _requestAction;
            private readonly string _replyAction;

            public Formatter(OperationDescription description)
            {
                _requestAction = description.Messages[0].Action;
                _replyAction = description.IsOneWay ? null : description.Messages[1].Action;
            }

            public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
            {
                return Message.CreateMessage(messageVersion, _requestAction, new ParametersWriter(parameters));
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                using (var reader = message.GetReaderAtBodyContents())
                {
                    reader.ReadStartElement(ParametersElement);
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        parameters[i] = new NetDataContractSerializer().ReadObject(reader, false);
                    }
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return Message.CreateMessage(messageVersion, _replyAction, result, new NetDataContractSerializer());
            }

            public object DeserializeReply(Message message, object[] parameters)
            {
                // Mono writes no body at all for a null result (a void operation).
                return message.IsEmpty ? null : message.GetBody<object>(new NetDataContractSerializer());
            }
        }

        private sealed class ParametersWriter : BodyWriter
        {
            private readonly object[] _parameters;

            public ParametersWriter(object[] parameters) : base(true)
            {
                _parameters = parameters;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(ParametersElement);
                foreach (var parameter in _parameters)
                {
                    new NetDataContractSerializer().WriteObject(writer, parameter);
                }
                writer.WriteEndElement();
            }
        }

        private const string ParametersElement = "Parameters";
    }
}
