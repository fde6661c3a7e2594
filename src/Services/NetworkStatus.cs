using System.Net;
using System.Net.NetworkInformation;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// What the header shows for the network: offline, Wi-Fi or a cable. Blocking (it walks the
/// adapters), so the caller runs it off the UI thread.
/// </summary>
public static class NetworkStatus
{
    public enum Kind { Offline, Wired, Wifi }

    public static Kind Current()
    {
        try
        {
            return Classify(NetworkInterface.GetAllNetworkInterfaces().Select(n =>
                (n.NetworkInterfaceType, n.OperationalStatus == OperationalStatus.Up, HasGateway(n))));
        }
        catch (NetworkInformationException ex)
        {
            Log.Error("Could not read the network adapters", ex);
            return Kind.Offline;
        }
    }

    /// <summary>
    /// Only an adapter that is up and has a gateway leads anywhere beyond this PC: loopback and
    /// tunnels never count, a wireless one makes it Wi-Fi, any other (cable, mobile) Wired.
    /// </summary>
    internal static Kind Classify(IEnumerable<(NetworkInterfaceType Type, bool Up, bool HasGateway)> adapters)
    {
        var kind = Kind.Offline;
        foreach (var (type, up, gateway) in adapters)
        {
            if (!up || !gateway || type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            if (type == NetworkInterfaceType.Wireless80211) return Kind.Wifi;
            kind = Kind.Wired;
        }
        return kind;
    }

    private static bool HasGateway(NetworkInterface adapter)
    {
        try
        {
            return adapter.GetIPProperties().GatewayAddresses.Any(g =>
                !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any) && !g.Address.Equals(IPAddress.None));
        }
        catch (NetworkInformationException)
        {
            // An adapter that went away while being read leads nowhere.
            return false;
        }
    }
}
