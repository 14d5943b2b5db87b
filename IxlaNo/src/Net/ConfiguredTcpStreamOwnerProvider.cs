/*
 * Creates connected TCP clients from one configuration. The endpoint is resolved once in the
 * constructor, so later DNS changes are not seen. Each GetStreamOwner call creates, tunes and
 * connects a new client, then hands back its stream, optionally wrapped, together with the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using IxlaNo.Configuration;
using IxlaNo.Net;

namespace IxlaNo.Net
{
    /// <summary>
    /// Opens configured <see cref="TcpClient"/> connections and wraps each with its <see cref="Stream"/> in a <see cref="TcpStreamOwner"/>
    /// </summary>
    public class ConfiguredTcpStreamOwnerProvider
    {
        private TcpClientConfiguration _tcpConfig;
        private Func<Stream, Stream> _streamDecorator;
        private IPEndPoint _ipEndpoint;

        public ConfiguredTcpStreamOwnerProvider(TcpClientConfiguration tcpConfig)
            : this(tcpConfig, null) { }

        public ConfiguredTcpStreamOwnerProvider(TcpClientConfiguration tcpConfig, Func<Stream, Stream> streamDecorator)
        {
            _tcpConfig = tcpConfig;
            _streamDecorator = streamDecorator;

            var ipEndpointFactory = new ConfiguredIPEndpointFactory();
            // Throws here when the address resolves to no IPv4 address, because GetIPAddress takes
            // the first of an empty list.
            _ipEndpoint = ipEndpointFactory.GetIPEndpoint(tcpConfig.IPEndpoint);
        }

        public TcpStreamOwner GetStreamOwner()
        {
            var client = new TcpClient();
            client.ReceiveTimeout = _tcpConfig.ReceiveTimeout;
            client.SendTimeout = _tcpConfig.SendTimeout;

            // Linger and buffer sizes are set only when configured; otherwise the socket keeps its
            // defaults.
            if (_tcpConfig.LingerState != null)
                client.LingerState = new LingerOption(_tcpConfig.LingerState.Enabled, _tcpConfig.LingerState.LingerTime);

            client.NoDelay = _tcpConfig.NoDelay;

            if (_tcpConfig.ReceiveBufferSize.HasValue)
                client.ReceiveBufferSize = _tcpConfig.ReceiveBufferSize.Value;
            if (_tcpConfig.SendBufferSize.HasValue)
                client.SendBufferSize = _tcpConfig.SendBufferSize.Value;

            // All options are applied before connecting; a refused or unreachable endpoint throws
            // SocketException here.
            client.Connect(_ipEndpoint);

            Stream stream = client.GetStream();
            if (_streamDecorator != null)
                stream = _streamDecorator(stream);

            // The owner holds the wrapped stream and the client, so disposing it closes both.
            return new TcpStreamOwner(client, stream);
        }
    }
}
