using System.Text;
using Melrizo.Services;
using Xunit;

namespace Melrizo.Tests;

/// <summary>Jobs 6 and 13: what a hand-added shortcut or script really starts.</summary>
public class LaunchTests
{
    /// <summary>A shell link with a local base path in its link info and unicode arguments.</summary>
    private static byte[] Shortcut(string target, string arguments)
    {
        var header = new byte[0x4C];
        BitConverter.GetBytes(0x4C).CopyTo(header, 0);
        BitConverter.GetBytes(0x2u | 0x20u | 0x80u).CopyTo(header, 0x14);
        var path = Encoding.Latin1.GetBytes(target + "\0");
        var info = new List<byte>();
        foreach (int v in new[] { 0x1C + path.Length + 1, 0x1C, 1, 0, 0x1C, 0, 0x1C + path.Length })
            info.AddRange(BitConverter.GetBytes(v));
        info.AddRange(path);
        info.Add(0);
        var args = new List<byte>(BitConverter.GetBytes((ushort)arguments.Length));
        args.AddRange(Encoding.Unicode.GetBytes(arguments));
        return [.. header, .. info, .. args];
    }

    [Fact]
    public void A_shortcut_gives_its_target_and_arguments()
    {
        var lnk = Path.Combine(TestSetup.NewFolder(), "Game.lnk");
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

        Assert.Null(ShortcutResolver.TargetOf(lnk));
        Assert.Null(ShortcutResolver.TargetOf(Path.Combine(TestSetup.Root, "missing.lnk")));
    }
}
