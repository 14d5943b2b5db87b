using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace IxlaNo.Net
{
    /// <summary>
    /// Provides general network helpers.
    /// </summary>
    public sealed class NetworkUtility
    {
        /// <summary>
        /// Check whether the specified Internet addresses represent the same machine.
        /// </summary>
        /// <param name="address1">An Internet machine address (IP address or DNS name) to compare to the second address.</param>
        /// <param name="address2">An Internet machine address (IP address or DNS name) to compare to the first address.</param>
        /// <returns><c>true</c> if the addresses resolve to the same machine, <c>false</c> if the addresses resolve to different machines or no machine is resolved through an address.</returns>
        public bool DoAddressesResolveEqual(string address1, string address2)
        {
            // Both sides are checked for locality first so that two different spellings of this
            // machine (for example "localhost" and its DNS name) compare equal without needing a
            // shared resolved address.
            bool address1IsLocal = IsMachineLocal(address1);
            bool address2IsLocal = IsMachineLocal(address2);

            if (address1IsLocal && address2IsLocal)
            {
                return true;
            }

            // Resolution failures yield an empty sequence rather than throwing, so an unresolvable
            // address simply makes the result false.
            IEnumerable<IPAddress> addresses1 = GetIPAddresses(address1);
            IEnumerable<IPAddress> addresses2 = GetIPAddresses(address2);

            // The addresses match when any single resolved address is shared; one common entry
            // among several is enough.
            return addresses1.Any(address => addresses2.Contains(address));
        }

        /// <summary>
        /// Check whether the specified Internet address refers to the local machine.
        /// </summary>
        /// <param name="machineAddress">The Internet machine address being checked.</param>
        /// <returns><c>true</c> if the address refers to the local machine, false otherwise.</returns>
        public bool IsMachineLocal(string machineAddress)
        {
            if (machineAddress == null)
            {
                throw new ArgumentNullException("machineAddress");
            }

            // An empty string is treated as the local machine here, before any DNS lookup is
            // attempted.
            if (machineAddress.Equals(string.Empty) || machineAddress.Equals("localhost", StringComparison.OrdinalIgnoreCase) || machineAddress.Equals("127.0.0.1"))
            {
                return true;
            }

            var addresses = GetIPAddresses(machineAddress).ToArray();

            // An address that cannot be resolved is reported as not local instead of raising an
            // error.
            if (addresses.Length == 0)
            {
                return false;
            }

            // Any loopback result (IPv4 or IPv6) counts as local even when the host's own address
            // list does not contain it.
            if (addresses.Any(address => IPAddress.IsLoopback(address)))
            {
                return true;
            }

            // Get a list of all addresses on the local machine.
            IPAddress[] localMachineAddresses = Dns.GetHostAddresses(Dns.GetHostName());

            // If any elements are common between the two collections of addresses, then machineAddress refers to the local machine.
            return addresses.Intersect(localMachineAddresses).Any();
        }

        /// <summary>
        /// Check that an Internet address is valid and can be resolved to a machine e.g. through DNS.
        /// </summary>
        /// <param name="machineAddress">The Internet machine address being checked.</param>
        /// <returns><c>true</c> if machineAddress is an IP Address, or is a DNS-resolvable hostname with an IP-version4 entry.</returns>
        public bool IsValidAddress(string machineAddress)
        {
            // Check whether machineAddress is an IP Address (rather than a DNS name; GetHostAddresses returns the address anyways).
            IPAddress ipAddress;
            // Unlike GetIPAddresses, a DNS failure here is not caught, so an unresolvable name
            // throws SocketException rather than returning false.
            bool isIPAddress = IPAddress.TryParse(machineAddress, out ipAddress);

            if (!isIPAddress)
            {
                // Attempt to translate machineAddress into one or more IP Addresses associated with machineAddress.
                IPAddress[] addresses = Dns.GetHostAddresses(machineAddress);

                // Check that there is at least one IPv4 address in the translation.
                if (!addresses.Any(ip => ip.AddressFamily == AddressFamily.InterNetwork))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Get the machine's primary IPv4 address. If the machineAddress is or resolves to a loopback address (ie. 127.0.0.1) the loopback address will be returned.
        /// </summary>
        /// <param name="machineAddress">Internet Address of the machine in IPv4, IPv6 or DNS names.</param>
        /// <returns>The primary IPv4 address.</returns>
        public IPAddress GetIPAddress(string machineAddress)
        {
            // Only IPv4 entries are kept; a name that resolves solely to IPv6 leaves this empty
            // and the First call below throws InvalidOperationException.
            var addresses = GetIPAddresses(machineAddress).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToArray();

            var loopbackAddress = addresses.FirstOrDefault(ip => IPAddress.IsLoopback(ip));
            if (loopbackAddress != null)
            {
                return loopbackAddress;
            }

            // "Primary" means the first IPv4 entry in resolver order; no ranking is applied.
            return addresses.First();
        }

        // check whether it's an ip or DNS name for one or more addresses resolution
        private IEnumerable<IPAddress> GetIPAddresses(string machineAddress)
        {
            // This is an iterator, so nothing is parsed or resolved until the caller enumerates
            // it, and each enumeration resolves again.
            IPAddress ipAddress;
            bool isIPAddress = IPAddress.TryParse(machineAddress, out ipAddress);

            // If the machineAddress is associated with an IP Address, return that one address
            if (isIPAddress)
            {
                yield return ipAddress;
                yield break;
            }

            IPAddress[] addresses;
            try
            {
                // Resolve machineAdress to one or more IP Address
                addresses = Dns.GetHostAddresses(machineAddress);
            }
            catch (SocketException)
            {
                // Lookup failures end the sequence empty; callers treat that as "no machine".
                yield break;
            }

            foreach (var address in addresses)
            {
                yield return address;
            }
        }
    }
}
