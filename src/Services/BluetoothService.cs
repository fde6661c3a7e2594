using Melrizo.Core;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace Melrizo.Services;

/// <summary>
/// Bluetooth turning on and off, the devices already paired, searching for new ones and
/// pairing / removing them.
///
/// The device list and the search use DeviceInformation association endpoints over the
/// classic Bluetooth and Bluetooth low energy protocols.
/// </summary>
public static class BluetoothService
{
    // Connection type GUIDs of the Bluetooth protocols filled into the device properties
    // (classic Bluetooth and Bluetooth low energy).
    private const string ClassicProtocol = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
    private const string LowEnergyProtocol = "{bb7bb05e-5972-42b5-94fc-76eaa7084d49}";

    // The two extra properties the device list needs: whether the device is paired and
    // whether it is connected right now.
    private const string IsConnected = "System.Devices.Aep.IsConnected";
    private const string IsPaired = "System.Devices.Aep.IsPaired";

    private static readonly string[] Properties =
        { IsConnected, IsPaired, "System.Devices.Aep.IsPresent" };

    /// <summary>
    /// Paired (or not paired, for the search) devices over the Bluetooth connections.
    /// </summary>
    private static string Query(bool paired) =>
        $"(System.Devices.Aep.ProtocolId:=\"{ClassicProtocol}\" OR System.Devices.Aep.ProtocolId:=\"{LowEnergyProtocol}\") AND " +
        $"{IsPaired}:={(paired ? "System.StructuredQueryType.Boolean#True" : "System.StructuredQueryType.Boolean#False")}";

    /// <summary>Whether the Bluetooth radio is on; null when there is no Bluetooth adapter.</summary>
    public static Task<bool?> IsOnAsync() => Radios.IsOnAsync(RadioKind.Bluetooth);

    /// <summary>Turns Bluetooth on or off (asks Windows first). true when it worked.</summary>
    public static Task<bool> SetOnAsync(bool on) => Radios.SetOnAsync(RadioKind.Bluetooth, on);

    /// <summary>
    /// The device list in the quick menu: the devices already paired on this PC, the
    /// connected ones first, each name once, sorted by name. Empty when the query fails.
    /// </summary>
    public static async Task<IReadOnlyList<BluetoothDeviceItem>> PairedAsync()
    {
        try
        {
            var devices = await DeviceInformation.FindAllAsync(
                Query(true), Properties, DeviceInformationKind.AssociationEndpoint);

            // Windows lists one endpoint per protocol, so a device paired over both classic and
            // low energy appears twice under the same name. Blank names are dropped because the
            // menu has nothing to show for them.
            return devices
                .Where(d => !string.IsNullOrWhiteSpace(d.Name))
                .GroupBy(d => d.Name) // the same device shows up once per connection
                .Select(g => g.OrderByDescending(static d => Connected(d)).First())
                .Select(d => new BluetoothDeviceItem(d.Name, Paired: true, Connected(d), d))
                .OrderByDescending(static d => d.Connected).ThenBy(static d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Error("Bluetooth: listing paired devices failed", ex);
            return [];
        }
    }

    /// <summary>
    /// A missing property or a non-bool value counts as not connected.
    /// </summary>
    private static bool Connected(DeviceInformation d) =>
        d.Properties.TryGetValue(IsConnected, out var value) && value is bool c && c;

    /// <summary>
    /// Searches for unpaired devices for the given time, reporting each one as found.
    /// The search stops when the time is up or the search is cancelled.
    /// </summary>
    public static async Task DiscoverAsync(Action<BluetoothDeviceItem> found, TimeSpan duration, CancellationToken cancel)
    {
        DeviceWatcher? watcher = null;
        try
        {
            watcher = DeviceInformation.CreateWatcher(Query(paired: false),
                Properties, DeviceInformationKind.AssociationEndpoint);
            watcher.Added += (_, d) =>
            {
                if (!string.IsNullOrWhiteSpace(d.Name))
                    found(new BluetoothDeviceItem(d.Name, Paired: false, Connected: false, d));
            };
            // A watcher is expected to have Updated subscribed as well as Added, so this empty
            // handler stays even though updates are ignored.
            watcher.Updated += (_, _) => { };
            watcher.Start();
            // Cancelling throws TaskCanceledException, which the catch below swallows, so
            // cancelling and the time running out both end quietly.
            await Task.Delay(duration, cancel);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("Bluetooth: looking for devices failed", ex);
        }
        finally
        {
            try
            {
                // Stop is only valid in these two states. It is skipped when the watcher was never
                // created or never started.
                if (watcher is { Status: DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted })
                    watcher.Stop();
            }
            catch (Exception ex)
            {
                // Failing to stop is logged as information only, so it never turns a finished
                // search into an error.
                Log.Info("Bluetooth: stopping the search (" + ex.GetType().Name + ")");
            }
        }
    }

    /// <summary>
    /// Pairs an unpaired device. A plain confirmation is accepted without asking; a pairing
    /// code to show or to compare is handed to "showPin" first and then accepted.
    /// </summary>
    public static async Task<PairResult> PairAsync(BluetoothDeviceItem device, Action<string> showPin)
    {
        try
        {
            var pairing = device.Raw.Pairing;
            // Nothing to pair, so this counts as success without starting a request.
            if (pairing.IsPaired)
                return PairResult.Paired;

            var custom = pairing.Custom;
            void Requested(DeviceInformationCustomPairing _, DevicePairingRequestedEventArgs args)
            {
                // Any other pairing kind is left unaccepted here.
                switch (args.PairingKind)
                {
                    case DevicePairingKinds.ConfirmOnly:
                        args.Accept();
                        break;
                    case DevicePairingKinds.DisplayPin:
                    case DevicePairingKinds.ConfirmPinMatch:
                        // The code is handed on before Accept, so it can be shown while the user
                        // compares it with the device.
                        showPin(args.Pin);
                        args.Accept();
                        break;
                }
            }
            custom.PairingRequested += Requested;
            try
            {
                var result = await custom.PairAsync(
                    DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin |
                    DevicePairingKinds.ConfirmPinMatch);
                // A device that was already paired also counts as a success.
                return result.Status is DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired
                    ? PairResult.Paired : PairResult.Failed;
            }
            finally
            {
                // Detach in every case, so this showPin is not kept on the pairing object for a
                // later attempt.
                custom.PairingRequested -= Requested;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Bluetooth: pairing failed", ex);
            return PairResult.Failed;
        }
    }

    /// <summary>
    /// Removes a paired device (Settings > Bluetooth > Remove device). false when it failed.
    /// </summary>
    public static async Task<bool> RemoveAsync(BluetoothDeviceItem device)
    {
        try
        {
            var result = await device.Raw.Pairing.UnpairAsync();
            // A device that was already removed counts as removed.
            return result.Status is DeviceUnpairingResultStatus.Unpaired or DeviceUnpairingResultStatus.AlreadyUnpaired;
        }
        catch (Exception ex)
        {
            Log.Error("Bluetooth: removing the device failed", ex);
            return false;
        }
    }

    /// <summary>What pairing a device resulted in.</summary>
    public enum PairResult { Paired, Failed }
}
