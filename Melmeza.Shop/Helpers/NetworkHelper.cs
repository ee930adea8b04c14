using System.Net;
using System.Net.NetworkInformation;

namespace Melmeza.Shop.Helpers;

public class NetworkHelper
{
    /// <summary>
    /// Returns IPv4 addresses of interfaces that are up, are neither loopback, tunnel nor virtual
    /// machine adapters (by hardware address), and have at least one gateway. The array is empty
    /// when no interface qualifies.
    /// </summary>
    public static IPAddress[] GetIpAddress()
    {
        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
        var addresses = new List<IPAddress>();

        foreach (var network in networkInterfaces)
        {
            var virtualMachinePrefixes = new[]
            {
                "00:05:69", "00:0C:29", "00:50:56", "00:1C:42",
                "00:03:FF", "00:0F:4B", "00:16:3E", "08:00:27"
            };

            if (network.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                network.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                network.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            // The prefixes are compared with the hardware address, written as "00:0C:29:...".
            var hardwareAddress = BitConverter.ToString(network.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':');
            var isVirtualMachine = false;
            foreach (var prefix in virtualMachinePrefixes)
                if (hardwareAddress.StartsWith(prefix))
                    isVirtualMachine = true;

            if (isVirtualMachine)
            {
                continue;
            }

            // An interface with no gateway contributes nothing, even if it has addresses.
            if (network.GetIPProperties().GatewayAddresses == null ||
                network.GetIPProperties().GatewayAddresses.Count == 0)
            {
                continue;
            }

            // Only IPv4 unicast addresses are collected. IPv6 addresses are ignored.
            foreach (var address in network.GetIPProperties().UnicastAddresses)
                if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    addresses.Add(address.Address);
                }
        }
        return addresses.ToArray();
    }
}
