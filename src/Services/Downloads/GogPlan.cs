
namespace Melrizo.Services.Downloads;

/// <summary>One file of a build. With SfcIndex ≥ 0 it’s inside a game
/// container (see GogPlan); otherwise it has its own chunks.</summary>
internal sealed record GogFile(string ProductId, string RelativePath, IReadOnlyList<GogChunk> Chunks,
    long SfcOffset = -1, long SfcSize = 0, int SfcIndex = -1)
{
    /// <summary>
    /// Standalone files sum their uncompressed chunks; a file in a container takes its slice,
    /// SfcSize.
    /// </summary>
    public long Size => SfcIndex < 0 ? Chunks.Sum(c => c.Size) : SfcSize;
}

internal sealed record GogChunk(string Md5, string CompressedMd5, long Size, long CompressedSize);

/// <summary>What a download needs before it starts: the size and the
/// space; built by PlanAsync, then handed to InstallAsync.</summary>
public sealed class GogPlan
{
    internal GogPlan(string productId, string installFolderName,
                     List<GogFile> files, List<string> folders, List<GogFile> containers)
    {
        ProductId = productId;
        InstallFolderName = installFolderName;
        Files = files;
        Folders = folders;
        Containers = containers;
    }

    public string ProductId { get; }
    public string InstallFolderName { get; }
    /// <summary>Bytes to download.</summary>
    public long DownloadBytes => Files.Where(f => f.SfcIndex < 0).Concat(Containers)
        .Sum(f => f.Chunks.Sum(c => c.CompressedSize));
    /// <summary>Disk space the game needs.</summary>
    public long DiskBytes => Files.Sum(f => f.Size);
    /// <summary>
    /// Files with SfcIndex ≥ 0 reach DownloadBytes through their container's chunks, never their
    /// own, so no byte counts twice.
    /// </summary>
    internal List<GogFile> Files { get; }
    internal List<string> Folders { get; }
    /// <summary>
    /// Counted in DownloadBytes only; DiskBytes covers their contents through Files.
    /// </summary>
    internal List<GogFile> Containers { get; }
}
