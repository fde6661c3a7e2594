namespace Melrizo.Services.Stores;

/// <summary>An Epic account session: its tokens, account id and display name.</summary>
public sealed record EpicSession(
    string AccessToken,
    string RefreshToken,
    string AccountId,
    string DisplayName);
