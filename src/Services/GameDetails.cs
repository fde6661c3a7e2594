/*
 * Immutable records that carry a game's descriptive data: positional fields are set at
 * construction, extra init-only properties fall back to defaults, and each media entry carries its
 * own app id.
 */
using System.Collections.Generic;

namespace Melrizo.Services
{
    public sealed record GameDetails(
        string Description,
        string Developer,
        string Released,
        IReadOnlyList<string> Genres,
        bool Online,
        bool Local,
        bool Coop,
        bool SinglePlayer,
        int? Metacritic,
        bool MatchedByTitle)
    {
        public long AppId { get; init; }
        /// <summary>
        /// Unset lists default to empty arrays rather than null, so readers can enumerate them
        /// without null checks.
        /// </summary>
        public IReadOnlyList<string> GenreIds { get; init; } = System.Array.Empty<string>();
        public IReadOnlyList<MediaItem> Media { get; init; } = System.Array.Empty<MediaItem>();
        public string Origin { get; init; } = "steam";
        public bool HasModes { get; init; } = true;
    }

    public sealed record MediaItem(
        long AppId,
        string Id,
        bool IsVideo,
        string ThumbnailUrl,
        string FullUrl,
        string VideoUrl);
}
