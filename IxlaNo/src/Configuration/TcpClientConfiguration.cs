/*
 * Holds TCP client settings read from XML: remote endpoint, send and receive timeouts, linger
 * state, the NoDelay flag and optional buffer sizes.
 */
namespace IxlaNo.Configuration
{
    using System.Xml.Serialization;

    public class IPEndpointConfiguration
    {
        [XmlAttribute] public string Address { get; set; }
        [XmlAttribute] public int Port { get; set; }
    }

    public class LingerOptionConfiguration
    {
        public bool Enabled { get; set; }
        public int LingerTime { get; set; }
    }

    public class TcpClientConfiguration
    {
        public TcpClientConfiguration()
        {
            // Defaults of 30000 for sending and 300000 for receiving, kept unless the XML sets
            // them.
            SendTimeout = 30000;
            ReceiveTimeout = 300000;
        }

        public IPEndpointConfiguration IPEndpoint { get; set; }
        public int SendTimeout { get; set; }
        public int ReceiveTimeout { get; set; }
        public LingerOptionConfiguration LingerState { get; set; }
        public bool NoDelay { get; set; }

        /// <summary>
        /// Ignored by the serializer; the value travels through ReceiveBufferSizeSpec as text.
        /// </summary>
        [XmlIgnore]
        public int? ReceiveBufferSize { get; set; }

        public string ReceiveBufferSizeSpec
        {
            get
            {
                if (ReceiveBufferSize.HasValue == false) return null;
                return ReceiveBufferSize.Value.ToString();
            }

            set
            {
                // Empty or missing text means no buffer size; other text goes through int.Parse,
                // so "8192" gives 8192 and non-numeric text throws FormatException.
                ReceiveBufferSize = string.IsNullOrEmpty(value) ? (int?) null : int.Parse(value);
            }
        }

        /// <summary>
        /// Ignored by the serializer; the value travels through SendBufferSizeSpec as text.
        /// </summary>
        [XmlIgnore]
        public int? SendBufferSize { get; set; }

        public string SendBufferSizeSpec
        {
            get
            {
                // Null when unset, so the serializer writes nothing for it.
                if (SendBufferSize.HasValue == false) return null;
                return SendBufferSize.Value.ToString();
            }

            set
            {
                SendBufferSize = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value);
            }
        }
    }
}
