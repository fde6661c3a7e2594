using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// Runs every launcher scan and merges the results into one list.
/// Each scanner is isolated so a broken launcher never stops the others.
/// </summary>
public sealed class StoreScanService
{
    /// <summary>
    /// Each store has its own try: a failure adds a message, and that store is left out of the
    /// available set.
    /// </summary>
    public ScanResult ScanInstalled(AppSettings settings)
    {
        var all = new List<DetectedGame>();
        var available = new HashSet<GameSource>();
        var messages = new List<string>();

        try
        {
            string? steam = SteamLocator.FindSteamPath(settings.SteamPath);
            if (steam == null)
                messages.Add("Steam wasn’t found.");
            else
            {
                all.AddRange(SteamScanner.ScanInstalled(steam));
                // Marked available only after its scan returned, so a store whose scan throws is
                // never listed as available.
                available.Add(GameSource.Steam);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Steam scan failed", ex);
            messages.Add("Steam couldn’t be read.");
        }

        try
        {
            if (!EpicScanner.IsAvailable)
                messages.Add("Epic Games Launcher wasn’t found.");
            else
            {
                all.AddRange(EpicScanner.ScanInstalled());
                available.Add(GameSource.Epic);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Epic scan failed", ex);
            messages.Add("Epic Games couldn’t be read.");
        }

        try
        {
            // GOG is scanned when either the registry key exists or settings list games Melrizo
            // installed.
            if (!GogScanner.IsAvailable && settings.GogInstalls.Count == 0)
                messages.Add("No GOG games were found.");
            else
            {
                all.AddRange(GogScanner.ScanInstalled(settings));
                available.Add(GameSource.Gog); // games Melrizo installed itself need no Galaxy at all
            }
        }
        catch (Exception ex)
        {
            Log.Error("GOG scan failed", ex);
            messages.Add("GOG couldn’t be read.");
        }

        try
        {
            // The Xbox app has no availability check: it is always scanned, and only a failure
            // gives a message.
            all.AddRange(XboxScanner.ScanInstalled());
            available.Add(GameSource.Xbox);
        }
        catch (Exception ex)
        {
            Log.Error("Xbox app scan failed", ex);
            messages.Add("Xbox app games couldn’t be read.");
        }

        // Below here each store is entirely optional: a machine without the store is not
        // worth a message. Only a failure is reported.
        try
        {
            if (UbisoftScanner.IsAvailable)
            {
                all.AddRange(UbisoftScanner.ScanInstalled());
                available.Add(GameSource.Ubisoft);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Ubisoft Connect scan failed", ex);
            messages.Add("Ubisoft Connect couldn’t be read.");
        }

        try
        {
            if (EaScanner.IsAvailable)
            {
                all.AddRange(EaScanner.ScanInstalled());
                available.Add(GameSource.Ea);
            }
        }
        catch (Exception ex)
        {
            Log.Error("EA app scan failed", ex);
            messages.Add("EA app games couldn’t be read.");
        }

        try
        {
            if (BattleNetScanner.IsAvailable)
            {
                all.AddRange(BattleNetScanner.ScanInstalled());
                available.Add(GameSource.Battlenet);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Battle.net scan failed", ex);
            messages.Add("Battle.net games couldn’t be read.");
        }

        try
        {
            if (RockstarScanner.IsAvailable)
            {
                all.AddRange(RockstarScanner.ScanInstalled());
                available.Add(GameSource.Rockstar);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Rockstar Games scan failed", ex);
            messages.Add("Rockstar Games couldn’t be read.");
        }

        // Messages keep the order the stores were scanned in and are each passed through Loc.T.
        return new ScanResult(all, available, messages.Select(Loc.T).ToList());
    }
}
