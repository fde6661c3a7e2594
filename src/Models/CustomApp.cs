using System;

namespace Melrizo.Models
{
    /// A program added via "switch to another app", so it shows in the library next to the games.
    public sealed class CustomApp
    {
        /// <summary>
        /// A fresh 32-hex-digit id without hyphens. On load, the saved id replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Target { get; set; } = "";      // file path or store:game/ URI
        public string Arguments { get; set; } = "";
        public string CoverPath { get; set; }
    }
}
