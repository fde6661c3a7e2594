/*
 * Offers the explanation while the stored seen version is below Version, and shows it only when
 * input is not blocked, nothing is resting and no game runs.
 */
namespace Melrizo.Services;

/// First-play explanation for a new Vault.
public static class VaultIntroduction
{
    public const int Version = 1;

    public static bool ShouldOffer(int seenVersion) => seenVersion < Version;

    public static bool CanShow(int seenVersion, bool inputBlocked,
                               bool resting, bool gameRunning)
        => ShouldOffer(seenVersion) && !inputBlocked && !resting && !gameRunning;
}
