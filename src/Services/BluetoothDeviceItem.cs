using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>One Bluetooth device, as the settings list it.</summary>
public sealed record BluetoothDeviceItem(string Name, bool Paired, bool Connected, DeviceInformation Raw);
