using System.Runtime.InteropServices;

namespace Melrizo.Services;

/// <summary>
/// The battery as Windows reports it, read fresh each time: the header's battery, the
/// low-battery warnings, the Device page and the laptop/desktop guess all ask this.
/// </summary>
public static class PowerInfo
{
    /// <summary>
    /// One reading. The default (no battery) is what a desktop, an unknown battery or a
    /// failed read gives, so callers never warn about a battery they can't see.
    /// </summary>
    public readonly struct Status
    {
        public Status(bool hasBattery, bool charging, bool pluggedIn, int percent)
        {
            HasBattery = hasBattery;
            Charging = charging;
            PluggedIn = pluggedIn;
            Percent = percent;
        }

        public bool HasBattery { get; }

        /// <summary>The battery is taking charge (not merely on mains power at full).</summary>
        public bool Charging { get; }

        /// <summary>On mains power, charging or not.</summary>
        public bool PluggedIn { get; }

        /// <summary>0–100; 0 without a battery.</summary>
        public int Percent { get; }
    }

    public static Status Read()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var s)) return default;
        return From(s.ACLineStatus, s.BatteryFlag, s.BatteryLifePercent);
    }

    /// <summary>
    /// Reads GetSystemPowerStatus's bytes: battery flag 128 means no system battery and 255 (or
    /// a percent of 255) unknown; flag bit 8 is charging; AC line 1 is on mains.
    /// </summary>
    internal static Status From(byte acLine, byte batteryFlag, byte percent)
    {
        const byte NoBattery = 128, Unknown = 255, ChargingBit = 8;
        bool pluggedIn = acLine == 1;
        if (batteryFlag == Unknown || (batteryFlag & NoBattery) != 0 || percent > 100)
            return new Status(false, false, pluggedIn, 0);
        return new Status(true, (batteryFlag & ChargingBit) != 0, pluggedIn, percent);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
