using Melrizo.Core;

namespace Melrizo.Services.Stores;

/// <summary>
/// The GOG side of the owned-library sync. GogAccount already answers with games (it asks GOG
/// about each product and drops DLC, demos and films), so there is nothing left to look up.
/// </summary>
public static class GogStoreDetector
{
    /// <summary>
    /// The games GOG named that weren't in the library yet; Count, every id the account owns,
    /// only goes to the log.
    /// </summary>
    public static IReadOnlyList<DetectedGame> ToDetected((IReadOnlyList<DetectedGame> Found, int Count) owned)
    {
        Log.Info($"GOG library: {owned.Count} owned ids, {owned.Found.Count} new games looked up");
        return owned.Found;
    }

    /// <summary>The number the "It covers {0} games" note shows: the sync's games now in the library.</summary>
    public static int GameCount(int games) => games;
}
