using System.IO;
using System.Linq;
using Melrizo.Services.Stores;

namespace Melrizo.Services.Downloads;

/// <summary>Reads and writes Steam's own record of an in-progress install: an app manifest (appmanifest_&lt;id&gt;.acf) in steamapps, from which Steam carries on the download itself.</summary>
public static class SteamBackgroundInstall
{
    /// <summary>
    /// Byte counts and the StateFlags value read from a manifest. Values that are missing or
    /// unparseable arrive here as 0.
    /// </summary>
    public readonly record struct State(long Downloaded, long ToDownload, int Flags)
    {
        /// <summary>
        /// Installed needs the 4 bit set, the 2 bit clear, and either no recorded total or the
        /// downloaded count at or past it.
        /// </summary>
        public bool Installed => (Flags & 4) != 0 && (Flags & 2) == 0 &&
            (ToDownload == 0 || Downloaded >= ToDownload);

        /// <summary>
        /// Null when no total has been recorded yet. Clamped, so 750 of 1000 gives 0.75 and an
        /// overshoot of 1200 of 1000 gives 1.
        /// </summary>
        public double? Fraction => ToDownload <= 0 ? null : System.Math.Clamp((double)Downloaded / ToDownload, 0, 1);
    }

    public static string ManifestPath(string steamPath, string appId) =>
        Path.Combine(steamPath, "steamapps", "appmanifest_" + appId + ".acf");

    /// <summary>Writes a fresh, minimal manifest if Steam hasn't recorded this app yet. Returns whether this call created it.</summary>
    public static bool TryWriteManifest(string steamPath, string appId, string title)
    {
        // The id becomes part of a file name, so only numeric ids are written.
        if (!StoreText.IsNumericId(appId)) return false;
        var path = ManifestPath(steamPath, appId);
        // An existing manifest is Steam's own record, so it is never overwritten, and this call
        // returns false.
        if (File.Exists(path)) return false;
        // The folder name is the title without invalid file-name characters or quotes, trimmed,
        // with trailing dots removed. For example, "Foo: Bar." becomes "Foo Bar".
        var installDir = new string(title.Where(c => System.Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 && c != '"').ToArray()).Trim().TrimEnd('.');
        // A title made only of stripped characters falls back to the app id as the folder name.
        if (installDir.Length == 0) installDir = appId;
        // Quotes and backslashes are removed so the title can't end or escape the quoted manifest
        // value.
        var safeTitle = title.Replace("\"", "").Replace("\\", "");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Every byte counter starts at 0, so Read reports a null Fraction until a total is
        // recorded.
        File.WriteAllText(path,
            "\"AppState\"\n{\n" +
            "\t\"appid\"\t\t\"" + appId + "\"\n" +
            "\t\"Universe\"\t\t\"1\"\n" +
            "\t\"name\"\t\t\"" + safeTitle + "\"\n" +
            "\t\"StateFlags\"\t\t\"1026\"\n" +
            "\t\"installdir\"\t\t\"" + installDir + "\"\n" +
            "\t\"LastUpdated\"\t\t\"0\"\n\t\"SizeOnDisk\"\t\t\"0\"\n\t\"buildid\"\t\t\"0\"\n\t\"BytesToDownload\"\t\t\"0\"\n\t\"BytesDownloaded\"\t\t\"0\"\n" +
            "\t\"AutoUpdateBehavior\"\t\t\"0\"\n\t\"AllowOtherDownloadsWhileRunning\"\t\t\"0\"\n\t\"ScheduledAutoUpdate\"\t\t\"0\"\n}\n");
        return true;
    }

    public static void RemoveManifest(string steamPath, string appId)
    {
        // Deleting a file that isn't there does not throw. Lock and permission failures are logged
        // and swallowed, so removal never fails the caller.
        try { File.Delete(ManifestPath(steamPath, appId)); }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException) { Melrizo.Core.Log.Info("Steam record not removed: " + e.GetType().Name); }
    }

    /// <summary>The current download state, or null when there's no manifest for this app or it can't be read right now.</summary>
    public static State? Read(string steamPath, string appId)
    {
        try
        {
            var path = ManifestPath(steamPath, appId);
            if (!File.Exists(path)) return null;
            string text;
            // Steam holds this file while it writes, so read through a share-everything handle.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs)) text = reader.ReadToEnd();
            var state = Vdf.Parse(text).Child("AppState");
            if (state == null) return null;
            // A failed TryParse leaves 0, so a missing BytesToDownload makes Fraction null rather
            // than throwing.
            long.TryParse(state.Str("BytesDownloaded"), out var downloaded);
            long.TryParse(state.Str("BytesToDownload"), out var total);
            int.TryParse(state.Str("StateFlags"), out var flags);
            return new State(downloaded, total, flags);
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Any process named "steam" counts, whichever install it came from.
    /// </summary>
    public static bool IsSteamRunning() => System.Diagnostics.Process.GetProcessesByName("steam").Length > 0;

    /// <summary>Shuts Steam down if it's running, waits up to 40 seconds for it to exit, then starts it again in silent mode.</summary>
    public static async System.Threading.Tasks.Task RestartHiddenAsync(string steamPath, System.Threading.CancellationToken ct)
    {
        var exe = Path.Combine(steamPath, "steam.exe");
        // This throws rather than returning, unlike the other members, which report failure
        // quietly.
        if (!File.Exists(exe)) throw new FileNotFoundException("steam.exe wasn't found.");
        if (IsSteamRunning())
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "-shutdown") { UseShellExecute = false })?.Dispose();
            // Polls every 500 ms, 80 times, for about 40 seconds. Cancelling throws out of the
            // delay before Steam is restarted.
            for (var i = 0; i < 80 && IsSteamRunning(); i++) await System.Threading.Tasks.Task.Delay(500, ct);
        }
        // This starts even if Steam is still running after the wait.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "-silent") { UseShellExecute = false })?.Dispose();
    }
}
