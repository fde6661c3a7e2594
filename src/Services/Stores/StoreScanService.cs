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

    /// <summary>
    /// Every game the Steam account owns, and how many of the games Steam has installed here are
    /// among them. Problem is set when the list couldn't be had (or linked nothing); it is already
    /// translated, and a composite format whose {0} takes the caller's note. Network failures are
    /// left to the caller.
    /// </summary>
    public async Task<SteamOwnedSync> SyncOwnedAsync(AppSettings settings, CancellationToken ct)
    {
        var steam = SteamLocator.FindSteamPath(settings.SteamPath);
        var installed = steam is null ? [] : SteamScanner.ScanInstalled(steam);
        SteamOwnedSync Problem(string message) =>
            new([], 0, installed.Count, Loc.T(message).Replace("{", "{{").Replace("}", "}}"));

        var account = SteamLocator.FindAccount(steam, string.IsNullOrWhiteSpace(settings.SteamId) ? null : settings.SteamId, out _);
        if (account is null)
            return Problem("Melrizo couldn’t find your Steam account on this PC. Open Steam and sign in, or enter your SteamID in Settings > Game libraries.");
        var key = SecretProtector.TryUnprotect(settings.SteamApiKeyProtected);
        if (string.IsNullOrWhiteSpace(key))
            return Problem("Add your Steam Web API key in Settings first.");

        SteamOwnedResult owned;
        try { owned = await SteamWebApi.GetOwnedGamesAsync(key, account.SteamId, ct); }
        catch (HttpRequestException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            return Problem("Steam rejected the API key. Check that it’s correct.");
        }
        if (owned.ProfileHidden || owned.Games.Count == 0)
            return Problem("Steam returned no games. Set “Game details” to Public in Steam’s privacy settings, then try again.");

        var ownedIds = owned.Games.Select(g => g.SourceId).ToHashSet(StringComparer.Ordinal);
        var linked = installed.Count(g => ownedIds.Contains(g.SourceId));
        Log.Info($"Steam library: {owned.Games.Count} owned, {linked} of {installed.Count} installed games among them");
        // Installed games Steam doesn't list for the account (shared from family, say) are linked later; the note says so.
        return new SteamOwnedSync(owned.Games, linked, installed.Count, linked == 0 && installed.Count > 0 ? "{0}" : null);
    }
}

/// <summary>
/// What a Steam library sync found: the owned games, and how many of the InstalledTotal games
/// installed here are among them.
/// </summary>
public sealed record SteamOwnedSync(IReadOnlyList<DetectedGame> Games, int LinkedInstalled, int InstalledTotal, string? Problem);
