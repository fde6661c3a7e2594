using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// A game that lives somewhere. Every store fills this in the same shape.
/// <paramref name="InstallDirectory"/> is empty for a game that is owned but not installed here.
/// </summary>
public sealed record DetectedGame(
    GameSource Source,
    string SourceId,
    string Title,
    string InstallDirectory,
    string? ExecutablePath = null,
    string? Arguments = null,
    string? WorkingDirectory = null,
    string? LaunchUri = null,
    string? ArtworkUrl = null,
    int? PlayMinutes = null,
    bool IsAddOn = false);

/// <summary>
/// ScannedSources lets a store that returned no games be told apart from one that was never
/// scanned.
/// </summary>
public sealed record ScanResult(IReadOnlyList<DetectedGame> Games, IReadOnlySet<GameSource> ScannedSources, IReadOnlyList<string> Notes);
