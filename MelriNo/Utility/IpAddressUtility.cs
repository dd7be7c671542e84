/*
 * Picks the local IPv4 address of the first interface that is up and whose gateways include a real
 * IPv4 one, taking interfaces in the order the system lists them.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MelriNo.Utility
{
    public static class IpAddressUtility
    {
        /// <summary>
        /// The IPv4 address of the interface that holds the default gateway; null when no
        /// interface has one.
        /// </summary>
        public static IPAddress GetLocalIpForDefaultRouteInterface()
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                var properties = networkInterface.GetIPProperties();
                if (!properties.GatewayAddresses.Any(gateway =>
                        gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !gateway.Address.Equals(IPAddress.Any)))
                    continue;

                // The first IPv4 unicast address is taken; an interface that has none is passed
                // over, and the search goes on.
                var address = properties.UnicastAddresses.FirstOrDefault(unicast =>
                    unicast.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                    return address.Address;
            }

            return null;
        }
    }
}
