using System.Diagnostics;
using System.Runtime.InteropServices;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// The Windows touch keyboard, for typing with a pad in hand. Windows offers no "show" call to
/// desktop apps, only the toggle its own taskbar button uses (ITipInvocation), so the state
/// here is what tells Show and Hide apart.
/// </summary>
public static class TouchKeyboard
{
    // The keyboard slides in for about half a second before Windows reports it on screen.
    private const long OpeningMs = 1000;
    private static long _shownAt = long.MinValue;

    /// <summary>Melrizo opened the keyboard and hasn't seen it closed since.</summary>
    public static bool ShownByMelrizo { get; private set; }

    /// <summary>Just asked to show: it may not be visible yet, and that is not a close.</summary>
    public static bool IsOpening => ShownByMelrizo && Environment.TickCount64 - _shownAt < OpeningMs;

    public static void Show()
    {
        if (IsVisible()) return;
        if (Toggle())
        {
            ShownByMelrizo = true;
            _shownAt = Environment.TickCount64;
        }
    }

    /// <summary>Closes the keyboard if Melrizo opened it and it is still up.</summary>
    public static void Hide()
    {
        if (!ShownByMelrizo) return;
        ShownByMelrizo = false;
        if (IsVisible()) Toggle();
    }

    /// <summary>The person closed the keyboard some other way; it is no longer Melrizo's.</summary>
    public static void Forget() => ShownByMelrizo = false;

    /// <summary>Whether the keyboard really covers part of the screen now.</summary>
    public static bool IsVisible()
    {
        try
        {
            var pane = (IFrameworkInputPane)Activator.CreateInstance(Type.GetTypeFromCLSID(FrameworkInputPaneId)!)!;
            try
            {
                pane.Location(out var r);
                return r.Right - r.Left > 0 && r.Bottom - r.Top > 0;
            }
            finally { Marshal.ReleaseComObject(pane); }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            // Older Windows 10: the keyboard is its own window, disabled while hidden.
            var window = FindWindow("IPTip_Main_Window", null);
            return window != 0 && (GetWindowLong(window, StyleIndex) & (Visible | Disabled)) == Visible;
        }
    }

    /// <summary>Flips the keyboard; starts its host first when it isn't running.</summary>
    private static bool Toggle()
    {
        try
        {
            if (TryToggle()) return true;
            Process.Start(new ProcessStartInfo(TabTipPath) { UseShellExecute = true })?.Dispose();
            _ = ToggleWhenStartedAsync();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("The touch keyboard could not be shown", ex);
            return false;
        }
    }

    /// <summary>
    /// Some Windows versions show the keyboard when its host starts, others only start the host:
    /// the toggle follows once the host can take it, unless the keyboard came up by itself.
    /// </summary>
    private static async Task ToggleWhenStartedAsync()
    {
        await Task.Delay(400);
        if (ShownByMelrizo && !IsVisible()) TryToggle();
    }

    private static bool TryToggle()
    {
        try
        {
            var tip = (ITipInvocation)Activator.CreateInstance(Type.GetTypeFromCLSID(TipInvocationId)!)!;
            try { tip.Toggle(GetDesktopWindow()); }
            finally { Marshal.ReleaseComObject(tip); }
            return true;
        }
        catch (COMException)
        {
            // The keyboard's host (TabTip) isn't running.
            return false;
        }
    }

    private static string TabTipPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "microsoft shared", "ink", "TabTip.exe");

    private static readonly Guid TipInvocationId = new("4ce576fa-83dc-4f88-951c-9d0782b4e376");
    private static readonly Guid FrameworkInputPaneId = new("d5120aa3-46ba-44c5-822d-ca8092c1fc72");
    private const int StyleIndex = -16;                               // GWL_STYLE
    private const int Visible = 0x10000000, Disabled = 0x08000000;    // WS_VISIBLE, WS_DISABLED

    [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITipInvocation
    {
        void Toggle(nint window);
    }

    [ComImport, Guid("5752238b-24f2-4546-b1c3-2c7e52e8bb4f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFrameworkInputPane
    {
        [PreserveSig] int Advise([MarshalAs(UnmanagedType.IUnknown)] object window, [MarshalAs(UnmanagedType.IUnknown)] object handler, out int cookie);
        [PreserveSig] int AdviseWithHWND(nint window, [MarshalAs(UnmanagedType.IUnknown)] object handler, out int cookie);
        [PreserveSig] int Unadvise(int cookie);
        void Location(out Rect location);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern nint GetDesktopWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string className, string? windowName);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint window, int index);
}
