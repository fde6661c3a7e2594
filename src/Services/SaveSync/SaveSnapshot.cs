using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Melrizo.Core;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// One file in a snapshot. Tokens are expanded by the receiving machine, so the same
/// record means the right folder on a different user, drive, or Windows install.
/// </summary>
/// <param name="Path">Relative, portable form — never an absolute path from the sending PC.</param>
/// <param name="Size">In bytes.</param>
/// <param name="ModifiedTicks">Last write time, UTC ticks.</param>
/// <param name="Hash">Hash of the file contents.</param>
public sealed record SaveFile(
    [property: JsonPropertyName("p")] string Path,
    [property: JsonPropertyName("s")] long Size,
    [property: JsonPropertyName("m")] long ModifiedTicks,
    [property: JsonPropertyName("h")] string Hash);

/// <summary>
/// A full snapshot of a game's save locations, matched across PCs by relative path and
/// content hash rather than anything about the source computer. Different PCs have
/// different usernames and Windows installs on the same drive, so no absolute path or
/// timestamp is trusted as an identity — only paths written in tokens, and the hash.
/// </summary>
public sealed class SaveSnapshot
{
    public SaveSnapshot(IReadOnlyList<SaveFile> files)
    {
        // Files are sorted by path, ignoring case, so Files has the same order on every PC.
        Files = files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
        // Fingerprint sorts again on its own, so the same files in any order hash the same. Paths
        // are lowercased, so a case difference between PCs doesn't change the hash. Every empty
        // snapshot shares one hash.
        Hash = Fingerprint(Files);
        // An empty snapshot reports DateTime.MinValue, which is older than any real file.
        NewestUtc = Files.Count == 0
            ? DateTime.MinValue
            : new DateTime(Files.Max(f => f.ModifiedTicks), DateTimeKind.Utc);
    }

    public IReadOnlyList<SaveFile> Files { get; }

    /// <summary>Order-independent hash over every file's path and content hash.</summary>
    public string Hash { get; }

    /// <summary>Latest change across all files.</summary>
    public DateTime NewestUtc { get; }

    public bool IsEmpty => Files.Count == 0;
    public long TotalBytes => Files.Sum(f => f.Size);

    public static string Fingerprint(IEnumerable<SaveFile> files)
    {
        var text = new StringBuilder();
        // The newlines keep each path apart from its hash and from the next file's fields.
        foreach (var f in files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
            text.Append(f.Path.ToLowerInvariant()).Append('\n').Append(f.Hash).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }
}
