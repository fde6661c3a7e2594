/*
 * Tests that check what a hand-added game entry really starts. They feed shortcut files, paths,
 * store entries and Steam internet shortcuts to ShortcutResolver, GameLauncher and
 * SteamUrlShortcut, and check either the target they resolve to or the exact message they refuse
 * with. The last test starts a real process inside a game's install folder and follows
 * RunningGameMonitor as it finds that process, ends it and reports that it stopped. Shortcut files
 * are built here byte by byte, so the reader's parsing is tested without needing Windows to create
 * them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Melrizo.Models;
using Melrizo.Services;
using Xunit;

namespace Melrizo.Tests;

/// <summary>What a hand-added shortcut or script really starts.</summary>
public class LaunchTests
{
    /// <summary>A shell link with a local base path in its link info and unicode arguments.</summary>
    private static byte[] Shortcut(string target, string arguments)
    {
        // The shell link header is 0x4C bytes long and starts with its own size. The flags at
        // offset 0x14 set HasLinkInfo (0x2), HasArguments (0x20) and IsUnicode (0x80). With no
        // target ID list flag, the link info follows the header directly.
        var header = new byte[0x4C];
        BitConverter.GetBytes(0x4C).CopyTo(header, 0);
        BitConverter.GetBytes(0x2u | 0x20u | 0x80u).CopyTo(header, 0x14);
        var path = Encoding.Latin1.GetBytes(target + "\0");
        var info = new List<byte>();
        // Link info fields in order: total size, header size, flags (1 = a local base path is
        // present), volume offset, base path offset, network offset, and suffix offset. For
        // "C:\Emulators\dolphin.exe" the path takes 25 bytes, so the size is 28 + 25 + 1 = 54 and
        // the suffix offset is 53.
        foreach (int v in new[] { 0x1C + path.Length + 1, 0x1C, 1, 0, 0x1C, 0, 0x1C + path.Length })
            info.AddRange(BitConverter.GetBytes(v));
        info.AddRange(path);
        // An empty common path suffix: a single zero byte at the suffix offset.
        info.Add(0);
        // The arguments string is a count of UTF-16 characters followed by the characters, because
        // the IsUnicode flag is set.
        var args = new List<byte>(BitConverter.GetBytes((ushort)arguments.Length));
        args.AddRange(Encoding.Unicode.GetBytes(arguments));
        return [.. header, .. info, .. args];
    }

    [Fact]
    public void A_shortcut_gives_its_target_and_arguments()
    {
        var lnk = Path.Combine(TestSetup.NewFolder(), "Game.lnk");
        // Quotes and backslashes in the arguments must come back unchanged, so the arguments can
        // be passed on as they are.
        File.WriteAllBytes(lnk, Shortcut(@"C:\Emulators\dolphin.exe", "-b \"D:\\Roms\\game.iso\""));

        var (target, arguments) = ShortcutResolver.Read(lnk);

        Assert.Equal(@"C:\Emulators\dolphin.exe", target);
        Assert.Equal("-b \"D:\\Roms\\game.iso\"", arguments);
    }

    [Fact]
    public void A_file_that_is_not_a_shortcut_has_no_target()
    {
        var lnk = Path.Combine(TestSetup.NewFolder(), "Broken.lnk");
        File.WriteAllText(lnk, "not a shortcut");

        // Text that is not a link and a file that does not exist both give null rather than
        // throwing.
        Assert.Null(ShortcutResolver.TargetOf(lnk));
        Assert.Null(ShortcutResolver.TargetOf(Path.Combine(TestSetup.Root, "missing.lnk")));
    }

    [Fact]
    public void Validate_names_what_is_wrong_with_a_game_program()
    {
        var folder = TestSetup.NewFolder();
        var game = Path.Combine(folder, "game.exe");
        // An empty file is enough, since Validate checks the path and its extension and does not
        // look at the contents.
        File.WriteAllText(game, "");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

        Assert.Null(GameLauncher.Validate(game));
        Assert.Equal("The file wasn’t found: " + Path.Combine(folder, "missing.exe"), GameLauncher.Validate(Path.Combine(folder, "missing.exe")));
        Assert.Equal("Melrizo can launch .exe files, .lnk shortcuts and .bat or .cmd scripts.", GameLauncher.Validate(Path.Combine(folder, "notes.txt")));
        // A bare file name is refused as a relative path, even though its extension is allowed.
        Assert.Equal("Use the full path to the game, like C:\\Games\\MyGame\\game.exe.", GameLauncher.Validate("game.exe"));
        Assert.Equal("Choose the game’s .exe file or shortcut.", GameLauncher.Validate("  "));
    }

    [Fact]
    public void A_malformed_store_entry_is_refused_before_anything_starts()
    {
        var launcher = new GameLauncher();

        // The space in "220 -x" makes the app id invalid, so extra arguments cannot ride along
        // with it. Each call returns a result whose Error holds the message.
        Assert.Equal("This Steam entry has an invalid app id.", launcher.Launch(new Game { Source = GameSource.Steam, SourceId = "220 -x" }).Error);
        Assert.Equal("This Epic entry has an invalid launch address.", launcher.Launch(new Game { Source = GameSource.Epic, LaunchUri = "com.epicgames.launcher://apps/a b?action=launch" }).Error);
        // A shell: address is refused even though it is well formed.
        Assert.Equal("This Xbox app entry has an invalid launch address.", launcher.Launch(new Game { Source = GameSource.Xbox, LaunchUri = "shell:startup" }).Error);
        Assert.Equal("Only Steam games can be installed from Melrizo.", launcher.InstallSteamGame(new Game { Source = GameSource.Gog, SourceId = "1" }).Error);
        Assert.Equal("Only secure web pages can be opened.", launcher.OpenWebPage("http://example.com").Error);
    }

    [Fact]
    public void A_Steam_game_shortcut_becomes_a_launch_of_steam_and_other_shortcuts_are_refused()
    {
        var steam = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        File.WriteAllText(Path.Combine(steam, "steam.exe"), "");
        var folder = TestSetup.NewFolder();
        var game = Path.Combine(folder, "Portal.url");
        File.WriteAllText(game, "[{000214A0-0000-0000-C000-000000000046}]\r\nProp3=19,0\r\n[InternetShortcut]\r\nIDList=\r\nURL=steam://rungameid/400\r\n");
        var page = Path.Combine(folder, "Page.url");
        File.WriteAllText(page, "[InternetShortcut]\r\nURL=https://example.com/\r\n");

        // IsUrlFile accepts the path with the quotes still around it.
        Assert.True(SteamUrlShortcut.IsUrlFile($"\"{game}\""));
        Assert.Equal((Path.Combine(steam, "steam.exe"), "steam://rungameid/400"), SteamUrlShortcut.Convert(game, steam, out var none));
        Assert.Null(none);
        Assert.Null(SteamUrlShortcut.Convert(page, steam, out var refused));
        Assert.StartsWith("Melrizo only accepts internet shortcuts (.url) made by Steam", refused);
        // A Steam shortcut with no Steam found is refused with its own message, which differs from
        // the one for a shortcut not made by Steam.
        Assert.Null(SteamUrlShortcut.Convert(game, TestSetup.NewFolder(), out var noSteam));
        Assert.StartsWith("This is a Steam shortcut, but Steam wasn’t found", noSteam);
    }

    [Fact]
    public async Task The_running_game_is_found_by_its_folder_and_can_be_ended()
    {
        var folder = TestSetup.NewFolder();
        var program = Path.Combine(folder, "game");
        // A copy of /bin/sleep placed in the game's install folder acts as the running game, so
        // this test needs a Unix host. The other game's program lives in another folder, so it
        // must not be matched.
        File.Copy("/bin/sleep", program);
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var game = new Game { Source = GameSource.Epic, SourceId = "Foo", Title = "Foo", InstallDirectory = folder };
        var other = new Game { Source = GameSource.Manual, Title = "Other", ExecutablePath = Path.Combine(TestSetup.NewFolder(), "other.exe") };
        var monitor = new RunningGameMonitor();
        // The event may be raised off the test thread; the BlockingCollection lets the test wait
        // for each change with a time limit.
        var changes = new BlockingCollection<string?>();
        monitor.RunningGameChanged += id => changes.Add(id);
        monitor.UpdateGames([other, game]);

        // The process starts before the monitor does, so the monitor has to find a game that is
        // already running.
        using var process = Process.Start(program, "60");
        monitor.Start();
        Assert.True(changes.TryTake(out var running, TimeSpan.FromSeconds(15)));
        Assert.Equal(game.Id, running);

        monitor.ForceClose(game.Id);
        Assert.True(await monitor.WaitUntilClosedAsync(game.Id, TimeSpan.FromSeconds(10)));
        Assert.True(changes.TryTake(out var after, TimeSpan.FromSeconds(15)));
        // Once the game has closed, the monitor reports a change to null, meaning no game is
        // running.
        Assert.Null(after);
    }
}
