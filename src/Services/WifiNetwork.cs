using Windows.Devices.WiFi;

namespace Melrizo.Services;

/// <summary>
/// One network of a Wi-Fi scan, as the panel lists it. Raw is kept because Windows connects
/// only to the network object its own scan returned.
/// </summary>
public sealed record WifiNetwork(string Ssid, byte Bars, WifiSecurity Security, bool Connected, WiFiAvailableNetwork Raw);
