using System;
using System.Collections.Generic;

namespace Melrizo.Models
{
    public sealed class Game
    {
        /// <summary>
        /// A fresh 32-hex-digit id per instance. On load, the saved id replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "";
        public GameSource Source { get; set; }
        public string SourceId { get; set; }
        public string LaunchUri { get; set; }
        public bool IsInstalled { get; set; } = true;
        public string ExecutablePath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string InstallDirectory { get; set; } = "";
        public string CoverPath { get; set; }
        public string ArtworkUrl { get; set; }
        /// The person chose this cover themselves; genre matching must never replace it with a guess.
        public bool CoverIsCustom { get; set; }
        public bool ArtworkTried { get; set; }
        /// Versions the artwork source ladder as new sources are added over time; a game is re-tried when its
        /// stamp predates a widened ladder, while "found nothing" stays cheap for games already covered.
        public int ArtworkSourcesVersion { get; set; }
        public string HeroPath { get; set; }
        public bool HeroTried { get; set; }
        public bool HeroIsCustom { get; set; }
        public string LogoPath { get; set; }
        public bool LogoTried { get; set; }
        public bool LogoTriedWithKey { get; set; }
        /// Detected platform, e.g. "GameCube" (set for Dolphin games).
        public string Platform { get; set; }
        /// Which platform's bulk artwork the cover came from, and which game within it (key-free path).
        public string DolphinArtworkPlatform { get; set; }
        public string DolphinArtworkTitle { get; set; }
        /// Which platform and disc set a synthesized disc jacket was built from - lets library
        /// refresh and bulk-artwork landings rebuild the composite instead of skipping it forever.
        public string DolphinDiscPlatform { get; set; }
        public string DolphinDiscStamp { get; set; }
        public string SquarePath { get; set; }
        public bool SquareTried { get; set; }
        public bool IsFavorite { get; set; }
        public List<string> Collections { get; set; } = new();
        public List<string> RejectedArtIds { get; set; } = new();
        public List<string> Genres { get; set; } = new();
        /// <summary>
        /// A saved game keeps its stored time. An entry saved without one takes the time it was
        /// loaded.
        /// </summary>
        public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Null means never played.
        /// </summary>
        public DateTime? LastPlayedUtc { get; set; }
        public int PlayMinutes { get; set; }
        /// Artwork pulled by a specific store id (Amazon games) - scanner-hashed art is left alone.
        public string ArtMatchId { get; set; }
        /// True once the person has put this game back after removing it - the same title can
        /// still come back from another marketplace (a copy bought twice, two DRM-free shops).
        public bool KeepSeparate { get; set; }
        /// <summary>
        /// Shallow copy: strings and values are shared, and the three lists are copied. A null list
        /// becomes empty in the copy.
        /// </summary>
        public Game Clone()
        {
            var copy = (Game)MemberwiseClone();
            // MemberwiseClone shares these with the original; the snapshot exists so the caller's
            // edit can be discarded, which a shared list cannot do.
            copy.Collections = new(Collections ?? new());
            copy.RejectedArtIds = new(RejectedArtIds ?? new());
            copy.Genres = new(Genres ?? new());
            return copy;
        }
        /// When genres were last matched against the external database; null means not yet,
        /// which is what lets the library retry games it has not seen before.
        public DateTime? GenresCheckedUtc { get; set; }
    }

    /// The details of a game about to be added to the library.
    public sealed record GameDraft(
        string Title, string ExecutablePath, string Arguments, string WorkingDirectory,
        string CoverSource, string HeroSource = "", string Platform = null);
}
