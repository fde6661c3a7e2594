namespace Melrizo.Services;

/// <summary>
/// How a launch went. <paramref name="Cancelled"/> marks a start the person stopped themselves
/// (they declined Windows' elevation prompt), so it is not shown as a failure; Error is null then.
/// </summary>
public sealed record LaunchResult(bool Success, string? Error = null, bool Cancelled = false);
