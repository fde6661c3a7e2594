namespace Melrizo.Services.Stores;

/// <summary>A Steam account that has played on this computer.</summary>
public sealed record SteamAccount(string SteamId, string PersonaName, string Source);
