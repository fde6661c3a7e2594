using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// Whether to offer the setup wizard (a new install), the shorter "improve your experience"
/// card (an install missing a connection), or nothing. Each is offered once: MainViewModel sets
/// SetupVersion when it offers one, or when there is nothing to offer.
/// </summary>
public static class SetupAssistant
{
    /// <summary>Raising this offers the assistant again to installs that saw an earlier one.</summary>
    private const int Version = 1;

    public static SetupOffer Decide(AppSettings settings)
    {
        if (settings.SetupVersion >= Version) return SetupOffer.None;
        if (settings.IsNewInstall) return SetupOffer.Full;
        bool allConnected = SteamConnected(settings) && EpicConnected(settings)
                            && GogConnected(settings) && ArtworkConnected(settings);
        return allConnected ? SetupOffer.None : SetupOffer.Improve;
    }

    /// <summary>Shown only while input is free, not resting and no game runs, as the Vault introduction.</summary>
    public static bool CanShow(bool inputBlocked, bool resting, bool gameRunning) =>
        !inputBlocked && !resting && !gameRunning;

    public static bool SteamConnected(AppSettings s) => !string.IsNullOrEmpty(s.SteamApiKeyProtected);
    public static bool EpicConnected(AppSettings s) => !string.IsNullOrEmpty(s.EpicRefreshTokenProtected);
    public static bool GogConnected(AppSettings s) => !string.IsNullOrEmpty(s.GogRefreshTokenProtected);
    public static bool ArtworkConnected(AppSettings s) => !string.IsNullOrEmpty(s.SteamGridDbKeyProtected);
}
