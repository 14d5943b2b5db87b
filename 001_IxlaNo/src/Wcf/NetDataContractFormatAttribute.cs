using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// Serializes the operation's messages with the NetDataContractSerializer, which writes the
    /// CLR types, so subclasses of the declared parameter types travel without known types. Both
    /// the client and the service must carry it (it sits on the shared contract).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NetDataContractFormatAttribute : Attribute, IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy)
        {
            var serializerBehavior = ReplaceDataContractSerializerOperationBehavior(description);
            if (serializerBehavior != null)
            {
                // The data contract behavior may already have set its formatter, which it would keep.
                proxy.Formatter = null;
                serializerBehavior.ApplyClientBehavior(description, proxy);
            }
        }

        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
        {
            var serializerBehavior = ReplaceDataContractSerializerOperationBehavior(description);
            if (serializerBehavior != null)
            {
                dispatch.Formatter = null;
                serializerBehavior.ApplyDispatchBehavior(description, dispatch);
            }
        }

        public void Validate(OperationDescription description)
        {
        }

        private static IOperationBehavior ReplaceDataContractSerializerOperationBehavior(OperationDescription description)
        {
            var serializerBehavior = description.Behaviors.Find<DataContractSerializerOperationBehavior>();
            if (serializerBehavior == null || serializerBehavior is NetDataContractSerializerOperationBehavior)
            {
                return serializerBehavior;
            }

            var netSerializerBehavior = new NetDataContractSerializerOperationBehavior(description, serializerBehavior.DataContractFormatAttribute);
            description.Behaviors.Remove(serializerBehavior);
            description.Behaviors.Add(netSerializerBehavior);
            return netSerializerBehavior;
        }

        private sealed class NetDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior
        {
            public NetDataContractSerializerOperationBehavior(OperationDescription description, DataContractFormatAttribute dataContractFormatAttribute)
                : base(description, dataContractFormatAttribute)
            {
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns);
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns);
            }
        }
    }
}
