namespace Melrizo.Core.Net;

/// <summary>Pauses between attempts of one HTTP request.</summary>
public static class HttpRetry
{
    /// <summary>Waits a little longer after each failed attempt (0 → 1 s, 1 → 2 s, …).</summary>
    public static Task ShortPauseAsync(int attempt, CancellationToken ct) =>
        Task.Delay(TimeSpan.FromSeconds(Math.Min(1 << Math.Max(0, attempt), 8)), ct);
}
