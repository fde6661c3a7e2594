using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>Borderless fullscreen, without DWM exclusive-mode complications.</summary>
public sealed class WindowService : IWindowService
{
    readonly Window _window;
    WindowState _previousState;
    WindowStyle _previousStyle;
    ResizeMode _previousResize;
    Rect _previousBounds;

    public WindowService(Window window)
    {
        _window = window;
        // A DPI change alters how device pixels map to WPF units, so the monitor cover is
        // recomputed.
        _window.DpiChanged += (_, _) => { if (IsFullscreen) CoverMonitor(); };
        CoverMonitorOnDisplayChange();
    }

    public bool IsFullscreen { get; private set; }
    public event EventHandler? FullscreenChanged;

    public void ToggleFullscreen() => SetFullscreen(!IsFullscreen);

    public void SetFullscreen(bool fullscreen)
    {
        if (fullscreen == IsFullscreen) return;

        if (fullscreen)
        {
            _previousState  = _window.WindowState;
            _previousStyle  = _window.WindowStyle;
            _previousResize = _window.ResizeMode;
            // Falls back to the current position and size when RestoreBounds is empty.
            _previousBounds = _window.RestoreBounds.IsEmpty
                ? new Rect(_window.Left, _window.Top, _window.Width, _window.Height)
                : _window.RestoreBounds;
            _window.WindowStyle = WindowStyle.None;
            _window.ResizeMode  = ResizeMode.NoResize;
            // Set before covering, so the DPI and display handlers treat the window as fullscreen
            // from here on.
            IsFullscreen        = true;
            CoverMonitor();
        }
        else
        {
            // Cleared first, so those handlers stop re-covering the monitor while the window is
            // restored.
            IsFullscreen        = false;
            _window.WindowStyle = _previousStyle;
            _window.ResizeMode  = _previousResize;
            // Normal comes before the bounds are set, so they apply to the restored window rather
            // than a maximized one.
            _window.WindowState = WindowState.Normal;
            if (!_previousBounds.IsEmpty && _previousBounds.Width > 0)
            {
                _window.Left   = _previousBounds.Left;
                _window.Top    = _previousBounds.Top;
                _window.Width  = _previousBounds.Width;
                _window.Height = _previousBounds.Height;
            }
            // A window that was maximized before comes back Normal at its saved bounds, not
            // maximized.
            _window.WindowState = _previousState == WindowState.Maximized ? WindowState.Normal : _previousState;
        }

        FullscreenChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Exit() => Application.Current.Shutdown();

    // ─── Foreground hand-off ────────────────────────────────────────────────
    //
    // WPF's Activate() only requests activation, and Windows may leave a new window beneath
    // whatever still holds the foreground.
    //
    // The workaround is the well-known attach-to-foreground trick: Windows permits a thread to
    // take foreground ownership from another thread whose input queue it has attached to, so
    // we borrow the current foreground thread's input state for the duration of the call and
    // are then free to be the foreground window.
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    const int SwRestore = 9;

    public static void ForceForeground(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero) return;

        try
        {
            ShowWindow(hwnd, SwRestore);

            var foreground = GetForegroundWindow();
            // Already the foreground window, so nothing more is needed.
            if (foreground == hwnd) return;

            uint theirThread = GetWindowThreadProcessId(foreground, out _);
            uint myThread    = GetCurrentThreadId();
            // Zero means no owning thread was found. The same thread needs no input attaching.
            if (theirThread == 0 || theirThread == myThread)
            {
                SetForegroundWindow(hwnd);
                return;
            }

            if (AttachThreadInput(myThread, theirThread, true))
            {
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
                // Detached straight after, so the two threads' input queues do not stay joined.
                AttachThreadInput(myThread, theirThread, false);
            }
            else SetForegroundWindow(hwnd);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            //Not Windows, or locked down enough that user32 is unavailable; best-effort only.
            Log.Error("Could not bring Melrizo to the front", ex);
        }
    }

    // user32 is the only reason this is here: the work area of a maximized borderless window
    // excludes the taskbar, so it never covers the display.

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")] static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    struct MonitorInfo
    {
        public int cbSize;
        public NativeRect rcMonitor;
        public NativeRect rcWork;
        public uint dwFlags;
    }

    struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    void CoverMonitorOnDisplayChange()
    {
        //Without this, a display change leaves the fullscreen window at the size and position
        //it measured before the change.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) => _window.Dispatcher.BeginInvoke(
            () => { if (IsFullscreen) CoverMonitor(); });
    }

    void CoverMonitor()
    {
        var hwnd = new WindowInteropHelper(_window).Handle;

        //The display is what must be covered, taskbar included, not just the work area.
        var info = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
        // Flag 2 picks the nearest monitor even when the window is off every screen. Without
        // monitor info, cycling Normal then Maximized is the fallback.
        if (hwnd == IntPtr.Zero || !GetMonitorInfo(MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */), ref info))
        {
            _window.WindowState = WindowState.Normal;
            _window.WindowState = WindowState.Maximized;
            return;
        }

        // rcMonitor is in device pixels and TransformFromDevice turns it into WPF units. At 150%
        // scaling, 2560×1440 becomes about 1706.67×960.
        var dpi = PresentationSource.FromVisual(_window)?.CompositionTarget?.TransformFromDevice
                  ?? System.Windows.Media.Matrix.Identity;
        var tl  = dpi.Transform(new Point(info.rcMonitor.Left,  info.rcMonitor.Top));
        var br  = dpi.Transform(new Point(info.rcMonitor.Right, info.rcMonitor.Bottom));

        // Left, Top, Width and Height are set on the Normal window, so the state is reset first.
        _window.WindowState = WindowState.Normal;
        _window.Left   = tl.X;
        _window.Top    = tl.Y;
        _window.Width  = br.X - tl.X;
        _window.Height = br.Y - tl.Y + 1;   //A window exactly the screen's size is treated as fullscreen-exclusive by DWM.
    }
}
