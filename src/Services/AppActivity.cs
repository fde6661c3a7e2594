/*
 * Tracks whether the app is resting and raises Changed only when that state actually flips.
 * Entering rest starts a 20-second dispatcher timer. If the app is still resting when the timer
 * fires, a forced, compacting full collection runs and Windows is asked to trim the working set.
 * Leaving rest stops any pending timer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// Whether the app is currently resting, with a memory trim shortly after it starts resting.
/// </summary>
public static class AppActivity
{
    public static bool IsResting { get; private set; }

    public static event Action? Changed;

    [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
    private static extern bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);

    private static DispatcherTimer? _trimTimer;

    public static void SetResting(bool resting)
    {
        // Repeated calls with the same value return here, so listeners and the timer see only real
        // transitions.
        if (IsResting == resting)
        {
            return;
        }

        IsResting = resting;
        Changed?.Invoke();
        ScheduleTrim(resting);
    }

    public static int FrameRate => App.RefreshRate;

    private static void ScheduleTrim(bool resting)
    {
        // Stopping first cancels a pending trim when rest ends, and restarts the 20-second
        // countdown when rest begins again.
        _trimTimer?.Stop();

        if (!resting)
        {
            return;
        }

        _trimTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Removing before adding keeps one handler on the reused timer.
        _trimTimer.Tick -= OnTrim;
        _trimTimer.Tick += OnTrim;
        _trimTimer.Start();
    }

    private static void OnTrim(object? sender, EventArgs e)
    {
        // Stopping here makes the trim run once per rest period.
        _trimTimer?.Stop();

        if (!IsResting)
        {
            return;
        }

        try
        {
            // Compacts the heap, including the large object heap, and returns
            // the process's working set pages to Windows.
            GCSettings.LargeObjectHeapCompactionMode =
                GCLargeObjectHeapCompactionMode.CompactOnce;
            System.GC.Collect(2, GCCollectionMode.Forced, true, true);

            using var process = Process.GetCurrentProcess();
            // Passing -1 for both sizes asks Windows to remove as many pages as possible from the
            // working set.
            SetProcessWorkingSetSize(
                process.Handle, new nint(-1), new nint(-1));
        }
        catch (Exception x) when (x is InvalidOperationException or Win32Exception)
        {
            Log.Error("Could not trim memory while resting", x);
        }
    }
}
