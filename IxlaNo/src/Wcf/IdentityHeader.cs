/*
 * Data contract sent as a SOAP header named Identity, holding a user id, an application id and an
 * optional session id. Clients build the header with CreateMessageHeader and services read it back
 * with FromMessageHeader; both use the same serializer, name and namespace, so the two sides must
 * stay matched.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;

namespace IxlaNo.Wcf
{
    [DataContract]
    public class IdentityHeader
    {
        [DataMember]
        public Guid UserId { get; set; }

        [DataMember]
        public Int16 ApplicationId { get; set; }

        [DataMember]
        public Guid? SessionId { get; set; }

        public MessageHeader CreateMessageHeader()
        {
            return MessageHeader.CreateHeader(Name, Namespace, this, _serializer);
        }

        public static IdentityHeader FromMessageHeader(MessageHeaders headers)
        {
            var index = headers.FindHeader(Name, Namespace);
            var identity = new IdentityHeader();

            // A message without the header is read as a call from the fixed system user with
            // application 1 and no session, so it does not fail.
            if (index < 0)
            {
                identity.UserId = _systemUserId;
                identity.ApplicationId = 1;
                identity.SessionId = null;
                return identity;
            }

            return headers.GetHeader<IdentityHeader>(index, _serializer);
        }

        private static readonly Guid _systemUserId = Guid.Parse("{3539C314-6E5B-4864-87C1-1195E7E2ADCD}");
        private const string Name = "Identity";
        private const string Namespace = "http://ixlano.example";
        /// <summary>
        /// Giving the serializer Name and Namespace as its root makes the header's XML element
        /// match what FindHeader searches for.
        /// </summary>
        private static readonly System.Runtime.Serialization.XmlObjectSerializer _serializer = new DataContractSerializer(typeof(IdentityHeader), Name, Namespace, null);
    }
}
