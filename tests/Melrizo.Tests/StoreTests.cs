using Melrizo.Models;
using Melrizo.Services.Stores;
using Xunit;

namespace Melrizo.Tests;

/// <summary>Job 2: scanning the store clients' own records for installed games.</summary>
public class StoreTests
{
    private static void Manifest(string steamapps, string appId, string name, string installDir, int flags = 4)
    {
        Directory.CreateDirectory(Path.Combine(steamapps, "common", installDir));
        File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{appId}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"installdir\"\t\t\"{installDir}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n}}\n");
    }

    [Fact]
    public void Steam_games_are_found_in_every_library_that_libraryfolders_lists()
    {
        var steam = TestSetup.NewFolder();
        var other = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + other + "\"\n\t}\n}\n");
        Manifest(Path.Combine(steam, "steamapps"), "220", "Half-Life 2", "Half-Life 2");
        Manifest(Path.Combine(other, "steamapps"), "400", "Portal", "Portal");
        Manifest(Path.Combine(other, "steamapps"), "500", "Left 4 Dead", "Left 4 Dead", flags: 1026 & ~4);
        Manifest(Path.Combine(other, "steamapps"), "1391110", "Steam Linux Runtime", "SteamLinuxRuntime");

        var found = SteamScanner.ScanInstalled(steam);

        Assert.Equal(["220", "400"], found.Select(g => g.SourceId).OrderBy(id => id));
        var portal = found.Single(g => g.SourceId == "400");
        Assert.Equal(GameSource.Steam, portal.Source);
        Assert.Equal(Path.Combine(other, "steamapps", "common", "Portal"), portal.InstallDirectory);
    }
}
