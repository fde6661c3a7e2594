using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// A release the update feed offers. Download and Sha256 travel with it so the file fetched
/// later is checked against what the feed said at the time the person agreed to it.
/// </summary>
public sealed record UpdateInfo(Version Version, string VersionText, string Notes, Uri Download, string Sha256);

/// <summary>
/// Finds, fetches and starts a newer Melrizo. Nothing here runs without the person's yes:
/// Settings asks before <see cref="DownloadAsync"/>, and the installer does the rest.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The feed: one JSON object, {"version", "notes", "url", "sha256"}. Settable so
    /// the tests can point it at loopback.
    /// </summary>
    internal static Uri FeedAddress { get; set; } = new("https://launcher.example/updates/latest.json");

    // A feed is a few lines and answers at once; an installer can take minutes on a slow line.
    private static readonly HttpClient FeedHttp = CreateClient(TimeSpan.FromSeconds(20), 256 * 1024);
    private static readonly HttpClient Http = CreateClient(TimeSpan.FromMinutes(15), null);

    private static HttpClient CreateClient(TimeSpan timeout, long? maxBytes)
    {
        var client = new HttpClient { Timeout = timeout };
        if (maxBytes is { } cap) client.MaxResponseContentBufferSize = cap;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Melrizo/" + AppVersion.Short);
        return client;
    }

    /// <summary>
    /// The release the feed names, or null when it names none. A feed that can't be read throws
    /// what Settings reports as a failed check: HttpRequestException (also for an oversized
    /// feed), TaskCanceledException on time-out, JsonException.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync() => Parse(await FeedHttp.GetByteArrayAsync(FeedAddress));

    /// <summary>
    /// Reads the feed. JSON null means no release is published; a release without a readable
    /// version, a web address or a SHA-256 is refused, since it could not be checked.
    /// </summary>
    public static UpdateInfo? Parse(ReadOnlySpan<byte> json)
    {
        var feed = JsonSerializer.Deserialize<Feed>(json, FeedOptions);
        if (feed is null) return null;
        var version = ParseVersion(feed.Version)
            ?? throw new JsonException("The update feed has no readable version.");
        if (!Uri.TryCreate(feed.Url, UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http"))
            throw new JsonException("The update feed has no download address.");
        var hash = (feed.Sha256 ?? "").Trim();
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            throw new JsonException("The update feed has no SHA-256 for the download.");
        return new UpdateInfo(version, version.ToString(), (feed.Notes ?? "").Trim(), url, hash.ToLowerInvariant());
    }

    /// <summary>Whether the release is newer than the running program.</summary>
    public static bool IsNewer(UpdateInfo info) => IsNewer(info.Version, AppVersion.Short);

    /// <summary>
    /// Whether version is newer than current. Missing parts count as 0, so 0.30 and 0.30.0 are
    /// the same release; an unreadable current version offers nothing.
    /// </summary>
    public static bool IsNewer(Version version, string current) =>
        ParseVersion(current) is { } running && Normalize(version) > running;

    /// <summary>
    /// Fetches the installer into AppPaths.UpdatesDirectory and returns its path. Progress goes
    /// 0 to 1 when the size is known. A file whose SHA-256 differs from the feed's is deleted and
    /// refused with InvalidDataException.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress)
    {
        var folder = AppPaths.UpdatesDirectory;
        Directory.CreateDirectory(folder);
        // Installers of earlier updates are of no further use.
        foreach (var old in Directory.GetFiles(folder))
        {
            try { File.Delete(old); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        var path = Path.Combine(folder, FileNameOf(info));
        var partial = path + ".part";
        using (var response = await Http.GetAsync(info.Download, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    if (total > 0) progress.Report(Math.Min(1.0, (double)done / total.Value));
                }
            }
            var actual = Convert.ToHexStringLower(sha.GetHashAndReset());
            if (actual != info.Sha256)
            {
                File.Delete(partial);
                throw new InvalidDataException($"The update {info.VersionText} has SHA-256 {actual}, the feed says {info.Sha256}.");
            }
        }
        File.Move(partial, path, overwrite: true);
        progress.Report(1.0);
        Log.Info($"Update {info.VersionText} downloaded and verified: {path}");
        return path;
    }

    /// <summary>
    /// Starts the downloaded installer, which installs and opens Melrizo again. True means it is
    /// running and Melrizo should close so its files can be replaced.
    /// </summary>
    public static bool StartInstaller(string path)
    {
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The installer is missing.", path);
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            if (process is null) return false;
            Log.Info("Update installer started: " + path);
            return true;
        }
        catch (Exception ex)
        {
            // The person may also have declined Windows' administrator prompt.
            Log.Error("The update installer could not be started", ex);
            return false;
        }
    }

    /// <summary>The download's own file name when it is a plain .exe or .msi, else a made-up one.</summary>
    private static string FileNameOf(UpdateInfo info)
    {
        var name = Path.GetFileName(info.Download.LocalPath);
        return Regex.IsMatch(name, @"^[A-Za-z0-9._ -]+\.(exe|msi)$", RegexOptions.IgnoreCase)
            ? name
            : $"Melrizo-{info.VersionText}-setup.exe";
    }

    private static Version? ParseVersion(string? text)
    {
        text = (text ?? "").Trim().TrimStart('v', 'V');
        if (!text.Contains('.')) text += ".0";
        return Version.TryParse(text, out var version) ? Normalize(version) : null;
    }

    /// <summary>Major.Minor.Build, with the revision only when it is set.</summary>
    private static Version Normalize(Version v) => v.Revision > 0
        ? new Version(v.Major, v.Minor, Math.Max(0, v.Build), v.Revision)
        : new Version(v.Major, v.Minor, Math.Max(0, v.Build));

    private static readonly JsonSerializerOptions FeedOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record Feed(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("notes")] string? Notes,
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("sha256")] string? Sha256);
}
