namespace Melrizo.Services;

/// <summary>Artwork platform explicitly emulated by the launched system.</summary>
public sealed record EmulatedPlatform(string Name, IReadOnlyList<string> LibretroRepos);
