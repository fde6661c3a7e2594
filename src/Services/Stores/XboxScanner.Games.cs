using System.Text.RegularExpressions;
using System.Xml.Linq;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

public static partial class XboxScanner
{
    private static readonly Regex ApplicationId = new(@"^[A-Za-z0-9_.\-]{1,128}$", RegexOptions.Compiled);

    /// <summary>
    /// The game installed in <paramref name="folder"/>, read from its MicrosoftGame.config, which
    /// only games carry (so the many packaged apps in the same list are skipped), and from its
    /// appxmanifest.xml for the application id Windows starts. The family name is the one Windows
    /// registered when given, else the one the identity and publisher make. Null for a folder
    /// that isn't a game or can't be read.
    /// </summary>
    public static DetectedGame? ReadGameFolder(string folder, string? packageFamilyName)
    {
        try
        {
            var configPath = Path.Combine(folder, "MicrosoftGame.config");
            if (!File.Exists(configPath)) return null;
            var config = LoadXml(configPath);
            var manifestPath = Path.Combine(folder, "appxmanifest.xml");
            var manifest = File.Exists(manifestPath) ? LoadXml(manifestPath) : null;

            var identity = First(config, "Identity") ?? First(manifest, "Identity");
            var identityName = identity?.Attribute("Name")?.Value.Trim();
            var family = packageFamilyName;
            if (!IsFamilyName(family))
            {
                var publisher = identity?.Attribute("Publisher")?.Value;
                family = string.IsNullOrEmpty(identityName) || string.IsNullOrEmpty(publisher)
                    ? null : identityName + "_" + PublisherId(publisher);
            }
            if (!IsFamilyName(family)) return null;

            // The manifest's application is what Windows registered; a game config alone names its executable's id.
            var appId = First(manifest, "Application")?.Attribute("Id")?.Value.Trim()
                        ?? First(config, "Executable")?.Attribute("Id")?.Value.Trim();
            if (appId is null || !ApplicationId.IsMatch(appId)) return null;

            var title = StoreText.CleanTitle(
                Readable(First(config, "ShellVisuals")?.Attribute("DefaultDisplayName")?.Value)
                ?? Readable(First(manifest, "DisplayName")?.Value)
                ?? identityName);
            return new DetectedGame(GameSource.Xbox, family!, title, folder,
                LaunchUri: $@"shell:AppsFolder\{family}!{appId}",
                IsAddOn: AddOnTitle.IsMatch(title));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException
                                   or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            Log.Info($"An app package folder couldn't be read ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>A display name as written; a resource reference ("ms-resource:…") names nothing readable here.</summary>
    private static string? Readable(string? name) =>
        string.IsNullOrWhiteSpace(name) || name.TrimStart().StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
            ? null : name.Trim();
}
