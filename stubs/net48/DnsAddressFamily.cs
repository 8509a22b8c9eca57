// Stand-in for Dns.GetHostAddressesAsync(host, family, token) (.NET 6+), which net48 lacks.
using System.Net.Sockets;

namespace System.Net;

internal static class DnsAddressFamily
{
    extension(Dns)
    {
        /// <summary>Адреса узла только заданного семейства; отмена — по токену.</summary>
        public static async Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, AddressFamily family, CancellationToken cancellationToken) =>
            (await Dns.GetHostAddressesAsync(hostNameOrAddress).WaitAsync(cancellationToken)).Where(a => a.AddressFamily == family).ToArray();
    }
}
