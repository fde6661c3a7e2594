/*
 * Builds every on-disk location the app uses from one root, a Melrizo folder under the roaming
 * application-data folder, so that all the other paths here follow from DataDirectory.
 */
using System;
using System.IO;

namespace Melrizo.Core
{
    public static class AppPaths
    {
        /// <summary>
        /// Computed once, when the type is first used; nothing here creates the folder, so callers
        /// must create it before they write to it.
        /// </summary>
        public static string DataDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melrizo");

        public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
        public static string GamesFile => Path.Combine(DataDirectory, "games.json");
        public static string BackgroundsDirectory => Path.Combine(DataDirectory, "backgrounds");
        public static string ArtworkDirectory => Path.Combine(DataDirectory, "artwork");
        public static string AppCoversDirectory => Path.Combine(DataDirectory, "app-covers");
        public static string StoreLogosDirectory => Path.Combine(DataDirectory, "store-logos");
        public static string UpdatesDirectory => Path.Combine(DataDirectory, "updates");
        public static string LogDirectory => Path.Combine(DataDirectory, "logs");
        public static string LogFile => Path.Combine(LogDirectory, "melrizo.log");
    }
}
