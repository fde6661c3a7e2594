/*
 * Covers the updater and small system readers. Update cases are feed parsing, version comparison,
 * and a full check and download against a local HttpListener. System cases are the
 * start-with-Windows entry, battery and network status from raw values, the device match, and the
 * controller family from vendor ids. The download test points the static FeedAddress at the local
 * server and restores it in finally.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melrizo.Core;
using Melrizo.Services;
using Xunit;

namespace Melrizo.Tests;

/// <summary>Status, device, pad family, start with Windows, updates.</summary>
public class SystemTests
{
    private static UpdateInfo Feed(string json) => UpdateService.Parse(Encoding.UTF8.GetBytes(json))!;

    private static string FeedJson(string version, string url, string sha256) =>
        $$"""{"version": "{{version}}", "notes": " Faster rows. ", "url": "{{url}}", "sha256": "{{sha256}}"}""";

    [Fact]
    public void The_feed_offers_only_a_newer_version()
    {
        var sha = new string('a', 64);
        var info = Feed(FeedJson("v0.30", "https://downloads.example/Melrizo-0.30.0-setup.exe", sha.ToUpperInvariant()));

        // Parsing drops the leading v, fills the build as 0, trims notes and lower-cases the hash.
        Assert.Equal(new Version(0, 30, 0), info.Version);
        Assert.Equal("0.30.0", info.VersionText);
        Assert.Equal("Faster rows.", info.Notes);
        Assert.Equal(sha, info.Sha256);
        Assert.True(UpdateService.IsNewer(info.Version, "0.29.1"));
        // Parts compare as numbers, so 0.29.10 is newer than 0.29.9. A fourth part of 0 equals
        // "0.30", and an unparsable current version never reports an update.
        Assert.True(UpdateService.IsNewer(new Version(0, 29, 10), "0.29.9"));
        Assert.False(UpdateService.IsNewer(info.Version, "0.30.0"));
        Assert.False(UpdateService.IsNewer(new Version(0, 30, 0, 0), "0.30"));
        Assert.False(UpdateService.IsNewer(new Version(0, 28, 5), "0.29.1"));
        Assert.False(UpdateService.IsNewer(info.Version, "not a version"));

        // The running program's own version is not an update; the next one is.
        var running = Version.Parse(AppVersion.Short);
        // The one-argument IsNewer compares against AppVersion.Short.
        Assert.False(UpdateService.IsNewer(info with { Version = running }));
        Assert.True(UpdateService.IsNewer(info with { Version = new Version(running.Major, running.Minor, running.Build + 1) }));
    }

    [Fact]
    public void A_feed_that_cannot_be_checked_is_refused()
    {
        var sha = new string('b', 64);
        // JSON null gives null; bad JSON, a non-numeric version, a file: address or a short hash
        // throw JsonException.
        Assert.Null(UpdateService.Parse("null"u8));
        Assert.ThrowsAny<JsonException>(() => UpdateService.Parse("<html>"u8));
        Assert.ThrowsAny<JsonException>(() => Feed(FeedJson("soon", "https://downloads.example/a.exe", sha)));
        Assert.ThrowsAny<JsonException>(() => Feed(FeedJson("0.30.0", "file:///C:/a.exe", sha)));
        Assert.ThrowsAny<JsonException>(() => Feed(FeedJson("0.30.0", "https://downloads.example/a.exe", "abc")));
    }

    [Fact]
    public async Task An_update_is_found_and_kept_only_when_its_sha256_matches()
    {
        var installer = Encoding.UTF8.GetBytes(new string('x', 200_000));
        var port = FreePort();
        var url = $"http://127.0.0.1:{port}/Melrizo-9.0.0-setup.exe";
        var feed = Encoding.UTF8.GetBytes(FeedJson("9.0.0", url, Convert.ToHexStringLower(SHA256.HashData(installer))));
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serving = Task.Run(async () =>
        {
            // Serves three requests: the feed, then the installer for the good and the tampered
            // download; only .json paths get the feed.
            for (var i = 0; i < 3; i++)
            {
                var context = await server.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath.EndsWith(".json") ? feed : installer;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var feedAddress = UpdateService.FeedAddress;
        UpdateService.FeedAddress = new Uri($"http://127.0.0.1:{port}/latest.json");
        try
        {
            var info = await UpdateService.CheckAsync();
            Assert.True(UpdateService.IsNewer(info!));
            var reports = new List<double>();

            var path = await UpdateService.DownloadAsync(info!, new SyncProgress(reports.Add));

            // The file keeps the URL's name inside UpdatesDirectory, and the final progress report
            // is 1.0.
            Assert.Equal(Path.Combine(AppPaths.UpdatesDirectory, "Melrizo-9.0.0-setup.exe"), path);
            Assert.Equal(installer, await File.ReadAllBytesAsync(path));
            Assert.Equal(1.0, reports[^1]);

            // A hash that isn't the installer's makes the download throw, and the folder ends
            // empty, the earlier copy of the same name included.
            var tampered = info! with { Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(tampered, new SyncProgress(_ => { })));
            Assert.Empty(Directory.GetFiles(AppPaths.UpdatesDirectory));
            await serving;
        }
        finally { UpdateService.FeedAddress = feedAddress; }
    }

    [Fact]
    public void Start_with_Windows_is_on_only_for_an_entry_that_starts_this_exe()
    {
        const string exe = @"C:\Program Files\Melrizo\Melrizo.exe";
        // An entry is on when its first path, quoted or not, equals the exe ignoring case;
        // trailing arguments don't matter.
        Assert.True(StartupRegistration.PointsTo($"\"{exe}\"", exe));
        Assert.True(StartupRegistration.PointsTo(@"c:\program files\melrizo\MELRIZO.EXE --tray", exe));
        Assert.False(StartupRegistration.PointsTo(@"""D:\Old\Melrizo.exe""", exe));
        Assert.False(StartupRegistration.PointsTo(null, exe));
    }

    [Fact]
    public void Battery_and_network_status_read_what_Windows_reports()
    {
        // Battery flag 128 (no system battery) and 255 (unknown) mean no battery; 8 marks
        // charging, and 1 is a battery that isn't charging.
        var desktop = PowerInfo.From(acLine: 1, batteryFlag: 128, percent: 255);
        Assert.False(desktop.HasBattery);
        var charging = PowerInfo.From(acLine: 1, batteryFlag: 8 | 2, percent: 40);
        Assert.True(charging is { HasBattery: true, Charging: true, PluggedIn: true, Percent: 40 });
        var full = PowerInfo.From(acLine: 1, batteryFlag: 1, percent: 100);
        Assert.True(full is { HasBattery: true, Charging: false, PluggedIn: true });
        Assert.False(PowerInfo.From(acLine: 255, batteryFlag: 255, percent: 255).HasBattery);

        // Each tuple is a type and two flags; either flag false, loopback or tunnel doesn't count,
        // and Wi-Fi wins over wired.
        var wired = (NetworkInterfaceType.Ethernet, true, true);
        var wifi = (NetworkInterfaceType.Wireless80211, true, true);
        Assert.Equal(NetworkStatus.Kind.Wifi, NetworkStatus.Classify([wired, wifi]));
        Assert.Equal(NetworkStatus.Kind.Wired, NetworkStatus.Classify([wired, (NetworkInterfaceType.Wireless80211, true, false)]));
        Assert.Equal(NetworkStatus.Kind.Offline, NetworkStatus.Classify([
            (NetworkInterfaceType.Loopback, true, true), (NetworkInterfaceType.Tunnel, true, true),
            (NetworkInterfaceType.Ethernet, false, true), (NetworkInterfaceType.Ethernet, true, false)]));
    }

    [Fact]
    public void The_device_page_is_for_the_ROG_Xbox_Ally_X_only()
    {
        // The X2 model doesn't qualify, a plain "Xbox Ally X" needs Z2 Extreme in the fourth
        // string, and RC72LA fails despite "ROG Ally X".
        Assert.True(DeviceProfile.MatchesRogXboxAllyX("ASUSTeK COMPUTER INC.", "ROG Xbox Ally X RC73XA", "ROG Ally", ""));
        Assert.True(DeviceProfile.MatchesRogXboxAllyX("ASUS", "Xbox Ally X", "", "AMD Ryzen Z2 Extreme"));
        Assert.False(DeviceProfile.MatchesRogXboxAllyX("ASUS", "Xbox Ally X", "", "AMD Ryzen Z2 A"));
        Assert.False(DeviceProfile.MatchesRogXboxAllyX("ASUS", "ROG Xbox Ally X2 RC73XA", "", ""));
        Assert.False(DeviceProfile.MatchesRogXboxAllyX("ASUS", "RC72LA", "ROG Ally X", ""));
    }

    [Fact]
    public void The_pad_glyphs_follow_the_pad_maker()
    {
        // Any Sony or Nintendo vendor id decides the family; anything else, or an empty list,
        // gives Xbox.
        const int microsoft = 0x045E, asus = 0x0B05;
        Assert.Equal(ControllerFamily.PlayStation, ControllerDetector.FamilyOf([asus, ControllerDetector.Sony]));
        Assert.Equal(ControllerFamily.Switch, ControllerDetector.FamilyOf([microsoft, ControllerDetector.Nintendo]));
        Assert.Equal(ControllerFamily.Xbox, ControllerDetector.FamilyOf([microsoft, asus]));
        Assert.Equal(ControllerFamily.Xbox, ControllerDetector.FamilyOf([]));
    }

    private static int FreePort()
    {
        // Binding port 0 and stopping at once yields a recently free port for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Reports at once, unlike Progress&lt;T&gt;, which posts to the thread pool.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
