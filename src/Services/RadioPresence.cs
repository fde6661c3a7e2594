using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFi;

namespace Melrizo.Services;

/// <summary>
/// Knows, from the Windows device list, whether this PC has Wi-Fi and
/// Bluetooth adapters at all.
///
/// Until a listing has finished, the answer from the last session stands.
/// A listing that can't be made leaves its button shown. <see cref="IsKnown"/>
/// is true only once both answers are in.
/// </summary>
public static class RadioPresence
{
    /// <summary>
    /// Gate guards the two id sets, the known flags and both answers, since Start and each
    /// watcher's events can run at once.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly HashSet<string> WifiIds = new();
    private static readonly HashSet<string> BluetoothIds = new();
    private static bool _wifiKnown, _bluetoothKnown, _started;
    private static DeviceWatcher? _wifiWatcher, _bluetoothWatcher;

    /// <summary>There's a Wi-Fi adapter.</summary>
    public static bool HasWifi { get; private set; } = true;

    /// <summary>There's a Bluetooth adapter.</summary>
    public static bool HasBluetooth { get; private set; } = true;

    /// <summary>Both listings are in, so the answer is the machine's.</summary>
    public static bool IsKnown => _wifiKnown && _bluetoothKnown;

    /// <summary>The answer may have changed — a listing finished or failed,
    /// or an adapter arrived or left after its listing finished.</summary>
    public static event Action? Changed;

    /// <summary>Starts listening, standing by the last session's answer until
    /// the first one finishes.</summary>
    public static void Start(bool lastWifi, bool lastBluetooth)
    {
        lock (Gate)
        {
            // Start acts only once, so a second call never replaces the watchers or the last
            // session's answer.
            if (_started)
                return;
            _started = true;
            HasWifi = lastWifi;
            HasBluetooth = lastBluetooth;
        }
        // These run outside the lock, so the Changed that Watch raises when a listing fails never
        // runs while Gate is held.
        _wifiWatcher = Watch(() => WiFiAdapter.GetDeviceSelector(), WifiIds, wifi: true);
        _bluetoothWatcher = Watch(() => BluetoothAdapter.GetDeviceSelector(), BluetoothIds, wifi: false);
    }

    public static void Stop()
    {
        foreach (var watcher in new[] { _wifiWatcher, _bluetoothWatcher })
        {
            try
            {
                // The pattern skips a null watcher (its listing failed), and only a started or
                // completed watcher is stopped.
                if (watcher is { Status: DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted })
                    watcher.Stop();
            }
            catch (Exception ex)
            {
                Core.Log.Info($"Radio watcher: stopping ({ex.GetType().Name})");
            }
        }
    }

    private static DeviceWatcher? Watch(Func<string> selector, HashSet<string> ids, bool wifi)
    {
        try
        {
            var watcher = DeviceInformation.CreateWatcher(selector());
            watcher.Added += (_, d) => Update(ids, wifi, () => ids.Add(d.Id));
            watcher.Removed += (_, d) => Update(ids, wifi, () => ids.Remove(d.Id));
            watcher.Updated += (_, _) => { }; // updates don't change whether an adapter is present
            // Completion marks the listing known, and the same Update then takes the first real
            // answer from the ids that Added gathered so far.
            watcher.EnumerationCompleted += (_, _) =>
                Update(ids, wifi, () => { if (wifi) _wifiKnown = true; else _bluetoothKnown = true; });
            watcher.Start();
            return watcher;
        }
        catch (Exception ex)
        {
            Core.Log.Info($"{(wifi ? "Wi-Fi" : "Bluetooth")} adapters can't be listed ({ex.GetType().Name}); the button stays");
            lock (Gate)
            {
                // A listing that can't be made still counts as known, so IsKnown never waits on
                // it, and the button is shown.
                if (wifi) { _wifiKnown = true; HasWifi = true; }
                else { _bluetoothKnown = true; HasBluetooth = true; }
            }
            Changed?.Invoke();
            return null;
        }
    }

    private static void Update(HashSet<string> ids, bool wifi, Action change)
    {
        bool now, changed;
        lock (Gate)
        {
            change();
            if (!(wifi ? _wifiKnown : _bluetoothKnown))
                return; // the listing is still filling up; not an answer yet
            // Present means at least one adapter id, so removing the last one turns the button
            // off.
            now = ids.Count > 0;
            changed = wifi ? HasWifi != now : HasBluetooth != now;
            if (wifi) HasWifi = now;
            else HasBluetooth = now;
        }
        // Only a real change is logged, but Changed fires on every update once the listing is
        // known.
        if (changed)
            Core.Log.Info($"{(wifi ? "Wi-Fi" : "Bluetooth")}: {(now ? "adapter present" : "no adapter on this PC")}");
        Changed?.Invoke();
    }
}
