/*
 * Maps a compact JSON shape with one-letter keys onto game records: optional Steam and GOG ids, a
 * name, install folders, cloud entries and file paths, each path carrying its own store list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melrizo.Services.SaveSync;

public sealed class ManifestGame
{
    [JsonPropertyName("s")] public string? SteamId { get; set; }
    [JsonPropertyName("g")] public string? GogId { get; set; }
    /// <summary>
    /// Name and every list default to empty, so a record missing those keys deserializes without
    /// nulls.
    /// </summary>
    [JsonPropertyName("n")] public string Name { get; set; } = "";
    [JsonPropertyName("d")] public List<string> InstallDirs { get; set; } = new();
    [JsonPropertyName("c")] public List<string> Cloud { get; set; } = new();
    [JsonPropertyName("f")] public List<ManifestPath> Files { get; set; } = new();
}

public sealed class ManifestPath
{
    [JsonPropertyName("p")] public string Path { get; set; } = "";
    [JsonPropertyName("w")] public List<string> Stores { get; set; } = new();
}
