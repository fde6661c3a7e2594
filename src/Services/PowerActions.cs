using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// Sleeps, restarts and shuts down the machine with no prompt of its own. Sleep calls
/// the Win32 routine directly, which suspends now, or turns the display off instead
/// where the machine uses Modern Standby; restart and shutdown go through shutdown.exe.
/// </summary>
public static class PowerActions
{
    /// <summary>
    /// SetLastError keeps the Win32 error code available after a failed suspend.
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState(
        [MarshalAs(UnmanagedType.Bool)] bool hibernate,
        [MarshalAs(UnmanagedType.Bool)] bool forceCritical,
        [MarshalAs(UnmanagedType.Bool)] bool disableWakeEvent);

    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities(nint capabilities);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, uint message, nint wParam, nint lParam);

    public static bool Sleep()
    {
        try
        {
            if (UsesModernStandby())
            {
                // Turning the display off lets a Modern Standby machine drop into standby on its own.
                nint window = Application.Current?.MainWindow is { } main
                    ? new WindowInteropHelper(main).Handle : nint.Zero;
                // When there is no main window handle yet, the message goes to 0xFFFF instead.
                SendMessage(window == nint.Zero ? new(0xFFFF) : window, 0x0112, 0xF170, 2);
                return true;
            }
            // Returns false when the call reports failure. Nothing is logged in that case.
            return SetSuspendState(false, false, false);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Error("Sleep is not available", e);
            return false;
        }
    }

    /// <summary>
    /// Whether Windows sleeps by Modern Standby rather than S3: the firmware says it is
    /// there, or the machine has no S3 at all.
    /// </summary>
    private static bool UsesModernStandby()
    {
        // A SYSTEM_POWER_CAPABILITIES snapshot: SystemS3 at offset 5, AoAc (Modern Standby) at 20.
        const int size = 0x100;
        // AllocHGlobal does not zero the block. The loop below clears it so bytes the call leaves
        // unwritten read as zero.
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            for (int i = 0; i < size; i++)
                Marshal.WriteByte(buffer, i, 0);
            // If the capabilities cannot be read, the direct suspend is tried.
            if (!GetPwrCapabilities(buffer)) return false;
            bool modernStandby = Marshal.ReadByte(buffer, 20) != 0;
            bool s3 = Marshal.ReadByte(buffer, 5) != 0;
            // A machine without S3 counts as Modern Standby even when byte 20 is zero.
            return modernStandby || !s3;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// /t 0 starts the restart without delay.
    /// </summary>
    public static bool Restart() => RunShutdown("/r /t 0");

    public static bool ShutDown() => RunShutdown("/s /t 0");

    private static bool RunShutdown(string arguments)
    {
        try
        {
            // The full path into the System folder means no other shutdown.exe on PATH or in the
            // working directory is started.
            ProcessStartInfo startInfo = new(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe"),
                arguments)
            { UseShellExecute = false, CreateNoWindow = true };
            // True means the process started. Its exit code is never checked.
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            Log.Error("shutdown.exe " + arguments + " failed", e);
            return false;
        }
    }
}
