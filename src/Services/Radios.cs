using Melrizo.Core;
using Windows.Devices.Radios;

namespace Melrizo.Services;

/// <summary>
/// Turning a Windows radio (Bluetooth, Wi-Fi -- "Radio.Kind") on and off and reading its
/// current state. Bluetooth is re-exposed as BluetoothService for the settings and the quick
/// settings panel.
/// </summary>
internal static class Radios
{
    private static async Task<Radio?> FindAsync(RadioKind kind)
    {
        var access = await Radio.RequestAccessAsync();
        // When access is refused, IsOnAsync reports null, the same as having no adapter, and
        // SetOnAsync reports false.
        if (access != RadioAccessStatus.Allowed)
            return null;

        var radios = await Radio.GetRadiosAsync();
        // If there are several radios of this kind, only the first one is used.
        return radios.FirstOrDefault(r => r.Kind == kind);
    }

    /// <summary>Whether the radio is on; null when there is no such adapter.</summary>
    public static async Task<bool?> IsOnAsync(RadioKind kind)
    {
        try
        {
            var r = await FindAsync(kind);
            return r is null ? null : r.State == RadioState.On;
        }
        catch (Exception ex) // the setting / UWP radio is unreachable in this session
        {
            Log.Info($"Radio state unknown ({kind}, {ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>
    /// Turns the radio on or off (asks Windows first). Returns true when it worked; may take
    /// a while on some machines -- keep the task off the UI thread.
    /// </summary>
    public static async Task<bool> SetOnAsync(RadioKind kind, bool on)
    {
        try
        {
            var r = await FindAsync(kind);
            // Only an Allowed answer from SetStateAsync counts as success. A missing radio returns
            // false without trying.
            return r is not null &&
                   await r.SetStateAsync(on ? RadioState.On : RadioState.Off) == RadioAccessStatus.Allowed;
        }
        catch (Exception ex)
        {
            Log.Error($"Turning {kind} {(on ? "on" : "off")} failed", ex);
            return false;
        }
    }
}
