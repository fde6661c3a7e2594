using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Melrizo.Tests;

/// <summary>
/// Points the user's AppData folder (and so AppPaths) and the local application data (save sync's
/// backups and staging) at a fresh temporary folder before any test runs, so no test touches the
/// real ones.
/// </summary>
internal static class TestSetup
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "melrizo-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // ApplicationData reads as "" (a folder beside the test binaries) while it doesn't exist.
        Directory.CreateDirectory(Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "localappdata"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
