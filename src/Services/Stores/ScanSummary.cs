/*
 * Result records for store scans: detected Steam games with a profile-hidden flag, and added,
 * updated and no-longer-installed counts.
 */
using System.Collections.Generic;

namespace Melrizo.Services.Stores;

public sealed record SteamOwnedResult(IReadOnlyList<DetectedGame> Games, bool ProfileHidden);

public sealed record ScanSummary(int Added, int Updated, int NoLongerInstalled);
