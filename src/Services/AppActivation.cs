/*
 * Asks the Windows application activation manager, a COM object, to launch a packaged app, and
 * turns the outcome into a bool plus an error message. A failure arrives either as a negative
 * HRESULT or as one of three exception types, and both paths log before returning false.
 */
using System.Runtime.InteropServices;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>Starts a packaged Windows app by its AppUserModelID.</summary>
public static partial class AppActivation
{
    public static bool TryActivate(string appUserModelId, out string? error)
    {
        error = null;
        object? manager = null;
        try
        {
            manager = new ApplicationActivationManager();
            var hr = ((IApplicationActivationManager)manager)
                .ActivateApplication(appUserModelId, null, 0, out _);
            // Any HRESULT with the sign bit clear counts as success, so S_FALSE (1) also returns
            // true.
            if (hr >= 0)
                return true;
            // When no exception maps to the code, the message falls back to hex, e.g. -2147024894
            // formats as 0x80070002.
            error = Marshal.GetExceptionForHR(hr)?.Message ?? $"0x{hr:X8}";
            Log.Error($"Windows couldn't start the app {appUserModelId} ({error})", null);
            return false;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException)
        {
            error = ex.Message;
            Log.Error($"Windows couldn't start the app {appUserModelId}", ex);
            return false;
        }
        finally
        {
            // Released here on every path, so the COM reference does not wait for the finalizer.
            if (manager is not null)
                Marshal.FinalReleaseComObject(manager);
        }
    }

    [ComImport]
    [Guid("2e941141-7f97-4756-ba1d-9decde894a3d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationActivationManager
    {
        /// <summary>
        /// PreserveSig hands back the raw HRESULT instead of throwing. COM calls go by vtable slot,
        /// so the unused methods keep their declared order.
        /// </summary>
        [PreserveSig]
        int ActivateApplication(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string? arguments,
            int options,
            out uint processId);

        [PreserveSig]
        int ActivateForFile(nint appUserModelId, nint itemArray, nint verb, out uint processId);

        [PreserveSig]
        int ActivateForProtocol(nint appUserModelId, nint itemArray, out uint processId);
    }
}
