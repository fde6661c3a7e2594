using System.Text.Json;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>Reads and writes settings.json in the data folder, as GameStore does games.json.</summary>
public sealed class SettingsService
{
    /// <summary>The file format this build writes; AppSettings.Version starts at it.</summary>
    private static readonly int CurrentVersion = new AppSettings().Version;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    // Timers, the thread pool and the UI thread all save; one lock keeps their writes whole.
    private static readonly object WriteLock = new();

    /// <summary>
    /// The saved settings, brought up to this build's format. No file at all is a first run:
    /// defaults with IsNewInstall. A file whose backup is unreadable too gives defaults, keeping
    /// a .bad copy; that is not a new install.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            var (settings, _) = SafeFile.ReadWithFallback(AppPaths.SettingsFile,
                text => JsonSerializer.Deserialize<AppSettings>(text, Options));
            if (settings is null)
            {
                // An empty file is not a first run.
                bool firstRun = !File.Exists(AppPaths.SettingsFile);
                Log.Info(firstRun ? "No settings file; starting with defaults" : "settings.json is empty; starting with defaults");
                return new AppSettings { IsNewInstall = firstRun };
            }
            Upgrade(settings);
            return settings;
        }
        catch (Exception ex)
        {
            Log.Error("settings.json and its backup are unreadable; starting with defaults (a .bad copy was kept)", ex);
            try { File.Copy(AppPaths.SettingsFile, AppPaths.SettingsFile + ".bad", overwrite: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new AppSettings();
        }
    }

    /// <summary>False when the file couldn't be written; the reason is in the log.</summary>
    public bool Save(AppSettings settings)
    {
        lock (WriteLock)
        {
            try
            {
                SafeFile.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(settings, Options));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Could not save settings.json", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Lists a file wrote as null come back empty. A file from an older build has its theme
    /// renamed onto today's themes, and the per-theme cover sizes follow their theme.
    /// </summary>
    private static void Upgrade(AppSettings settings)
    {
        settings.Collections ??= new();
        settings.RemovedGames ??= new();
        settings.CustomApps ??= new();
        settings.AppCovers ??= new();
        settings.GogInstalls ??= new();
        settings.CoverScaleByTheme ??= new();
        if (settings.Version >= CurrentVersion) return;

        Log.Info($"Settings upgraded from version {settings.Version} to {CurrentVersion}");
        settings.Theme = UiThemes.Migrate(settings.Theme);
        var sizes = new Dictionary<string, int>();
        // A theme's current name wins over an old name that lands on the same theme.
        foreach (var (theme, percent) in settings.CoverScaleByTheme.OrderByDescending(e => UiThemes.All.Contains(e.Key)))
            sizes.TryAdd(UiThemes.Migrate(theme), percent);
        settings.CoverScaleByTheme = sizes;
        settings.Version = CurrentVersion;
    }
}
