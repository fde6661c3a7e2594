using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Melrizo.Core;

namespace Melrizo;

/// <summary>The start: builds the program's parts in order and saves what must survive on exit.</summary>
public partial class App : Application
{
    /// <summary>The primary display's refresh rate in Hz, read at start (60 when unknown).</summary>
    public static int RefreshRate { get; private set; } = 60;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Directory.CreateDirectory(AppPaths.DataDirectory);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error("Unhandled exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };
        Log.Info($"{AppVersion.Display} starting");
        RefreshRate = ReadRefreshRate();
        // Until MainWindow is in the build the start has nothing to show, so it ends here.
        Shutdown();
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled exception on the UI thread", e.Exception);
        e.Handled = true;
    }

    private static int ReadRefreshRate()
    {
        const int VRefresh = 116;
        nint dc = GetDC(0);
        try { return GetDeviceCaps(dc, VRefresh) is int hz and > 1 ? hz : 60; }
        finally { ReleaseDC(0, dc); }
    }

    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(nint dc, int index);
}
