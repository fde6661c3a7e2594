using System.Runtime.InteropServices;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// Which kind of pad is plugged in, for the button glyphs. XInput doesn't say who made a pad,
/// so this asks raw input for the game controllers' USB vendor IDs.
/// </summary>
public static class ControllerDetector
{
    internal const int Sony = 0x054C;
    internal const int Nintendo = 0x057E;

    /// <summary>The connected pad's family; Xbox when none tells otherwise or raw input fails.</summary>
    public static ControllerFamily Detect()
    {
        try
        {
            return FamilyOf(OperatingSystem.IsWindows() ? GameControllerVendors() : []);
        }
        catch (Exception ex) when (ex is ExternalException or DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Error("Could not list the game controllers", ex);
            return ControllerFamily.Xbox;
        }
    }

    /// <summary>
    /// A Sony or Nintendo pad wins over any other (a player who plugs one in means to use it; an
    /// Xbox-style pad, built-in or virtual, is the default); the first of those two decides.
    /// </summary>
    internal static ControllerFamily FamilyOf(IEnumerable<int> vendorIds)
    {
        foreach (var vendor in vendorIds)
        {
            if (vendor == Sony) return ControllerFamily.PlayStation;
            if (vendor == Nintendo) return ControllerFamily.Switch;
        }
        return ControllerFamily.Xbox;
    }

    /// <summary>The vendor IDs of the HID devices whose top usage is a joystick, gamepad or multi-axis controller.</summary>
    private static List<int> GameControllerVendors()
    {
        var vendors = new List<int>();
        uint count = 0;
        uint entrySize = (uint)Marshal.SizeOf<RawInputDeviceList>();
        if (GetRawInputDeviceList(null, ref count, entrySize) == uint.MaxValue || count == 0) return vendors;
        var devices = new RawInputDeviceList[count];
        var found = GetRawInputDeviceList(devices, ref count, entrySize);
        if (found == uint.MaxValue) throw new ExternalException("GetRawInputDeviceList failed", Marshal.GetLastWin32Error());
        for (var i = 0; i < found; i++)
        {
            if (devices[i].Type != TypeHid) continue;
            var info = new RidDeviceInfo { Size = (uint)Marshal.SizeOf<RidDeviceInfo>() };
            uint size = info.Size;
            if (GetRawInputDeviceInfo(devices[i].Device, DeviceInfoCommand, ref info, ref size) == uint.MaxValue) continue;
            if (info.UsagePage == GenericDesktop && info.Usage is Joystick or Gamepad or MultiAxis)
                vendors.Add((int)info.VendorId);
        }
        return vendors;
    }

    private const uint TypeHid = 2;                  // RIM_TYPEHID
    private const uint DeviceInfoCommand = 0x2000000B; // RIDI_DEVICEINFO
    private const ushort GenericDesktop = 0x01, Joystick = 0x04, Gamepad = 0x05, MultiAxis = 0x08;

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDeviceList
    {
        public nint Device;
        public uint Type;
    }

    /// <summary>RID_DEVICE_INFO with its HID arm; 32 bytes, the size of the keyboard arm of the union.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct RidDeviceInfo
    {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Type;
        [FieldOffset(8)] public uint VendorId;
        [FieldOffset(12)] public uint ProductId;
        [FieldOffset(16)] public uint VersionNumber;
        [FieldOffset(20)] public ushort UsagePage;
        [FieldOffset(22)] public ushort Usage;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList([Out] RawInputDeviceList[]? devices, ref uint count, uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, ref RidDeviceInfo data, ref uint size);
}
