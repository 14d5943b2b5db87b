/*
 * Turns a configured address and port into an IPEndPoint through NetworkUtility. It prefers a
 * loopback IPv4 address, otherwise takes the first IPv4 address.
 */
using System.Net;

namespace IxlaNo.Net
{
    public class ConfiguredIPEndpointFactory
    {
        private NetworkUtility _networkUtility = new NetworkUtility();

        public IPEndPoint GetIPEndpoint(Configuration.IPEndpointConfiguration config)
        {
            var ipAddress = _networkUtility.GetIPAddress(config.Address);

            return new IPEndPoint(ipAddress, config.Port);
        }
    }
}
