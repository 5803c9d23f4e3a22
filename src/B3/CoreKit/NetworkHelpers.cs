using System.Net;
using System.Net.Sockets;

namespace B3.CoreKit
{
    public static class NetworkHelpers
    {
        /// <summary>
        /// Gives the IPv4 form of an address: an IPv4-mapped IPv6 address and the IPv6 loopback
        /// are turned back into IPv4; other addresses and text that is no address stay as they are.
        /// </summary>
        public static string ConvertToIPV4Address(string address)
        {
            IPAddress ipAddress;
            if (!IPAddress.TryParse(address, out ipAddress) || ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return address;
            }
            if (IPAddress.IPv6Loopback.Equals(ipAddress))
            {
                return IPAddress.Loopback.ToString();
            }
            if (ipAddress.IsIPv4MappedToIPv6)
            {
                return ipAddress.MapToIPv4().ToString();
            }
            return address;
        }
    }
}
