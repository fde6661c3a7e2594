/*
 * Turns a GOG product id into a download plan and then writes that plan to disk. PlanAsync fetches
 * the build list, takes the first Windows build, reads its manifest and the metadata of each
 * wanted depot, and returns a GogPlan of folders, chunked files and small file containers.
 * InstallAsync creates the folders and downloads the containers one after another. It then builds
 * the other files four at a time, either from chunks or by slicing bytes out of a container, and
 * finally deletes the containers. Chunk addresses come from one SecureLinks cache per install, and
 * manifests and chunks go through the single static HttpClient.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melrizo.Services.Stores;

namespace Melrizo.Services.Downloads;

/// <summary>
/// The description GOG gives for an installer and the chunks it is made of.
/// The manifest is plain data read out and files are fetched over HTTPS, so nothing from it is ever run.
/// </summary>
public static class GogDownloader
{
    /// <summary>Raised when GOG has nothing Melrizo can take (an old build, mac only, anything needing a launcher).</summary>
    public sealed class NotSupportedBuildException : Exception
    {
        public NotSupportedBuildException(string message) : base(message) { }
    }

    // File transfers: 8 connections to one server and a 2 minute timeout.
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // HTTP decompression stays off, so the bytes reach GetInflatedAsync and Inflate exactly as
        // served, and zlib bodies are unpacked only there.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            MaxConnectionsPerServer = 8
        };
        // The two minute timeout applies to each request separately, so a whole chunk or manifest
        // must arrive within it.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Melrizo/" + Core.AppVersion.Short);
        return client;
    }

    /// <summary>Very short lived download addresses, one per product.</summary>
    private sealed class SecureLinks
    {
        /// <summary>
        /// Keyed by product id; each entry holds the URL template, the values to substitute into it
        /// and the local time after which it counts as stale.
        /// </summary>
        private readonly Dictionary<string, (string Template, Dictionary<string, string> Parameters, DateTime Expires)> _links = new();
        /// <summary>
        /// Supplies the account token and is called only when an address has to be fetched again.
        /// </summary>
        private readonly Func<Task<string>> _token;
        /// <summary>
        /// Lets only one caller at a time check and refresh an entry, so parallel chunk downloads
        /// that all find an expired entry trigger one secure_link request, not several.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public SecureLinks(Func<Task<string>> token) => _token = token;

        /// <summary>
        /// Forget one product so the next Download asks for a fresh address.
        /// Use it when an address still in the cache stops working on its own.
        /// </summary>
        public void Forget(string productId)
        {
            // Only the dictionary lock is taken, not the semaphore, so a failing download can drop
            // the entry without waiting on a refresh in progress.
            lock (_links) _links.Remove(productId);
        }

        /// <summary>The download address for one chunk, asking GOG again when the last one has run out.</summary>
        public async Task<string> UrlForAsync(string productId, string chunkPath, CancellationToken ct)
        {
            (string Template, Dictionary<string, string> Parameters, DateTime Expires) link;

            await _lock.WaitAsync(ct);
            try
            {
                bool fresh;
                // The dictionary also has its own lock because Forget touches it outside the
                // semaphore.
                lock (_links)
                    fresh = _links.TryGetValue(productId, out link) && link.Expires > DateTime.UtcNow;

                if (!fresh)
                {
                    var url = $"https://content-system.gog.com/products/{productId}/secure_link?generation=2&path=/&_version=2";
                    using var json = await GogAccount.GetJsonAsync(url, await _token(), ct);
                    var root = json.RootElement;
                    // Only the first address GOG lists is used.
                    if (!root.TryGetProperty("urls", out var urls) || urls.ValueKind != JsonValueKind.Array || urls.GetArrayLength() == 0)
                        throw new HttpRequestException("GOG returned no download address.");
                    var first = urls[0];
                    var template = (GogAccount.Str(first, "url_format") ?? throw new HttpRequestException("GOG returned no download address."));
                    var parameters = new Dictionary<string, string>();
                    if (first.TryGetProperty("parameters", out var p) && p.ValueKind == JsonValueKind.Object)
                        foreach (var prop in p.EnumerateObject())
                            parameters[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.GetRawText();
                    // The entry is treated as stale after 20 minutes, so the next call past that
                    // point asks GOG again even if the old address would still work.
                    link = (template, parameters, DateTime.UtcNow.AddMinutes(20)); // well before the link dies
                    lock (_links) _links[productId] = link;
                }
            }
            finally { _lock.Release(); }

            // Substitution runs outside the semaphore on the local copy of the entry. Only the
            // "path" value gets the chunk appended: with path "/p" and chunkPath "ab/cd/abcd1234"
            // the placeholder becomes "/p/ab/cd/abcd1234", and every other placeholder gets its
            // value as is.
            var resolved = link.Template;
            foreach (var (key, value) in link.Parameters)
                resolved = resolved.Replace("{" + key + "}", key == "path" ? value + "/" + chunkPath : value);

            if (!IsGogUrl(resolved) && !Uri.TryCreate(resolved, UriKind.Absolute, out _))
                throw new HttpRequestException("GOG returned an unexpected download address.");
            return resolved;
        }
    }

    /// <summary>Ask GOG what is in a build. Nothing is downloaded yet.</summary>
    public static async Task<GogPlan> PlanAsync(string productId, Func<Task<string>> token, CancellationToken ct)
    {
        // Only Windows builds of generation 2 are requested, and later code reads the first item
        // as the build to install.
        var buildsUrl = $"https://content-system.gog.com/products/{productId}/os/windows/builds?generation=2";
        using var builds = await GogAccount.GetJsonAsync(buildsUrl, await token(), ct);
        if (!builds.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
            throw new NotSupportedBuildException("This game has no Windows build that Melrizo can download.");
        var build = items[0];
        // Only generation 2 installers are described this way.
        if (build.TryGetProperty("generation", out var gen) && gen.TryGetInt32(out var generation) && generation != 2)
            throw new NotSupportedBuildException("This game only has an older kind of installer. Install it from GOG.");
        // A missing link becomes "", which IsGogUrl rejects, so the manifest is only fetched from
        // an HTTPS address on a GOG host.
        var manifestUrl = GogAccount.Str(build, "link") ?? "";
        if (!IsGogUrl(manifestUrl)) throw new NotSupportedBuildException("GOG returned an unexpected download address.");

        using var manifest = JsonDocument.Parse(await GetInflatedAsync(manifestUrl, ct));
        var root = manifest.RootElement;
        // Falls back to the product id when the manifest's folder name is missing or is emptied by
        // SafeName.
        var folderName = SafeName(GogAccount.Str(root, "installDirectory")) ?? productId;
        var baseId = GogAccount.Str(root, "baseProductId") ?? productId;
        var files = new List<GogFile>();
        var folders = new List<string>();
        var containers = new List<GogFile>();

        if (root.TryGetProperty("depots", out var depots) && depots.ValueKind == JsonValueKind.Array)
            foreach (var depot in depots.EnumerateArray())
            {
                // A depot with no productId counts as part of the base product, so DLC depots,
                // which carry their own id, are left out.
                var depotId = GogAccount.Str(depot, "productId") ?? baseId;
                // Only the base product's depots in a wanted language are taken.
                if (depotId != baseId || !WantsLanguages(depot)) continue;
                var manifestHash = GogAccount.Str(depot, "manifest");
                // The hash becomes part of a CDN path through GalaxyPath, so it must be at least 8
                // hex digits; a depot failing that is skipped rather than failing the plan.
                if (manifestHash is null || !IsHex(manifestHash)) continue;

                using var serverDoc = JsonDocument.Parse(await GetInflatedAsync($"https://gog-cdn-fastly.gog.com/content-system/v2/meta/{GalaxyPath(manifestHash)}", ct));
                if (!serverDoc.RootElement.TryGetProperty("depot", out var depotRoot)) continue;

                var containerIndex = -1;
                if (depotRoot.TryGetProperty("smallFilesContainer", out var container) && container.ValueKind == JsonValueKind.Object)
                {
                    // Offset -1 and index -1 mark the container as a normal chunked download.
                    // Names count from 0 per plan: .melrizo-sfc-0, .melrizo-sfc-1.
                    containers.Add(new GogFile(depotId, $".melrizo-sfc-{containers.Count}", Chunks(container), -1, 0, -1));
                    containerIndex = containers.Count - 1;
                }

                if (!depotRoot.TryGetProperty("items", out var depotItems) || depotItems.ValueKind != JsonValueKind.Array) continue;
                foreach (var item in depotItems.EnumerateArray())
                {
                    var type = GogAccount.Str(item, "type");
                    var relative = SafeRelative(GogAccount.Str(item, "path"));
                    if (relative is null) continue;
                    if (type == "DepotDirectory") { folders.Add(relative); continue; }
                    if (type != "DepotFile") continue;
                    // A file is cut from a container only when this depot has one and the sfcRef
                    // has both numeric offset and size; otherwise it falls back to its own chunks,
                    // which may be an empty list.
                    if (item.TryGetProperty("sfcRef", out var cut) && cut.ValueKind == JsonValueKind.Object && containerIndex >= 0
                        && cut.TryGetProperty("offset", out var offset) && offset.TryGetInt64(out var offsetValue)
                        && cut.TryGetProperty("size", out var size) && size.TryGetInt64(out var sizeValue))
                    {
                        files.Add(new GogFile(depotId, relative, Array.Empty<GogChunk>(), offsetValue, sizeValue, containerIndex));
                    }
                    else
                    {
                        files.Add(new GogFile(depotId, relative, Chunks(item), -1, 0, -1));
                    }
                }
            }

        // Folders and containers alone do not make a usable build.
        if (files.Count == 0) throw new NotSupportedBuildException("GOG returned an empty build for this game.");
        return new GogPlan(productId, folderName, files, folders, containers);
    }

    /// <summary>Download the plan into a folder, resuming anything already there.</summary>
    public static async Task InstallAsync(GogPlan plan, string target, Func<Task<string>> token, IProgress<double> progress, CancellationToken ct)
    {
        var fullTarget = Path.GetFullPath(target);
        Directory.CreateDirectory(fullTarget);
        foreach (var folder in plan.Folders) Directory.CreateDirectory(Inside(fullTarget, folder));

        // Math.Max keeps the division valid when the plan reports 0 bytes. With a total of 1000
        // and 250 bytes done, progress shows 0.25, and Math.Min caps it at 1.0 if the reported
        // sizes add up to more than the total.
        var total = Math.Max(1L, plan.DownloadBytes);
        long done = 0;
        // Interlocked.Add keeps the count right while up to four files report bytes at once.
        void Add(long bytes) => progress.Report(Math.Min(1.0, Interlocked.Add(ref done, bytes) / (double)total));
        var links = new SecureLinks(token);

        // Small file containers first so the files cut out of them are already there.
        var containerPaths = new string[plan.Containers.Count];
        // Containers are fetched one at a time and before any file task starts, because
        // CutFromContainerAsync opens the container file directly.
        for (var i = 0; i < plan.Containers.Count; i++)
        {
            containerPaths[i] = Inside(fullTarget, plan.Containers[i].RelativePath);
            await DownloadFileAsync(plan.Containers[i], containerPaths[i], links, Add, ct);
        }

        // At most four files are built at once; ToList starts every task immediately, and each one
        // waits here for a slot.
        using var gate = new SemaphoreSlim(4);
        var tasks = plan.Files.Select(async file =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var path = Inside(fullTarget, file.RelativePath);
                if (file.SfcIndex >= 0)
                    await CutFromContainerAsync(containerPaths[file.SfcIndex], file, path, ct);
                else
                    await DownloadFileAsync(file, path, links, Add, ct);
            }
            finally { gate.Release(); }
        }).ToList();
        await Task.WhenAll(tasks);

        foreach (var path in containerPaths)
        {
            // Containers are deleted only after every file task has finished, and a delete failing
            // with IOException is ignored.
            try { File.Delete(path); } catch (IOException) { }
        }
        progress.Report(1);
    }

    /// <summary>Build one file: fetch its chunks in order, check each one and append to a part file (resumable).</summary>
    private static async Task DownloadFileAsync(GogFile file, string path, SecureLinks links, Action<long> add, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A finished file is recognized only by its length matching file.Size. Its compressed
        // sizes are still counted so the progress total comes out right.
        if (File.Exists(path) && new FileInfo(path).Length == file.Size && !path.EndsWith(".part", StringComparison.Ordinal))
        {
            add(file.Chunks.Sum(c => c.CompressedSize)); // already done on an earlier run
            return;
        }
        var part = path + ".part";
        // FileMode.Create truncates any existing .part file, so an interrupted file starts again
        // from its first chunk rather than from where it stopped.
        await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            foreach (var chunk in file.Chunks)
            {
                var data = await GetChunkAsync(file.ProductId, chunk, links, ct);
                await output.WriteAsync(data, ct);
                add(chunk.CompressedSize);
            }
        }
        // The final name appears only once every chunk has been written, so a file at that path
        // with the right length means a completed run.
        File.Move(part, path, overwrite: true);
    }

    /// <summary>Cut one file out of an already downloaded file container (GOG packs thousands of tiny files together).</summary>
    private static async Task CutFromContainerAsync(string container, GogFile file, string path, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var input = new FileStream(container, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // The offset and size come from the file's sfcRef. If the container is shorter than offset
        // plus size, ReadExactlyAsync throws instead of writing a short file.
        input.Seek(file.SfcOffset, SeekOrigin.Begin);
        var buffer = new byte[file.SfcSize];
        await input.ReadExactlyAsync(buffer, ct);
        await File.WriteAllBytesAsync(path, buffer, ct);
    }

    /// <summary>One file piece. GOG serves them zlib compressed.</summary>
    private static async Task<byte[]> GetChunkAsync(string productId, GogChunk chunk, SecureLinks links, CancellationToken ct)
    {
        // The chunk is addressed by its compressed MD5, placed under the same two-level folder
        // layout as the manifests.
        var chunkPath = $"{GalaxyPath(chunk.CompressedMd5)}/{chunk.CompressedMd5}";
        Exception? last = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                var url = await links.UrlForAsync(productId, chunkPath, ct);
                var compressed = await Http.GetByteArrayAsync(url, ct);
                var data = Inflate(compressed);
                // Only the inflated length is compared with the manifest; the md5 fields are not
                // checked here.
                if (data.Length != chunk.Size) throw new IOException("A piece of a file did not come out the right size.");
                return data;
            }
            catch (Exception ex) when (attempt < 2 && !ct.IsCancellationRequested)
            {
                last = ex;
                // Ask GOG for a new address in case the old one is what went wrong.
                links.Forget(productId);
                await Core.Net.HttpRetry.ShortPauseAsync(attempt, ct);
            }
        }
        throw last ?? new IOException("Could not download a file from GOG.");
    }

    private static List<GogChunk> Chunks(JsonElement item)
    {
        var list = new List<GogChunk>();
        if (!item.TryGetProperty("chunks", out var chunks) || chunks.ValueKind != JsonValueKind.Array) return list;
        foreach (var c in chunks.EnumerateArray())
        {
            var md5 = GogAccount.Str(c, "md5");
            var compressedMd5 = GogAccount.Str(c, "compressedMd5");
            if (md5 is null || compressedMd5 is null || !IsHex(compressedMd5)) continue;
            // A missing or non-numeric size becomes 0. That would make GetChunkAsync reject any
            // chunk with data, and it adds nothing to progress.
            var size = c.TryGetProperty("size", out var s) && s.TryGetInt64(out var sv) ? sv : 0;
            var compressedSize = c.TryGetProperty("compressedSize", out var cs) && cs.TryGetInt64(out var csv) ? csv : 0;
            list.Add(new GogChunk(md5, compressedMd5, size, compressedSize));
        }
        return list;
    }

    /// <summary>Takes depots without a language list, for every language or for English.</summary>
    private static bool WantsLanguages(JsonElement depot)
    {
        if (!depot.TryGetProperty("languages", out var languages) || languages.ValueKind != JsonValueKind.Array) return true;
        foreach (var language in languages.EnumerateArray())
        {
            var name = language.GetString() ?? "";
            // Matches "*", any name beginning with "en" in any case, such as "en-US", or
            // "English"; a depot listing only other languages is skipped.
            if (name == "*" || name.StartsWith("en", StringComparison.OrdinalIgnoreCase) || name.Equals("English", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Some GOG files arrive zlib compressed even though their address says otherwise. Tell the two apart by looking.</summary>
    private static async Task<byte[]> GetInflatedAsync(string url, CancellationToken ct)
    {
        var bytes = await Http.GetByteArrayAsync(url, ct);
        // A body starting with '{' or '[' is taken as plain JSON. Anything else, including an
        // empty body, goes through Inflate.
        return bytes.Length != 0 && (bytes[0] == '{' || bytes[0] == '[') ? bytes : Inflate(bytes);
    }

    private static byte[] Inflate(byte[] compressed)
    {
        // The whole payload is decompressed in memory, so a chunk needs both its compressed and
        // inflated bytes held at once.
        using var input = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Uses the first four characters as two folder levels, so "abcdef12" becomes "ab/cd/abcdef12".
    /// Callers pass only strings that IsHex accepted, so the hash is at least four characters long.
    /// </summary>
    private static string GalaxyPath(string hash) => $"{hash[..2]}/{hash[2..4]}/{hash}";

    private static bool IsHex(string s) => s.Length >= 8 && s.All(Uri.IsHexDigit);

    /// <summary>
    /// The host must end with ".gog.com" or ".gog-statics.com", including the dot, and the scheme
    /// must be HTTPS.
    /// </summary>
    private static bool IsGogUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
           && (uri.Host.EndsWith(".gog.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".gog-statics.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>Only accept relative paths that cannot escape the folder.</summary>
    private static string? SafeRelative(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Both slash kinds are split on and empty parts are dropped, so "/Game\\data//a.txt"
        // becomes the relative path Game, data, a.txt, and any ".." or "." part rejects the whole
        // path.
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A colon is refused so no part can carry a drive letter or an alternate data stream name.
        if (parts.Length == 0 || parts.Any(p => p is ".." or "." || p.Contains(':') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            return null;
        return Path.Combine(parts);
    }

    /// <summary>The game's folder name as GOG set it, with nothing dangerous and no trailing dots.</summary>
    private static string? SafeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Invalid file name characters for the current platform are removed, then the name is
        // trimmed of spaces and trailing dots. On Windows, where ':' is invalid, "My Game:
        // Deluxe." becomes "My Game Deluxe".
        var cleaned = new string(name.Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0).ToArray()).Trim().TrimEnd('.');
        return cleaned.Length == 0 || cleaned == ".." ? null : cleaned;
    }

    private static string Inside(string root, string relative)
    {
        // GetFullPath resolves the combined path before the check, and any result that
        // StoreText.IsInside does not place under root stops the install with an exception.
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!StoreText.IsInside(root, full)) throw new InvalidDataException("A file in the build points outside the game's folder.");
        return full;
    }
}
