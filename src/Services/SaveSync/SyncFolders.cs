using System.IO;
using Melrizo.Core;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// Where saves sync keeps its state and its machine-local files.
/// </summary>
public static class SyncFolders
{
    /// <summary>Root of the sync data, inside the data folder.</summary>
    public static string Root => Path.Combine(AppPaths.DataDirectory, "savesync");

    /// <summary>State: devices, and what is stored per game.</summary>
    public static string StateFile => Path.Combine(Root, "state.json");

    /// <summary>
    /// Machine-local files, under the local application data folder rather than the
    /// data folder.
    /// </summary>
    public static string LocalRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrizo", "SaveSync");

    /// <summary>The manifest in YAML.</summary>
    public static string ManifestFile => Path.Combine(LocalRoot, "manifest.yaml");

    /// <summary>An index of the manifest, one JSON line per entry.</summary>
    public static string ManifestIndexFile => Path.Combine(LocalRoot, "manifest-index.jsonl");

    /// <summary>Validator of the last download, so an unchanged manifest costs no transfer.</summary>
    public static string ManifestEtagFile => Path.Combine(LocalRoot, "manifest.etag");
    /// <summary>
    /// Backups and staged incoming files both sit under LocalRoot, on this machine's local
    /// application data, not in the data folder.
    /// </summary>
    public static string BackupsDirectory => Path.Combine(LocalRoot, "Backups");

    public static string StagingDirectory => Path.Combine(LocalRoot, "Incoming");
}
