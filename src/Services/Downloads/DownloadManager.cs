using Melrizo.Core;
using Melrizo.ViewModels;
using System.IO;
using System.Threading;
using System.Windows.Threading;

namespace Melrizo.Services.Downloads;

/// <summary>Downloads games for the user: natively for GOG, through
/// Steam's background install for Steam. The disk space is checked up
/// front for GOG, there is one download at a time per game, with progress
/// and cancel on the card and a message when it ends.</summary>
public sealed class DownloadManager
{
    /// <summary>
    /// Entries are removed only in Done on the _ui thread; Dictionary isn't thread-safe, so Start
    /// and Cancel must run there too.
    /// </summary>
    private readonly Dictionary<GameViewModel, CancellationTokenSource> _jobs = new();
    /// <summary>
    /// Captured at construction, so the manager must be created on the UI thread.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    /// <summary>Done, cancelled, or failed; shown on the card.</summary>
    public event Action<GameViewModel, bool, string>? Finished;

    public bool IsDownloading(GameViewModel game) => _jobs.ContainsKey(game);
    public int Count => _jobs.Count;

    public void Cancel(GameViewModel game)
    {
        // Only signals; the entry stays, and IsDownloading stays true, until the job's Done runs.
        if (_jobs.TryGetValue(game, out var cts)) cts.Cancel();
    }

    public void CancelAll()
    {
        foreach (var cts in _jobs.Values) cts.Cancel();
    }

    /// <summary>The folder downloads go in when the user hasn’t picked
    /// one: Games on the system drive.</summary>
    public static string DefaultRoot(string chosen) =>
        string.IsNullOrWhiteSpace(chosen)
            ? Path.Combine(
                System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Games")
            : chosen;

    /// <summary>Downloads and installs a GOG game into a GOG\ folder inside
    /// <paramref name="root"/>, once there is enough space for it.</summary>
    public void StartGog(GameViewModel game, string root,
                         Func<Task<string>> token, Action<string> onInstalled)
    {
        // Also returns without raising Finished when the game has no SourceId.
        if (_jobs.ContainsKey(game) || game.Game.SourceId is not { } id) return;
        var cts = new CancellationTokenSource();
        _jobs[game] = cts;
        game.SetDownload(0);
        _ = Task.Run(async () =>
        {
            GogPlan plan;
            try
            {
                plan = await GogDownloader.PlanAsync(id, token, cts.Token);
                string folder = Path.Combine(root, "GOG", plan.InstallFolderName);
                // Asks for 5% headroom over the installed size. With DiskBytes of 20 GB, 21 GB
                // must be free on the drive of root.
                if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace
                    < plan.DiskBytes + plan.DiskBytes / 20)
                {
                    Done(game, false, Loc.F(
                        "Not enough space for {0}: it needs {1}.",
                        game.Title, Size(plan.DiskBytes)));
                    return;
                }
                double last = -1;
                await GogDownloader.InstallAsync(plan, folder, token,
                    new Reporter(p =>
                    {
                        // Skips steps under 0.4% to limit UI posts but always passes 1; last = -1
                        // lets the first report through.
                        if (p - last < 0.004 && p < 1) return;
                        last = p;
                        _ui.InvokeAsync(() => game.SetDownload(p));
                    }), cts.Token);
                // Posted before Done's own post, so onInstalled runs before Finished.
                _ui.InvokeAsync(() => onInstalled(folder));
                Done(game, true, Loc.F("{0} is installed.", game.Title));
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The filter leaves cancellations not requested through cts to the failure branch.
                Done(game, false, Loc.F("Download of {0} cancelled.", game.Title));
            }
            catch (GogDownloader.NotSupportedBuildException e)
            {
                Log.Info("GOG download not possible: " + e.Message);
                Done(game, false, Loc.T(e.Message));
            }
            catch (Exception e)
            {
                Log.Error("GOG download failed", e);
                Done(game, false, Loc.F(
                    "{0} couldn’t be downloaded. Check your internet connection and space, then try again; it continues where it stopped.",
                    game.Title));
            }
        });
    }

    /// <summary>Lets Steam install the game in the background and follows
    /// its progress; if Steam doesn't start, Steam's own install window
    /// takes over through <paramref name="fallback"/>.</summary>
    public void StartSteam(GameViewModel game, string steamPath,
                           Action onInstalled, Action fallback)
    {
        if (_jobs.ContainsKey(game) || game.Game.SourceId is not { } id) return;
        // Without a manifest, the game goes to Steam’s own install window.
        if (!SteamBackgroundInstall.TryWriteManifest(steamPath, id, game.Title))
        {
            // Runs synchronously on the caller's thread, with no job and no Finished event.
            fallback();
            return;
        }
        var cts = new CancellationTokenSource();
        _jobs[game] = cts;
        game.SetDownload(0);
        _ = Task.Run(async () =>
        {
            bool started = false;
            try
            {
                // Steam picks up the manifest when it starts.
                await SteamBackgroundInstall.RestartHiddenAsync(steamPath, cts.Token);
                // waited counts only the delays, so the cutoff falls on the 81st poll, about 121.5
                // s plus the time spent reading.
                var waited = TimeSpan.Zero;
                while (true)
                {
                    await Task.Delay(1500, cts.Token);
                    waited += TimeSpan.FromMilliseconds(1500);
                    var state = SteamBackgroundInstall.Read(steamPath, id);
                    if (state is not { } s)
                    {
                        Done(game, false, Loc.F("Steam stopped installing {0}.", game.Title));
                        return;
                    }
                    if (s.ToDownload > 0) started = true;
                    if (started && s.Installed)
                    {
                        _ui.InvokeAsync(onInstalled);
                        Done(game, true, Loc.F("{0} is installed.", game.Title));
                        return;
                    }
                    if (s.Fraction is { } f)
                        _ui.InvokeAsync(() => game.SetDownload(f));
                    // The two-minute limit applies only before the download starts.
                    if (!started && waited > TimeSpan.FromMinutes(2)) break;
                }
                // Nothing started within two minutes: hand over to Steam.
                SteamBackgroundInstall.RemoveManifest(steamPath, id);
                _ui.InvokeAsync(fallback);
                Done(game, false, Loc.T(
                    "Steam didn’t start the download by itself. Opening Steam to install…"));
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The manifest stays once Steam has started, so Steam goes on downloading.
                if (!started) SteamBackgroundInstall.RemoveManifest(steamPath, id);
                // Once Steam has started, cancelling only stops following it.
                Done(game, false, started
                    ? Loc.F("Melrizo stopped following {0}. Steam keeps downloading it; cancel it in Steam if you don’t want it.", game.Title)
                    : Loc.F("Download of {0} cancelled.", game.Title));
            }
            catch (Exception e)
            {
                Log.Error("Steam background install failed", e);
                if (!started) SteamBackgroundInstall.RemoveManifest(steamPath, id);
                _ui.InvokeAsync(fallback);
                Done(game, false, Loc.T(
                    "Couldn’t start the download in the background. Opening Steam to install…"));
            }
        });
    }

    private void Done(GameViewModel game, bool ok, string message)
    {
        _ui.InvokeAsync(() =>
        {
            if (_jobs.Remove(game, out var cts)) cts.Dispose();
            game.SetDownload(null);
            Finished?.Invoke(game, ok, message);
        });
    }

    /// <summary>
    /// Uses binary units: 524288000 gives "500 MB" and 1610612736 gives "1.5 GB". The number format
    /// follows the current culture.
    /// </summary>
    public static string Size(long bytes)
        => bytes < 1L << 30 ? $"{bytes / 1048576.0:0} MB" : $"{bytes / 1073741824.0:0.0} GB";

    private sealed class Reporter(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
