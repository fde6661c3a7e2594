using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>
/// The Apps page: real Windows apps detected on this PC plus the user's own
/// custom apps / links, both gathered in one pass. Melrizo owns the whole page;
/// it never drives an app's own window.
/// </summary>
public sealed class AppsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly IShell _shell;
    private readonly FileDialogService _files;

    /// <summary>Saves the settings.</summary>
    private readonly Action _persist;

    private bool _loading;
    private bool _loaded;
    private List<(AppInfo App, ImageSource? Icon)> _detected = new();

    // Extracted icons, kept by the identity that the cached bitmap was drawn FOR, so a
    // background load that lands after the tile was renamed or re-pointed can be told apart.
    private readonly Dictionary<string, ImageSource?> _customIcons = new();

    /// <summary>The largest image file accepted as a cover.</summary>
    private const long MaxCoverBytes = 20L * 1024 * 1024;
    private readonly Dictionary<string, ImageSource?> _covers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The tiles in display order: detected real apps first, then the user's own.
    /// A single collection so the page has exactly ONE empty state.
    /// </summary>
    public ObservableCollection<AppTileViewModel> Apps { get; } = new();

    public AppsViewModel(AppSettings settings, IShell shell, FileDialogService files, Action persist)
    {
        _settings = settings;
        _shell = shell;
        _files = files;
        _persist = persist;

        RefreshCommand = new RelayCommand(() => _ = LoadAsync(force: true));
        AddAppCommand = new RelayCommand(() => _shell.ShowDialog(new AddEditAppViewModel(this, _files, null)));
    }

    /// <summary>True once a list exists AND holds nothing. Both sections empty.</summary>
    public bool IsEmpty => _loaded && Apps.Count == 0;

    public bool IsLoading => _loading;

    /// <summary>True when the user has at least one saved app, so a filter with no hits means something different.</summary>
    public bool HasCustomApps => _settings.CustomApps.Count > 0;

    public ICommand RefreshCommand { get; }

    public ICommand AddAppCommand { get; }

    /// <summary>
    /// Fired after <see cref="LoadAsync"/> finishes, and after every change of the list.
    /// MainViewModel uses it to re-filter, because the tiles can land in a background task.
    /// </summary>
    public event EventHandler? AppsChanged;

    /// <summary>The tile to scroll to and give keyboard focus. Set by Add / Edit so the user sees their own result.</summary>
    public string? FocusAppId { get; set; }

    /// <summary>Builds the tiles once, off the UI thread, and again only when asked.</summary>
    public async Task LoadAsync(bool force = false)
    {
        // A load already in progress is never started twice. Once a list exists, only an explicit
        // refresh builds it again.
        if (_loading || (_loaded && !force))
            return;

        _loading = true;
        OnPropertyChanged(nameof(IsLoading));
        try
        {
            var steamFolder = _settings.SteamPath;
            // These are snapshots taken on the UI thread, so the background task never enumerates
            // the live settings while the user adds or removes apps.
            var mine = _settings.CustomApps.ToList();
            // Only covers not yet cached are decoded, and a file shared by several tiles is
            // decoded once.
            var covers = _settings.AppCovers.Values.Concat(mine.Select(a => a.CoverPath))
                .Where(p => !string.IsNullOrEmpty(p) && !_covers.ContainsKey(p!))
                .Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var loaded = await Task.Run(() => (
                // The icons decode here, on the pool: up to ~60 tiles are a measurable GUI-thread spike otherwise.
                StoreApps.Detect(steamFolder).Select(app => (App: app, Icon: StoreApps.IconOf(app.IconSource))).ToList(),
                mine.Select(app => (App: app, Icon: CustomApps.IconOf(app))).ToList(),
                // Reading an image decodes the picture itself, so it belongs here and not on the thread that draws tiles.
                covers.Select(path => (Path: path, Image: LoadCover(path))).ToList()));
            (_detected, var custom, var loadedCovers) = loaded;
            foreach (var (app, icon) in custom)
                _customIcons[IconKey(app)] = icon;
            foreach (var (path, image) in loadedCovers)
                _covers[path] = image;

            _loaded = true;
            // Stale cover references are cleared before the tiles are built, so no tile asks for a
            // file that is gone.
            CleanCovers();
            // AppsChanged is not raised here because the finally block raises it exactly once,
            // whether the load succeeded or failed.
            Rebuild(raiseChanged: false);

            // Only a refresh the user asked for shows a toast. The first silent load does not.
            if (force)
                _shell.ShowToast(Loc.Count(_detected.Count, "{0} app found.", "{0} apps found."));
        }
        catch (Exception ex)
        {
            Log.Error("Could not list the apps", ex);
            _shell.ShowToast(Loc.T("Couldn’t list the apps. See the log for details."));
        }
        finally
        {
            // On failure _loaded stays false, so the next LoadAsync without force tries again
            // instead of returning early.
            _loading = false;
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(IsEmpty));
            AppsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Identifies a custom app by WHAT IT OPENS, not just the entry id: a Steam
    /// icon belongs to one particular game, so retargeting the tile must miss.
    /// </summary>
    private static string IconKey(CustomApp app) => app.Id + "|" + app.Target;

    private void Rebuild(bool raiseChanged = true)
    {
        Apps.Clear();

        foreach (var (info, icon) in _detected)
            Apps.Add(new AppTileViewModel(
                info.Name, info.Description, info.Glyph, icon,
                new RelayCommand(() => Open(info)),
                manage: new RelayCommand(() => ShowManage(info))) { Cover = CoverOf(DetectedCoverPath(info)) });

        foreach (var mine in _settings.CustomApps)
        {
            // On a miss the icon stays null and the tile shows its fallback.
            _customIcons.TryGetValue(IconKey(mine), out var icon);
            Apps.Add(new AppTileViewModel(
                mine.Name, CustomApps.Describe(mine), CustomApps.GlyphOf(mine), icon,
                new RelayCommand(() => Open(mine)),
                custom: mine,
                manage: new RelayCommand(() => ShowManage(mine))) { Cover = CoverOf(mine.CoverPath) });
        }

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasCustomApps));
        if (raiseChanged)
            AppsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Open(AppInfo app) => ShowResult(StoreApps.Launch(app), app.Name);

    private void Open(CustomApp app) => ShowResult(CustomApps.Launch(app), app.Name);

    /// <summary>Tells the user how a launch went.</summary>
    private void ShowResult(LaunchResult result, string name)
    {
        // A launch the user cancelled shows no toast.
        if (result.Cancelled)
            return;

        if (result.Success)
        {
            InputService.Pulse();
            _shell.ShowToast(Loc.F("Opening {0}…", name));
            return;
        }

        _shell.ShowToast(result.Error ?? Loc.F("Windows couldn’t open {0}.", name));
    }

    private void ShowManage(CustomApp app)
    {
        var dialog = new ChoiceDialogViewModel(app.Name, CustomApps.Describe(app));
        dialog.Add(Loc.T("Open"), () => Open(app), glyph: "\uE768" /* Play */);
        dialog.Add(Loc.T("Edit"), () => _shell.ShowDialog(new AddEditAppViewModel(this, _files, app)), glyph: "\uE70F" /* Edit */);
        dialog.Add(Loc.T("Choose cover…"), () => ChooseCover(app), glyph: "\uE91B" /* Pictures */);
        if (!string.IsNullOrEmpty(app.CoverPath))
            dialog.Add(Loc.T("Remove cover"), () => SetCustomCover(app, null), glyph: "\uE711" /* Clear */);
        dialog.Add(Loc.T("Remove from Apps"), () => ConfirmRemove(app),
            glyph: "\uE74D" /* Delete */);
        _shell.ShowDialog(dialog);
    }

    private void ShowManage(AppInfo app)
    {
        var dialog = new ChoiceDialogViewModel(app.Name, app.Description);
        dialog.Add(Loc.T("Open"), () => Open(app), glyph: "\uE768" /* Play */);
        dialog.Add(Loc.T("Choose cover…"), () => ChooseCover(app), glyph: "\uE91B" /* Pictures */);
        if (DetectedCoverPath(app) is not null)
            dialog.Add(Loc.T("Remove cover"), () => SetDetectedCover(app, null), glyph: "\uE711" /* Clear */);
        _shell.ShowDialog(dialog);
    }

    /// <summary>
    /// Detected covers are keyed by app name, so two detected apps with the same name share one
    /// cover.
    /// </summary>
    private string? DetectedCoverPath(AppInfo app) => _settings.AppCovers.TryGetValue(app.Name, out var path) ? path : null;

    private ImageSource? CoverOf(string? path) => !string.IsNullOrEmpty(path) && _covers.TryGetValue(path, out var image) ? image : null;

    /// <summary>Decodes a cover at tile size.</summary>
    private static ImageSource? LoadCover(string path) => ImageLoader.Load(path, maxWidth: 480);

    /// <summary>Null when Melrizo can show <paramref name="path"/> as a cover, otherwise the reason why it can't.</summary>
    public static string? ValidateCover(string? path)
    {
        // Surrounding spaces and quotes are dropped, as a pasted path often carries them.
        var file = (path ?? "").Trim().Trim('"');
        // An empty path means "no cover", which is valid.
        if (file.Length == 0)
            return null;

        // A relative path would resolve against the current directory, so only rooted paths are
        // accepted.
        if (!Path.IsPathRooted(file) || !File.Exists(file))
            return Loc.T("The cover image file wasn’t found.");

        if (!ImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            return Loc.T("Use a PNG, JPG or BMP image for the cover.");

        try
        {
            // The size is checked before any decode. The limit is 20 × 1024 × 1024 = 20,971,520
            // bytes.
            if (new FileInfo(file).Length > MaxCoverBytes)
                return Loc.T("That image is too big for a cover (20 MB at most).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Loc.T("That image couldn’t be read. Try a different file.");
        }

        // A small trial decode proves the file is a readable image without paying for a full-size
        // one.
        return ImageLoader.Load(file, maxWidth: 100) is null
            ? Loc.T("That image couldn’t be read. Try a different file.")
            : null;
    }

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp"];

    /// <summary>
    /// Copies the picked image into the covers folder. Melrizo never points a tile at the user's own file:
    /// the original stays where it was put, and removing the tile can't delete it.
    /// </summary>
    private static string? ImportCover(string id, string source)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppCoversDirectory);
            // Only letters and digits are kept, up to 40 of them, so the id can't leave the folder
            // or break the name. For example, "my/app.1" becomes "myapp1". When nothing is left,
            // "app" is used.
            var safe = new string(id.Where(char.IsLetterOrDigit).Take(40).ToArray());
            // The ticks make each import a new file. The extension is lower-cased, so ".PNG" is
            // stored as ".png".
            var destination = Path.Combine(AppPaths.AppCoversDirectory,
                $"{(safe.Length > 0 ? safe : "app")}-{DateTime.UtcNow.Ticks}{Path.GetExtension(source).ToLowerInvariant()}");
            // overwrite is needed because a name can collide. The file a collision strands is
            // removed later by CleanCovers.
            File.Copy(source.Trim().Trim('"'), destination, overwrite: true);
            return destination;
        }
        catch (Exception ex)
        {
            Log.Error("Could not copy an app cover", ex);
            return null;
        }
    }

    /// <summary>
    /// Drops covers that no tile uses any more. Removing a tile, replacing its cover and overwriting a
    /// colliding import name can each strand one; nothing else would ever delete it.
    /// </summary>
    private void CleanCovers()
    {
        try
        {
            var saved = false;
            // The keys are copied to a list first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (var path in _settings.AppCovers.Where(c => string.IsNullOrEmpty(c.Value) || !File.Exists(c.Value)).Select(c => c.Key).ToList())
            {
                _settings.AppCovers.Remove(path);
                saved = true;
            }

            foreach (var app in _settings.CustomApps.Where(a => !string.IsNullOrEmpty(a.CoverPath) && !File.Exists(a.CoverPath!)))
            {
                app.CoverPath = null;
                saved = true;
            }

            if (saved)
                _persist();

            if (!Directory.Exists(AppPaths.AppCoversDirectory))
                return;

            // Paths are compared without case, matching how Windows file names behave.
            var used = new HashSet<string>(
                _settings.AppCovers.Values.Concat(_settings.CustomApps.Select(a => a.CoverPath ?? "")).Where(p => !string.IsNullOrEmpty(p)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var file in Directory.EnumerateFiles(AppPaths.AppCoversDirectory))
            {
                // Only touch a file nothing uses, and leave one written in the last minute alone.
                if (!used.Contains(file) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)) >= TimeSpan.FromMinutes(1))
                    DeleteCover(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors are swallowed here. Anything else reaches LoadAsync's
            // handler.
            Log.Error("Could not tidy the app covers", ex);
        }
    }

    private static void DeleteCover(string? path) => ArtworkFiles.TryDeleteIn(AppPaths.AppCoversDirectory, path);

    private string? PickCover()
    {
        var picked = _files.PickImage();
        if (picked is null)
            return null;

        var problem = ValidateCover(picked);
        if (problem is not null)
        {
            _shell.ShowToast(problem);
            return null;
        }

        return picked;
    }

    private void ChooseCover(CustomApp app)
    {
        var picked = PickCover();
        if (picked is not null)
            SetCustomCover(app, picked);
    }

    private void ChooseCover(AppInfo app)
    {
        var picked = PickCover();
        if (picked is not null)
            SetDetectedCover(app, picked);
    }

    /// <param name="source">The file to use as the cover, or null to remove it.</param>
    private void SetCustomCover(CustomApp app, string? source)
    {
        if (!ReplaceCover(app.Id, app.CoverPath, source, out var stored))
            return;

        app.CoverPath = stored;
        _persist();
        // The tile is matched by reference, so a rename between here and the load still finds it.
        _ = ShowCoverAsync(stored, tile => ReferenceEquals(tile.Custom, app));
    }

    private void SetDetectedCover(AppInfo app, string? source)
    {
        if (!ReplaceCover(app.Name, DetectedCoverPath(app), source, out var stored))
            return;

        if (stored is null)
            _settings.AppCovers.Remove(app.Name);
        else
            _settings.AppCovers[app.Name] = stored;

        _persist();
        // IsCustom is tested so that a custom tile sharing the detected app's name is left alone.
        _ = ShowCoverAsync(stored, tile => !tile.IsCustom && tile.Name == app.Name);
    }

    /// <summary>Drops the previous cover file and copies a new one in. Returns false when the image couldn't be copied.</summary>
    private bool ReplaceCover(string id, string? old, string? source, out string? stored)
    {
        // The copy is made before the old cover is deleted, so a failed copy returns false and
        // leaves the tile with its previous cover intact.
        stored = null;
        if (source is not null)
        {
            stored = ImportCover(id, source);
            if (stored is null)
            {
                _shell.ShowToast(Loc.T("The cover image couldn’t be copied."));
                return false;
            }
        }

        if (!string.IsNullOrEmpty(old))
        {
            // The cached image is dropped together with its file, so nothing keeps showing a
            // deleted cover.
            _covers.Remove(old);
            DeleteCover(old);
        }

        return true;
    }

    private async Task ShowCoverAsync(string? path, Func<AppTileViewModel, bool> isTile)
    {
        try
        {
            ImageSource? image = null;
            // A null path leaves the image null, which clears the tile's cover.
            if (path is not null)
            {
                image = await Task.Run(() => LoadCover(path));
                _covers[path] = image;
            }

            // The tile is looked up after the decode, because a Rebuild during the await replaces
            // every tile.
            var tile = Apps.FirstOrDefault(isTile);
            if (tile is not null)
                tile.Cover = image;
        }
        catch (Exception ex)
        {
            Log.Error("Could not show an app cover", ex);
        }
    }

    private void ConfirmRemove(CustomApp app)
    {
        _shell.ShowDialog(new ConfirmViewModel(
            Loc.F("Remove “{0}” from Apps?", app.Name),
            Loc.T("This only removes the tile from Melrizo. The app itself is not touched."),
            Loc.T("Remove from Apps"), Loc.T("Cancel"),
            () => Remove(app),
            destructive: true));
    }

    private void Remove(CustomApp app)
    {
        // A second confirm for an app already removed does nothing.
        if (!_settings.CustomApps.Remove(app))
            return;

        _customIcons.Remove(IconKey(app));
        if (!string.IsNullOrEmpty(app.CoverPath))
        {
            _covers.Remove(app.CoverPath!);
            DeleteCover(app.CoverPath);
        }

        _persist();
        FocusAppId = null;
        Rebuild();
        _shell.ShowToast(Loc.F("Removed {0} from Apps.", app.Name));
    }

    /// <summary>
    /// The first complaint the Add / Edit dialog should show, or null when it can be saved.
    /// Reads the live list, so a duplicate name is caught whether the app was typed or picked.
    /// </summary>
    public string? Validate(CustomApp? editing, string name, string target, string arguments, string cover = "")
    {
        // The app being edited is excluded by reference, so its own name doesn't count as a
        // duplicate.
        var others = _settings.CustomApps.Where(a => !ReferenceEquals(a, editing));
        var problem = CustomApps.Validate(name, target, arguments, others);
        if (problem is not null)
            return problem;

        // The trimming here matches Commit's, so an untouched cover path compares equal and isn't
        // checked again.
        if (editing is null || !string.Equals(editing.CoverPath, cover.Trim().Trim('"'), StringComparison.OrdinalIgnoreCase))
        {
            var coverProblem = ValidateCover(cover);   // unchanged covers are left alone, so an old file can't block a rename
            if (coverProblem is not null)
                return coverProblem;
        }

        // The cap of 60 only blocks adding. An app can still be edited when the list is full.
        if (editing is null && _settings.CustomApps.Count >= 60)
            return Loc.F("You can add up to {0} apps.", 60);

        return null;
    }

    /// <summary>Saves <paramref name="editing"/>, or adds a new app when it is null, and saves the settings. Validate first.</summary>
    public void Commit(CustomApp? editing, string name, string target, string arguments, string cover = "")
    {
        var cleanTarget = CustomApps.NormalizeTarget(target);
        var isWeb = CustomApps.AsWebAddress(cleanTarget) is not null;   // a clean pasted address still files (and launches) as a website

        var app = editing ?? new CustomApp();
        // The key is taken before any field changes. For a new app it is built from the default Id
        // and Target.
        var oldKey = IconKey(app);
        app.Name = name.Trim();
        app.Target = cleanTarget;
        // A web address opens without arguments, so any typed arguments are discarded.
        app.Arguments = isWeb ? "" : arguments.Trim();
        if (oldKey != IconKey(app))
            _customIcons.Remove(oldKey);   // the cached graphic belongs to the OLD thing; don't let a rename keep it

        if (editing is null)
            _settings.CustomApps.Add(app);

        // Only a cover that actually changed file is copied again (the path still holds the file already copied in).
        var chosen = (cover ?? "").Trim().Trim('"');
        // When the field still shows the stored path, it equals CoverPath, so nothing is copied or
        // deleted.
        var coverChanged = !string.Equals(app.CoverPath ?? "", chosen, StringComparison.OrdinalIgnoreCase);
        if (coverChanged && ReplaceCover(app.Id, app.CoverPath, chosen.Length > 0 ? chosen : null, out var stored))
            app.CoverPath = stored;

        _persist();
        FocusAppId = app.Id;
        // The tile must exist before the icon and cover loads finish, because they look it up by
        // reference.
        Rebuild();
        _ = LoadIconAsync(app);
        if (coverChanged)
            _ = ShowCoverAsync(app.CoverPath, tile => ReferenceEquals(tile.Custom, app));

        _shell.ShowToast(editing is null ? Loc.F("Added {0} to Apps.", app.Name) : Loc.F("Saved the changes to {0}.", app.Name));
    }

    /// <summary>
    /// Fills in the app's icon once it has been found. Off the UI thread, then
    /// exactly in place, so the tile shows its fallback until that lands.
    /// </summary>
    private async Task LoadIconAsync(CustomApp app)
    {
        try
        {
            // A detached copy is handed to the pool, so the icon is found for what the app opened
            // when the load began, even if the user edits it meanwhile.
            var target = new CustomApp { Id = app.Id, Name = app.Name, Target = app.Target, Arguments = app.Arguments };
            var icon = await Task.Run(() => CustomApps.IconOf(target));
            // The keys are compared again after the await. An app that was removed, or retargeted
            // while its icon loaded, keeps what it has rather than gaining the old target's
            // graphic.
            if (icon is null || !_settings.CustomApps.Contains(app) || IconKey(app) != IconKey(target))  // a removed or retargeted app gets nothing
                return;

            _customIcons[IconKey(app)] = icon;
            var tile = Apps.FirstOrDefault(t => ReferenceEquals(t.Custom, app));
            if (tile is not null)
                tile.Icon = icon;
        }
        catch (Exception ex)
        {
            Log.Error("Could not read an app’s icon", ex);
        }
    }
}
