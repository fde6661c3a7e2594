using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Melrizo.Services.SaveSync;

/// <summary>Another Melrizo computer found on the network.</summary>
public sealed record LanPeer(string Id, string Name, IPAddress Address, int Port, DateTime SeenUtc);

/// <summary>Finds other Melrizo computers on the same network – a UDP broadcast every few seconds,
/// answered right away by whoever hears a query.</summary>
public sealed class LanDiscovery : IDisposable
{
    /// <summary>The port the UDP discovery uses.</summary>
    public const int UdpPort = 47630;
    private const string Protocol = "melrizo-sync";

    private readonly string _id, _name;
    private readonly int _tcpPort;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private readonly Dictionary<string, LanPeer> _peers = [];
    private readonly object _gate = new();

    public LanDiscovery(string id, string name, int tcpPort)
    {
        _id = id;
        _name = name;
        _tcpPort = tcpPort;
    }

    /// <summary>The computers found on your network right now.</summary>
    public IReadOnlyList<LanPeer> Peers { get { lock (_gate) { var fresh = DateTime.UtcNow.AddSeconds(-50); return _peers.Values.Where(p => p.SeenUtc > fresh).ToList(); } } }

    /// <summary>Raised (on a background thread) when the list of found computers changes.</summary>
    public event Action? PeersChanged;

    /// <summary>Starts listening for other computers and announcing yourself.</summary>
    public void Start()
    {
        // Calling Start again while running does nothing. Dispose clears _udp, so a later Start
        // opens a new socket.
        if (_udp is not null) return;
        var udp = new UdpClient(AddressFamily.InterNetwork);
        // This has to be set before Bind, so a second socket on this computer can share the
        // discovery port.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.EnableBroadcast = true;
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
        _udp = udp;
        _cts = new CancellationTokenSource();
        // Both loops run unobserved. They end when the token is cancelled or the socket is
        // disposed.
        _ = ReceiveLoopAsync(udp, _cts.Token);
        _ = AnnounceLoopAsync(_cts.Token);
    }

    /// <summary>Asks, right now, whether anyone is there.</summary>
    public void Probe() => Send(query: true);

    private async Task AnnounceLoopAsync(CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            Send(query: false);
            var wait = DateTime.UtcNow - started < TimeSpan.FromMinutes(1) ? 4 : 20; // find those up front quickly; later only to keep the list fresh
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    private byte[] Message(bool query) => System.Text.Encoding.UTF8.GetBytes(new JsonObject
    {
        ["p"] = Protocol, ["v"] = 1, ["id"] = _id, ["name"] = _name, ["port"] = _tcpPort, ["q"] = query,
    }.ToJsonString());

    private void Send(bool query, IPEndPoint? to = null)
    {
        // Once disposed, sending just returns without doing anything.
        if (_udp is not UdpClient udp) return;
        var bytes = Message(query);
        // A reply to a query goes only to the computer that asked. Announcements go to every
        // broadcast address.
        var targets = to is not null
            ? (IEnumerable<IPEndPoint>)[to]
            : BroadcastAddresses().Select(a => new IPEndPoint(a, UdpPort)).ToArray();
        foreach (var ep in targets)
        {
            try { udp.Send(bytes, bytes.Length, ep); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { /* network gone */ }
        }
    }

    // The general broadcast address plus the broadcast address of every IPv4 network that's up;
    // an address shared by two adapters is tried only once.
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        var addresses = new List<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != AddressFamily.InterNetwork || ip.IPv4Mask is null) continue;
                    var ipBytes = ip.Address.GetAddressBytes();
                    var maskBytes = ip.IPv4Mask.GetAddressBytes();
                    if (maskBytes.All(b => b == 0)) continue;
                    var bytes = new byte[4];
                    for (var i = 0; i < 4; i++) bytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                    addresses.Add(new IPAddress(bytes));
                }
            }
        }
        catch (NetworkInformationException ex) { Melrizo.Core.Log.Error("Could not list the network connections", ex); }
        return addresses.Distinct();
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            // Cancellation and disposal end the loop for good. A socket error skips to the next
            // receive.
            try { result = await udp.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (SocketException) when (!ct.IsCancellationRequested) { continue; }
            catch { break; }
            switch (result.RemoteEndPoint.AddressFamily)
            {
                case AddressFamily.InterNetwork: break;
                case AddressFamily.InterNetworkV6 when result.RemoteEndPoint.Address.IsIPv6LinkLocal: continue;
                default: continue;
            }
            try
            {
                var message = JsonNode.Parse(result.Buffer) as JsonObject;
                if (message?["p"]?.ToString() is not Protocol) continue;
                if (message["id"]?.ToString() is not { } id || id == _id) continue;       // its own announcement bounced back
                // The port may arrive as a JSON number or a string. Anything outside 1–65535 drops
                // the packet.
                if (!int.TryParse(message["port"]?.ToString(), out var port) || port is < 1 or > 65535) continue;
                var name = CleanName(message["name"]?.ToString() ?? "");

                var address = result.RemoteEndPoint.Address;
                // Entries are keyed by id, so a peer seen from a new address replaces its old
                // entry. Peers hides entries older than 50 s, so with the 20 s announce interval
                // two missed announcements are tolerated.
                lock (_gate) _peers[id] = new LanPeer(id, name, address, port, DateTime.UtcNow);
                // This fires for every valid packet, even if nothing changed, and after the lock
                // is released.
                PeersChanged?.Invoke();
                // The reply goes only to the sender and has q=false, so two ends never keep
                // querying each other.
                if (message["q"] is JsonValue q && q.TryGetValue<bool>(out var isQuery) && isQuery)
                    Send(query: false, result.RemoteEndPoint);
            }
            catch { /* a junk packet is ignored */ }
        }
    }

    /// <summary>A name another PC sent, tidied for display – control characters dropped, trimmed,
    /// "PC" when nothing is left, and at most 40 characters.</summary>
    public static string CleanName(string? name)
    {
        var clean = new StringBuilder();
        foreach (var ch in name ?? "")
            if (!char.IsControl(ch)) clean.Append(ch);
        var s = clean.ToString().Trim();
        if (s.Length == 0) s = "PC";
        return s.Length > 40 ? s[..40] : s;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancel first, so the loops see the token before their socket goes away.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _udp?.Dispose();
        _udp = null;
    }
}
