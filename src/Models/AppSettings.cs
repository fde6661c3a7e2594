/*
 * Holds the user's saved preferences, which are serialised as JSON, and exposes per-theme values
 * through two computed properties that are kept out of serialisation. ActiveBackground reads the
 * background field that belongs to the current Theme and checks it against BackgroundChoices for
 * that theme. It falls back to DefaultBackground when the value is not listed, and its setter
 * writes the same field without any check. ActiveCoverScalePercent keys CoverScaleByTheme by the
 * migrated theme name and falls back to the single CoverScalePercent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Melrizo.Services;

namespace Melrizo.Models
{
    public sealed class AppSettings
    {
        /// <summary>
        /// Wave colour names for the Waves skin; BackgroundChoices places them between Monthly and
        /// Game art, so any name added here becomes a valid PspBackground.
        /// </summary>
        public static readonly string[] PspWaveColors = { "Silver", "Gold", "Lime", "Pink", "Green", "Purple", "Teal", "Blue", "Violet", "Amber", "Brown", "Red" };

        /// Cover size for the skin in use - there's one per theme, so each keeps the size it was set at.
        [JsonIgnore]
        public int ActiveCoverScalePercent
        {
            // If the dictionary is null after deserialising, or has no entry for the migrated
            // theme name, the older single CoverScalePercent is returned instead.
            get => CoverScaleByTheme != null && CoverScaleByTheme.TryGetValue(UiThemes.Migrate(Theme), out var v) ? v : CoverScalePercent;
            // Writing recreates the dictionary if deserialising left it null, and it sets only the
            // current theme's entry; CoverScalePercent is never changed here.
            set => (CoverScaleByTheme ??= new())[UiThemes.Migrate(Theme)] = value;
        }
        public int Version { get; set; } = 11;
        public string PrimaryColor { get; set; } = "#3478F6";
        public string SecondaryColor { get; set; } = "#FF4354";
        public bool StartFullscreen { get; set; } = true;
        public string Theme { get; set; } = "Lumen";
        public bool VaultFocusLayout { get; set; } = true;
        public string VaultBackground { get; set; } = "Game art";
        public string SteamPath { get; set; } = "";
        public string SteamId { get; set; } = "";
        public string ControllerGlyphs { get; set; } = "Auto"; // Auto | Xbox | PlayStation | Nintendo
        public string BackgroundMode { get; set; } = "Game art"; // Default | Aurora | Game art | My image
        public string MelrizoColor { get; set; } = "Violet"; // Modern skin background colour
        public string PspBackground { get; set; } = "Monthly"; // Waves skin: Monthly | Silver | Gold | ...
        public string XboxBackground { get; set; } = "Game art"; // Xbox Ally skin background: Game art | Xbox dark | Xbox green | My image
        public string Ps5Background { get; set; } = "Game art"; // Nebula skin background: Game art | Midnight | My image
        public string SwitchBackground { get; set; } = "Light"; // Hybrid skin background: Light | Dark | Game art | My image
        public string LumenBackground { get; set; } = "Game art"; // Lumen skin background: Game art | Midnight | My image
        public string BackgroundDim { get; set; } = "Medium";
        /// <summary>
        /// Has no initialiser, so both a new instance and a JSON file without this value give 0.
        /// </summary>
        public int BackdropBlur { get; set; }
        [JsonIgnore]
        public string ActiveBackground
        {
            get
            {
                // Theme names are compared exactly here, without UiThemes.Migrate, so any theme
                // not listed reads and writes BackgroundMode.
                var value = Theme switch
                {
                    "Modern" => MelrizoColor,
                    "Waves" => PspBackground,
                    "Xbox Ally" => XboxBackground,
                    "Nebula" => Ps5Background,
                    "Hybrid" => SwitchBackground,
                    "Lumen" => LumenBackground,
                    "Vault" => VaultBackground,
                    _ => BackgroundMode
                };
                // Example: with Theme "Nebula" and Ps5Background "Aurora", the value is not in
                // Nebula's choices, so "Game art" is returned while the stored field stays
                // "Aurora".
                return BackgroundChoices(Theme).Contains(value) ? value : DefaultBackground(Theme);
            }
            set
            {
                // There is no validation on write: an unlisted value is stored as it is and only
                // corrected when the getter next reads it.
                switch (Theme)
                {
                    case "Modern": MelrizoColor = value; break;
                    case "Waves": PspBackground = value; break;
                    case "Xbox Ally": XboxBackground = value; break;
                    case "Nebula": Ps5Background = value; break;
                    case "Hybrid": SwitchBackground = value; break;
                    case "Lumen": LumenBackground = value; break;
                    case "Vault": VaultBackground = value; break;
                    default: BackgroundMode = value; break;
                }
            }
        }
        public bool ReduceMotion { get; set; }
        public string CustomBackgroundPath { get; set; } = "";
        public bool BlurCustomBackground { get; set; } = true;
        public bool ShowFavoritesOnHome { get; set; }
        public bool ShowGameDetails { get; set; } = true;
        public string LibrarySort { get; set; } = "Alphabetical"; // Alphabetical, Recently played, Recently added
        public bool SaveSyncEnabled { get; set; }
        public bool SaveSyncBackground { get; set; }
        public bool Ps5ShowLogos { get; set; }
        public bool XboxTallCovers { get; set; }
        public List<string> Collections { get; set; } = new();
        public List<string> RemovedGames { get; set; } = new(); // game ids to keep out of the library, synced games especially
        public bool Vibration { get; set; } = true;
        public string Language { get; set; } = "Auto";
        public List<CustomApp> CustomApps { get; set; } = new();
        public string LastInputFamily { get; set; } = "Keyboard"; // Keyboard | Xbox | PlayStation | Nintendo, as last used
        public bool ShowDeviceTab { get; set; } = true;
        public bool SquareCovers { get; set; } = true;
        public bool ShowHintsReminder { get; set; } = true;
        public bool HasWifiAdapter { get; set; } = true;
        public bool HasBluetoothAdapter { get; set; } = true;
        public bool CleanLook { get; set; } = true;
        public string OnScreenKeyboard { get; set; } = "Auto"; // steam | gamepad | none | auto
        public bool AutoCheckUpdates { get; set; } = true;
        /// <summary>
        /// MinValue means no check has been recorded yet.
        /// </summary>
        public System.DateTime LastUpdateCheckUtc { get; set; } = System.DateTime.MinValue;
        public string AvailableUpdateVersion { get; set; } = "";
        /// <summary>
        /// Left null by default, unlike most strings here, so an unset value can be told apart from
        /// an empty one.
        /// </summary>
        public string LastVersion { get; set; }
        [JsonIgnore] public bool IsNewInstall { get; set; }
        public Dictionary<string, string> AppCovers { get; set; } = new(); // exe path -> cover image path (the ps3-style tile art)
        public Dictionary<string, string> GogInstalls { get; set; } = new(); // gog game id -> install folder
        // Per-theme cover scale
        public Dictionary<string, int> CoverScaleByTheme { get; set; } = new();
        public int UiScalePercent { get; set; } = 100;
        public int CoverScalePercent { get; set; } = 100;
        public bool AutoFetchArtwork { get; set; } = true;
        public string SteamGridDbKeyProtected { get; set; }
        public string SteamApiKeyProtected { get; set; }
        public string EpicRefreshTokenProtected { get; set; }
        public string EpicAccountName { get; set; }
        public string GogRefreshTokenProtected { get; set; }
        public string GogAccountName { get; set; }
        /// Where Melrizo puts titles it installs itself (GOG/Epic/Amazon) - empty means it asks.
        public string DownloadFolder { get; set; }
        public int VaultIntroductionVersion { get; set; }
        public int SetupVersion { get; set; }
        public bool ExistingInstall { get; set; }
        public int HintsIntroStage { get; set; } // where the hints-reminder explanation is up to
        public bool ShowControllerHints { get; set; } = true;
        public bool ForceSoftwareRendering { get; set; }

        /// <summary>
        /// Lists the accepted background names for each theme. The Modern entries are the first
        /// item of each UiThemes.MelrizoColors pair, and any unrecognised theme gets the generic
        /// list, which matches BackgroundMode in ActiveBackground.
        /// </summary>
        public static IReadOnlyList<string> BackgroundChoices(string theme) => theme switch
        {
            "Modern" => [.. UiThemes.MelrizoColors.Select(c => c.Item1)],
            "Waves" => ["Monthly", .. PspWaveColors, "Game art", "My image"],
            "Xbox Ally" => ["Game art", "Xbox dark", "Xbox green", "My image"],
            "Nebula" => ["Game art", "Midnight", "My image"],
            "Hybrid" => ["Light", "Dark", "Game art", "My image"],
            "Lumen" => ["Game art", "Midnight", "My image"],
            "Vault" => ["Game art", "Midnight", "My image"],
            _ => ["Default", "Aurora", "Game art", "My image"]
        };
        /// <summary>
        /// Gives the fallback used when a stored background is not in BackgroundChoices. Vault and
        /// any unlisted theme fall to "Game art", which appears in both of their choice lists, so
        /// for those themes the getter's fallback is itself a listed choice.
        /// </summary>
        public static string DefaultBackground(string theme) => theme switch
        {
            "Modern" => "Violet",
            "Waves" => "Monthly",
            "Xbox Ally" => "Game art",
            "Nebula" => "Game art",
            "Hybrid" => "Light",
            "Lumen" => "Game art",
            _ => "Game art"
        };
    }
}
