using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Services;
using Microsoft.Win32.SafeHandles;

namespace Melrizo.ViewModels;

/// <summary>
/// The Device page of a ROG Xbox Ally X: battery, memory and drives. It reads only while the
/// page is shown (Enter/Leave), every few seconds, so a hidden page costs nothing.
/// </summary>
public sealed class DeviceViewModel : ObservableObject
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(3);
    private readonly DeviceProfile _device;
    private readonly DispatcherTimer _timer;
    private readonly Dictionary<string, DriveRow> _rows = new(StringComparer.OrdinalIgnoreCase);

    public DeviceViewModel(DeviceProfile device)
    {
        _device = device;
        _timer = new DispatcherTimer { Interval = Every };
        _timer.Tick += (_, _) => Refresh();
    }

    public string Title => _device.DisplayName;
    public string Subtitle => Loc.T("Battery, memory and storage of your ROG Xbox Ally X");

    public bool HasBattery { get => _hasBattery; private set => SetProperty(ref _hasBattery, value); }
    private bool _hasBattery;

    /// <summary>0–1, for the BatteryMeter.</summary>
    public double BatteryFraction { get => _batteryFraction; private set => SetProperty(ref _batteryFraction, value); }
    private double _batteryFraction;

    public string BatteryPercentText { get => _batteryPercentText; private set => SetProperty(ref _batteryPercentText, value); }
    private string _batteryPercentText = "";

    public bool IsCharging { get => _isCharging; private set => SetProperty(ref _isCharging, value); }
    private bool _isCharging;

    /// <summary>"Charging", "Plugged in", "On battery" or "Unavailable".</summary>
    public string BatteryState { get => _batteryState; private set => SetProperty(ref _batteryState, value); }
    private string _batteryState = "";

    /// <summary>The share of memory in use, 0–1, for the RingGauge.</summary>
    public double MemoryFraction { get => _memoryFraction; private set => SetProperty(ref _memoryFraction, value); }
    private double _memoryFraction;

    /// <summary>The amount of RAM free, under the "Available RAM" label.</summary>
    public string MemoryAvailableText { get => _memoryAvailableText; private set => SetProperty(ref _memoryAvailableText, value); }
    private string _memoryAvailableText = "";

    /// <summary>"of 24.0 GB".</summary>
    public string MemoryTotalText { get => _memoryTotalText; private set => SetProperty(ref _memoryTotalText, value); }
    private string _memoryTotalText = "";

    public ObservableCollection<DriveRow> Drives { get; } = new();
    public bool HasDrives => Drives.Count > 0;

    public void Enter()
    {
        Refresh();
        _timer.Start();
    }

    public void Leave() => _timer.Stop();

    private void Refresh()
    {
        var power = PowerInfo.Read();
        HasBattery = power.HasBattery;
        BatteryFraction = power.Percent / 100.0;
        BatteryPercentText = power.HasBattery ? $"{power.Percent}%" : "";
        IsCharging = power.HasBattery && power.Charging;
        BatteryState = Loc.T(!power.HasBattery ? "Unavailable"
            : power.Charging ? "Charging"
            : power.PluggedIn ? "Plugged in"
            : "On battery");

        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (GlobalMemoryStatusEx(ref memory) && memory.TotalPhys > 0)
        {
            MemoryFraction = 1 - (double)memory.AvailPhys / memory.TotalPhys;
            MemoryAvailableText = Size((long)memory.AvailPhys);
            MemoryTotalText = Loc.F("of {0}", Size((long)memory.TotalPhys));
        }

        RefreshDrives();
    }

    private void RefreshDrives()
    {
        var shown = new List<DriveRow>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Network and optical drives are not this device's storage; a card reader without
                // a card is not ready.
                if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady || drive.TotalSize <= 0)
                    continue;
                if (!_rows.TryGetValue(drive.Name, out var row))
                    _rows[drive.Name] = row = new DriveRow(drive.Name, KindOf(drive));
                row.Update(drive.VolumeLabel, drive.TotalFreeSpace, drive.TotalSize);
                shown.Add(row);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A card pulled out while being read: it drops from the list.
            }
        }
        foreach (var gone in _rows.Keys.Except(shown.Select(r => r.Root)).ToList())
            _rows.Remove(gone);
        CollectionSync.Sync(Drives, shown);
        OnPropertyChanged(nameof(HasDrives));
    }

    /// <summary>Binary units, as Windows shows them: "412.3 GB", "1.8 TB".</summary>
    internal static string Size(long bytes) => bytes >= 1L << 40
        ? $"{bytes / (double)(1L << 40):0.0} TB"
        : $"{bytes / (double)(1L << 30):0.0} GB";

    /// <summary>The drive's kind by the bus Windows reports for it: an SD slot, USB, NVMe.</summary>
    private static DriveKind KindOf(DriveInfo drive)
    {
        var bus = BusTypeOf(drive.Name.TrimEnd('\\'));
        return bus switch
        {
            BusSd or BusMmc => DriveKind.MicroSd,
            BusUsb => DriveKind.Usb,
            BusNvme => DriveKind.Ssd,
            _ => drive.DriveType == DriveType.Removable ? DriveKind.Usb : DriveKind.Drive,
        };
    }

    private const int BusUsb = 7, BusSd = 0xC, BusMmc = 0xD, BusNvme = 0x11;

    private static int BusTypeOf(string letter)
    {
        // Opened with no access rights: enough to ask about the device, and needs no administrator.
        using SafeFileHandle handle = CreateFile(@"\\.\" + letter, 0, 3, 0, 3, 0, 0);
        if (handle.IsInvalid) return -1;
        var query = new StoragePropertyQuery(); // StorageDeviceProperty, PropertyStandardQuery
        var descriptor = new byte[1024];
        if (!DeviceIoControl(handle, QueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                descriptor, descriptor.Length, out var returned, 0) || returned < 32)
            return -1;
        return BitConverter.ToInt32(descriptor, 28); // STORAGE_DEVICE_DESCRIPTOR.BusType
    }

    private const uint QueryProperty = 0x2D1400; // IOCTL_STORAGE_QUERY_PROPERTY

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public int AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref StoragePropertyQuery input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);
}

/// <summary>One drive on the Device page; kept across refreshes so its row doesn't flicker.</summary>
public sealed class DriveRow : ObservableObject
{
    public DriveRow(string root, DriveKind kind)
    {
        Root = root;
        Kind = kind;
    }

    public string Root { get; }
    public DriveKind Kind { get; }

    public string KindName => Kind switch
    {
        DriveKind.Ssd => "SSD",
        DriveKind.MicroSd => "microSD",
        DriveKind.Usb => "USB",
        _ => Loc.T("Drive"),
    };

    /// <summary>"Games (D:)", or the kind when the volume has no label: "SSD (C:)".</summary>
    public string Name { get => _name; private set => SetProperty(ref _name, value); }
    private string _name = "";

    /// <summary>"412.3 GB free".</summary>
    public string FreeText { get => _freeText; private set => SetProperty(ref _freeText, value); }
    private string _freeText = "";

    /// <summary>"of 1.8 TB".</summary>
    public string TotalText { get => _totalText; private set => SetProperty(ref _totalText, value); }
    private string _totalText = "";

    /// <summary>The share in use, 0–1, for the LevelBar.</summary>
    public double UsedFraction { get => _usedFraction; private set => SetProperty(ref _usedFraction, value); }
    private double _usedFraction;

    internal void Update(string label, long free, long total)
    {
        var letter = Root.TrimEnd('\\');
        Name = $"{(string.IsNullOrWhiteSpace(label) ? KindName : label.Trim())} ({letter})";
        FreeText = $"{DeviceViewModel.Size(free)} {Loc.T("free")}";
        TotalText = Loc.F("of {0}", DeviceViewModel.Size(total));
        UsedFraction = total > 0 ? Math.Clamp(1 - (double)free / total, 0, 1) : 0;
    }
}
