/*
 * Wraps the first Wi-Fi adapter Windows reports. OpenAsync must run first: it asks for access and
 * stores the adapter. Until an adapter is stored, the instance methods give an empty list, null or
 * Failed, or do nothing. ScanAsync refreshes the report, reduces it to one entry per SSID and
 * marks the one that ConnectedSsidAsync names. ConnectAsync turns the platform's connection status
 * into a smaller result the caller can act on, and failures are logged and returned as these
 * fallback values instead of thrown.
 */
using System.Windows;
using Windows.Devices.Radios;
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;
using Windows.Security.Credentials;
using Melrizo.Core;

namespace Melrizo.Services;
/// <summary>
/// Scans for, connects to, and disconnects from Wi-Fi networks on this machine.
/// </summary>
public sealed class WifiService
{
    public enum Access { Allowed, Denied, NoAdapter, Failed }

    public enum ConnectResult { Connected, NeedsPassword, WrongPassword, Failed, UseWindows }

    /// <summary>
    /// Null until OpenAsync finds an adapter; a later OpenAsync replaces it, or clears it when none
    /// is found.
    /// </summary>
    private WiFiAdapter? _adapter;

    public async Task<Access> OpenAsync()
    {
        try
        {
            if (await WiFiAdapter.RequestAccessAsync() != WiFiAccessStatus.Allowed) return Access.Denied;
            var adapters = await WiFiAdapter.FindAllAdaptersAsync();
            // Only the first adapter is kept, so on a machine with two the second is never used.
            _adapter = adapters.Count > 0 ? adapters[0] : null;
            return _adapter is null ? Access.NoAdapter : Access.Allowed;
        }
        catch (Exception ex)
        {
            Log.Error("Wi-Fi: Windows' Wi-Fi could not be reached", ex);
            return Access.Failed;
        }
    }

    /// <summary>The state of the system's Wi-Fi switch.</summary>
    public static Task<bool?> IsOnAsync() => Radios.IsOnAsync(RadioKind.WiFi);

    /// <summary>Turns the system's Wi-Fi switch on or off.</summary>
    public static Task<bool> SetOnAsync(bool on) => Radios.SetOnAsync(RadioKind.WiFi, on);

    public async Task<IReadOnlyList<WifiNetwork>> ScanAsync()
    {
        if (_adapter is null) return Array.Empty<WifiNetwork>();
        try
        {
            // The scan runs before the report is read, so NetworkReport holds this scan's results.
            await _adapter.ScanAsync();
            string? connected = await ConnectedSsidAsync();
            // Entries with blank SSIDs are dropped, and several entries sharing an SSID become
            // one, the strongest by bars: "Home" at 2 and at 4 bars gives one "Home" at 4. The
            // connected network sorts first, then stronger signals, then names ignoring case.
            return _adapter.NetworkReport.AvailableNetworks
                .Where(n => !string.IsNullOrWhiteSpace(n.Ssid))
                .GroupBy(n => n.Ssid)
                .Select(g => g.OrderByDescending(n => n.SignalBars).First())
                .Select(n => new WifiNetwork(n.Ssid, n.SignalBars, SecurityOf(n), n.Ssid == connected, n))
                .OrderByDescending(n => n.Connected)
                .ThenByDescending(n => n.Bars)
                .ThenBy(n => n.Ssid, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Error("Wi-Fi: the scan failed", ex);
            return Array.Empty<WifiNetwork>();
        }
    }

    public async Task<string?> ConnectedSsidAsync()
    {
        if (_adapter is null) return null;
        try
        {
            var profile = await _adapter.NetworkAdapter.GetConnectedProfileAsync();
            return profile?.IsWlanConnectionProfile == true
                ? profile.WlanConnectionProfileDetails.GetConnectedSsid()
                : null;
        }
        catch (Exception ex)
        {
            Log.Info($"Wi-Fi: the connected network is unknown ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>Connects to a network — with the password when there is one, without it for open ones.</summary>
    public async Task<ConnectResult> ConnectAsync(WifiNetwork network, string password)
    {
        if (_adapter is null) return ConnectResult.Failed;
        // Enterprise networks are never attempted here and always return UseWindows.
        if (network.Security == WifiSecurity.Enterprise) return ConnectResult.UseWindows;
        try
        {
            // An empty or null password connects with no credential, which is how open networks
            // are joined.
            var result = string.IsNullOrEmpty(password)
                ? await _adapter.ConnectAsync(network.Raw, WiFiReconnectionKind.Automatic)
                : await _adapter.ConnectAsync(network.Raw, WiFiReconnectionKind.Automatic, new PasswordCredential { Password = password });
            // Without a password, a credential error means one is needed, and so does any other
            // failure on a Personal network; with a password, a credential error means it was
            // wrong.
            return result.ConnectionStatus switch
            {
                WiFiConnectionStatus.Success => ConnectResult.Connected,
                WiFiConnectionStatus.InvalidCredential => string.IsNullOrEmpty(password)
                    ? ConnectResult.NeedsPassword : ConnectResult.WrongPassword,
                WiFiConnectionStatus.UnsupportedAuthenticationProtocol => ConnectResult.UseWindows,
                _ => string.IsNullOrEmpty(password) && network.Security == WifiSecurity.Personal
                    ? ConnectResult.NeedsPassword : ConnectResult.Failed,
            };
        }
        catch (Exception ex)
        {
            Log.Error("Wi-Fi: connecting failed", ex);
            return ConnectResult.Failed;
        }
    }

    public void Disconnect()
    {
        try { _adapter?.Disconnect(); }
        catch (Exception ex) { Log.Error("Wi-Fi: disconnecting failed", ex); }
    }

    private static WifiSecurity SecurityOf(WiFiAvailableNetwork network)
    {
        string authentication = network.SecuritySettings.NetworkAuthenticationType.ToString();
        // The authentication type is matched by its name as text: names containing Psk or Sae, or
        // SharedKey80211, count as Personal, and any type not matched falls through to Enterprise.
        if (authentication is "None" or "Open80211" or "Owe") return WifiSecurity.Open;
        if (authentication.Contains("Psk", StringComparison.OrdinalIgnoreCase)
            || authentication.Contains("Sae", StringComparison.OrdinalIgnoreCase)
            || authentication == "SharedKey80211") return WifiSecurity.Personal;
        return WifiSecurity.Enterprise;
    }
}
