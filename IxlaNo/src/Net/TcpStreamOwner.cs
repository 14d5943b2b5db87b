using System.IO;
using System.Net.Sockets;

namespace IxlaNo.Net
{
    /// <summary>
    /// Holds one TCP client together with the stream read from it (possibly a decorated wrapper)
    /// and closes both on disposal.
    /// </summary>
    public class TcpStreamOwner
        : IStreamOwner
    {
        private Stream _stream;

        public TcpStreamOwner(TcpClient client, Stream stream)
        {
            TcpClient = client;
            _stream = stream;
        }

        public Stream GetStream()
        {
            return _stream;
        }

        public TcpClient TcpClient { get; private set; }

        /// <summary>
        /// Disposes of the underlying stream and the TCP client depending. The client may remain open if there are other
        /// streams depending on the stream.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose call is a no-op because the fields are cleared in the finally block
            // below.
            if (_stream == null) return;

            try
            {
                // When already disconnected only the stream is closed; the client object is
                // released by nulling the field.
                if (TcpClient.Connected)
                {
                    using (TcpClient)
                    {
                        _stream.Close();
                        TcpClient.Close();
                    }
                }
                else
                {
                    _stream.Close();
                }
            }
            finally
            {
                // Clearing both fields even when Close throws prevents reuse of a half-closed
                // owner.
                TcpClient = null;
                _stream = null;
            }
        }
    }
}
