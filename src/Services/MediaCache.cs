using System.IO;
using System.Net.Http.Headers;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// On-disk cache for media thumbnails and detail pictures. Each file is fetched
/// at most once and views load it from disk afterwards. At most three downloads
/// run at a time, and only when the caller asks to download: with downloads
/// disabled, a missing file returns null.
/// </summary>
public static class MediaCache
{
    /// <summary>No store picture is this large; anything bigger is refused and not cached.</summary>
    private const long MaxBytes = 8L * 1024 * 1024;

    /// <summary>One client reused for every request.</summary>
    private static HttpClient CreateClient() =>
        new()
        {
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { UserAgent = { ProductInfoHeaderValue.Parse("Melrizo/" + AppVersion.Short) } },
        };

    private static readonly HttpClient Http = CreateClient();
    private static readonly SemaphoreSlim Gate = new(3);

    public static string Directory => System.IO.Path.Combine(AppPaths.DataDirectory, "media");

    /// <summary>
    /// Two Ids that differ only in other characters share one file, e.g. "ab/c" and "abc" in app 10
    /// both give media/10/abc-t.jpg.
    /// </summary>
    private static string PathOf(MediaItem item, bool full)
    {
        // Sanitise Id to stay inside the folder.
        string id = new([.. item.Id.Where(char.IsLetterOrDigit)]);
        // A video always maps to "t", so its full and thumbnail requests share one file.
        string kind = full && !item.IsVideo ? "f" : "t";
        return System.IO.Path.Combine(Directory, item.AppId.ToString(), id + "-" + kind + ".jpg");
    }

    public static Task<string?> ThumbnailAsync(MediaItem item, bool download, CancellationToken ct) =>
        GetAsync(item.ThumbnailUrl, PathOf(item, false), download, ct);

    public static Task<string?> FullAsync(MediaItem item, bool download, CancellationToken ct)
    {
        // A video has no full picture: its thumbnail stands in.
        if (item.IsVideo) return ThumbnailAsync(item, download, ct);
        return GetAsync(item.FullUrl, PathOf(item, true), download, ct);
    }

    private static async Task<string?> GetAsync(string url, string cachePath, bool download, CancellationToken ct)
    {
        try
        {
            // A cached file is returned before waiting for a download slot, even when downloads
            // are off or the URL is no longer https.
            if (File.Exists(cachePath)) return cachePath;
            // Only https URLs are fetched. Returning null here caches nothing, so a later call
            // with download on can still fetch.
            if (!download || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;

            // The try that releases the gate starts after this wait, so a cancelled wait never
            // releases a slot it does not hold.
            await Gate.WaitAsync(ct);
            try
            {
                // Another caller may have stored it while this one waited.
                if (File.Exists(cachePath)) return cachePath;

                using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode) return null;

                string type = response.Content.Headers.ContentType?.MediaType ?? "";
                if (!type.StartsWith("image/jpeg", StringComparison.OrdinalIgnoreCase)
                    && !type.StartsWith("image/png", StringComparison.OrdinalIgnoreCase)
                    && !type.StartsWith("image/jpg", StringComparison.OrdinalIgnoreCase))
                    return null;

                // A declared length over the cap is refused before any body is read.
                if (response.Content.Headers.ContentLength is > MaxBytes) return null;
                // The declared length can be absent or understated, so the read is capped as well.
                byte[]? data = await HttpLimits.ReadCappedAsync(response.Content, MaxBytes, ct);
                if (data == null || data.Length == 0) return null;

                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cachePath)!);
                // The picture is written under a temporary name and then moved over the cache
                // path, so a reader never sees a half-written file at cachePath.
                string tmp = cachePath + ".tmp";
                await File.WriteAllBytesAsync(tmp, data, ct);
                File.Move(tmp, cachePath, true);
                return cachePath;
            }
            finally { Gate.Release(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                      or IOException or UnauthorizedAccessException)
        {
            // An HttpClient timeout surfaces as TaskCanceledException while ct is not cancelled,
            // so it is logged here rather than handled by the cancellation catch.
            Log.Info("Media picture unavailable (" + e.GetType().Name + ")");
            return null;
        }
    }
}
