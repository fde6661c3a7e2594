/*
 * Immutable snapshot of a paired PC: id, name, online flag and optional last-seen UTC time.
 */
using System;

namespace Melrizo.Services.SaveSync;

public sealed record PairedPcStatus(
    string Id,
    string Name,
    bool IsOnline,
    DateTime? LastSeenUtc);
