using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// What a new release says about itself, taken once after a version upgrade.
/// A first run and a version without notes say nothing.
/// </summary>
public static class ReleaseThanks
{
    /// <summary>
    /// Keys must equal AppVersion.Short exactly; a build with a longer version string matches no
    /// note.
    /// </summary>
    private static readonly Dictionary<string, string> Notes = new()
    {
        ["0.29.1"] = "Thanks to Robin for the ideas behind this update: smoother Vault Collection rows and the new background blur.",
    };

    /// <summary>What to say now, or null: nothing is said when this comes up at a version without notes.</summary>
    public static string? Take(AppSettings settings)
    {
        string version = AppVersion.Short;
        // A new install never counts as an upgrade. A LastVersion of null on an existing install
        // does count.
        bool upgraded = !settings.IsNewInstall
                        && !string.Equals(settings.LastVersion, version, StringComparison.Ordinal);
        // Updated on every call, so a second call at the same version returns null.
        settings.LastVersion = version;

        return upgraded && Notes.TryGetValue(version, out string? notes) ? Loc.T(notes) : null;
    }
}
