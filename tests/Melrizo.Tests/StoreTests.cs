/*
 * Builds fake store folders and checks what each scanner reads from them. The cases are Steam
 * manifests across the libraries in libraryfolders.vdf, the program picked for EA, Battle.net and
 * Rockstar games, Xbox game folders, and the Steam account. They also cover the early problems of
 * the owned-library sync and Epic sign-in codes and catalog entries. Manifest and Exe write the
 * files the scanners expect into fresh folders.
 */
using System.Text.Json;
using Melrizo.Models;
using Melrizo.Services.Stores;
using Xunit;

namespace Melrizo.Tests;

/// <summary>Scanning the store clients' own records for installed games.</summary>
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
        // Library 0 is the Steam folder itself and library 1 a second folder.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + other + "\"\n\t}\n}\n");
        Manifest(Path.Combine(steam, "steamapps"), "220", "Half-Life 2", "Half-Life 2");
        Manifest(Path.Combine(other, "steamapps"), "400", "Portal", "Portal");
        // 1026 & ~4 stays 1026 because its 4 bit is already clear, so this manifest lacks the bit
        // the default carries and must be skipped.
        Manifest(Path.Combine(other, "steamapps"), "500", "Left 4 Dead", "Left 4 Dead", flags: 1026 & ~4);
        // This one has the default flags yet must still be left out.
        Manifest(Path.Combine(other, "steamapps"), "1391110", "Steam Linux Runtime", "SteamLinuxRuntime");

        var found = SteamScanner.ScanInstalled(steam);

        // Only Half-Life 2 and Portal remain; ids are sorted because order isn't assumed.
        Assert.Equal(["220", "400"], found.Select(g => g.SourceId).OrderBy(id => id));
        var portal = found.Single(g => g.SourceId == "400");
        Assert.Equal(GameSource.Steam, portal.Source);
        // The install directory comes from the library where the manifest was found.
        Assert.Equal(Path.Combine(other, "steamapps", "common", "Portal"), portal.InstallDirectory);
    }

    private static string Exe(string folder, string name, int size)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    [Fact]
    public void Ea_BattleNet_and_Rockstar_games_start_with_the_program_their_store_would_run()
    {
        var ea = TestSetup.NewFolder();
        var recorded = Exe(ea, Path.Combine("bin", "game.exe"), 10);
        Exe(ea, "bigger.exe", 1000);
        Exe(ea, "Setup.exe", 5000);
        Directory.CreateDirectory(Path.Combine(ea, "__Installer"));
        // A trial launcher and the real bin\game.exe, each behind a bracketed registry prefix that
        // resolves to the install folder.
        File.WriteAllText(Path.Combine(ea, "__Installer", "installerdata.xml"),
            "<DiPManifest><runtime><launcher><filePath>[HKEY_LOCAL_MACHINE\\SOFTWARE\\EA Games\\Game\\Install Dir]trial.exe</filePath><trial>1</trial></launcher>"
            + "<launcher><filePath>[HKEY_LOCAL_MACHINE\\SOFTWARE\\EA Games\\Game\\Install Dir]bin\\game.exe</filePath><trial>0</trial></launcher></runtime></DiPManifest>");
        // The non-trial launcher wins over larger programs, Setup.exe included; a folder without
        // installer data gives null.
        var eaGame = EaScanner.ReadGameFolder("Space Game", ea)!;
        Assert.Equal((GameSource.Ea, "Space Game", recorded), (eaGame.Source, eaGame.SourceId, eaGame.ExecutablePath));
        Assert.Null(EaScanner.ReadGameFolder("Not EA", TestSetup.NewFolder()));

        var blizzard = TestSetup.NewFolder();
        var launcher = Exe(blizzard, "Space Game Launcher.exe", 10);
        Exe(blizzard, "Space Game.exe", 1000);
        // Battle.net picks "<name> Launcher.exe" over the larger game program.
        Assert.Equal(launcher, BattleNetScanner.ReadGameFolder("space", "Space Game", blizzard)!.ExecutablePath);

        var rockstar = TestSetup.NewFolder();
        var play = Exe(rockstar, "PlayGame.exe", 10);
        Exe(rockstar, "Game.exe", 1000);
        Exe(rockstar, "ReportCrash.exe", 5000);
        // Rockstar picks PlayGame.exe over larger programs, a crash reporter among them.
        Assert.Equal(play, RockstarScanner.ReadGameFolder("Space Game", rockstar)!.ExecutablePath);
    }

    [Fact]
    public void An_Xbox_game_folder_gives_its_family_name_title_and_launch_address()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "MicrosoftGame.config"),
            "<Game configVersion=\"1\"><Identity Name=\"Microsoft.SpaceGame\" Publisher=\"CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US\" Version=\"1.0.0.0\"/>"
            + "<ExecutableList><Executable Name=\"SpaceGame.exe\" Id=\"Game\"/></ExecutableList>"
            + "<ShellVisuals DefaultDisplayName=\"Space Game\"/></Game>");

        // With no family name given, it is derived from the Identity element. The title comes from
        // DefaultDisplayName, and the address appends the Executable Id after '!'.
        var game = XboxScanner.ReadGameFolder(folder, null)!;

        Assert.Equal("Microsoft.SpaceGame_8wekyb3d8bbwe", game.SourceId);
        Assert.Equal("Space Game", game.Title);
        Assert.Equal(@"shell:AppsFolder\Microsoft.SpaceGame_8wekyb3d8bbwe!Game", game.LaunchUri);
        File.WriteAllText(Path.Combine(folder, "appxmanifest.xml"),
            "<Package><Applications><Application Id=\"App\"/></Applications></Package>");
        // A passed family name and appxmanifest.xml give an address from that name and the
        // manifest's Application Id.
        Assert.Equal(@"shell:AppsFolder\Given.Family_abcdefghjkmnp!App", XboxScanner.ReadGameFolder(folder, "Given.Family_abcdefghjkmnp")!.LaunchUri);
        // A folder with neither file gives null even with a family name.
        Assert.Null(XboxScanner.ReadGameFolder(TestSetup.NewFolder(), "Microsoft.WindowsCalculator_8wekyb3d8bbwe"));
    }

    [Fact]
    public void The_most_recent_account_of_loginusers_is_the_Steam_account()
    {
        var steam = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(steam, "config"));
        File.WriteAllText(Path.Combine(steam, "config", "loginusers.vdf"),
            "\"users\"\n{\n\t\"76561197960287930\"\n\t{\n\t\t\"PersonaName\"\t\t\"Old\"\n\t\t\"MostRecent\"\t\t\"0\"\n\t\t\"Timestamp\"\t\t\"1700000000\"\n\t}\n"
            + "\t\"76561197960287931\"\n\t{\n\t\t\"PersonaName\"\t\t\"Player\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t\t\"Timestamp\"\t\t\"1600000000\"\n\t}\n}\n");

        // The account flagged MostRecent wins although the other has the later Timestamp.
        var account = SteamLocator.FindAccount(steam, null, out _)!;

        Assert.Equal(("76561197960287931", "Player"), (account.SteamId, account.PersonaName));
    }

    [Fact]
    public async Task The_Steam_library_sync_names_what_is_missing_before_asking_Steam()
    {
        var steam = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        Manifest(Path.Combine(steam, "steamapps"), "220", "Half-Life 2", "Half-Life 2");
        var service = new StoreScanService();

        // Without loginusers.vdf or a SteamId the sync stops with an account problem; with an id
        // but no key it asks for the key.
        var noAccount = await service.SyncOwnedAsync(new AppSettings { SteamPath = steam }, CancellationToken.None);
        var noKey = await service.SyncOwnedAsync(new AppSettings { SteamPath = steam, SteamId = "76561197960287930" }, CancellationToken.None);

        Assert.StartsWith("Melrizo couldn’t find your Steam account", noAccount.Problem);
        Assert.Equal("Add your Steam Web API key in Settings first.", noKey.Problem);
        // Even a stopped sync reports installed counts: no owned games, none linked, one
        // installed.
        Assert.Equal((0, 0, 1), (noKey.Games.Count, noKey.LinkedInstalled, noKey.InstalledTotal));
    }

    [Fact]
    public void Epic_sign_in_codes_are_read_from_the_page_and_owned_entries_become_games()
    {
        const string code = "0123456789abcdef0123456789abcdef";
        // The code is read from the authorizationCode field or a bare quoted value; a page with
        // neither gives null.
        Assert.Equal(code, EpicAccount.ExtractCode("{\"redirectUrl\":\"https://localhost\",\"authorizationCode\":\"" + code + "\",\"sid\":null}"));
        Assert.Equal(code, EpicAccount.ExtractCode($" \"{code}\" "));
        Assert.Null(EpicAccount.ExtractCode("<html>Sign in</html>"));

        var item = new EpicOwnedItem("ns1", "item9", "Foo");
        JsonElement Catalog(string json) => JsonDocument.Parse(json).RootElement;
        // An entry with a games category becomes a game with the catalog title and its tall key
        // image; SourceId stays the item's app name.
        var game = EpicStoreDetector.FromCatalog(item, Catalog(
            "{\"title\":\"Foo Game\",\"categories\":[{\"path\":\"games\"},{\"path\":\"addons\"}],"
            + "\"keyImages\":[{\"type\":\"DieselGameBoxTall\",\"url\":\"https://cdn1.epicgames.com/tall.jpg\"}]}"))!;
        Assert.Equal(("Foo", "Foo Game", "https://cdn1.epicgames.com/tall.jpg"), (game.SourceId, game.Title, game.ArtworkUrl));
        // Namespace, catalog item id and app name are joined with escaped colons (%3A).
        Assert.Equal("com.epicgames.launcher://apps/ns1%3Aitem9%3AFoo?action=launch&silent=true", game.LaunchUri);
        // A plugin category or a mainGameItem link means no standalone game, so null.
        Assert.Null(EpicStoreDetector.FromCatalog(item, Catalog("{\"title\":\"Foo Plugin\",\"categories\":[{\"path\":\"plugins/engine\"}]}")));
        Assert.Null(EpicStoreDetector.FromCatalog(item, Catalog("{\"title\":\"Foo DLC\",\"mainGameItem\":{\"id\":\"other\"}}")));
    }
}
