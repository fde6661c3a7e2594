using System;
using System.Collections.Generic;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.SaveSync;

/// <summary>A game's saves as offered from another PC, next to the local snapshot.</summary>
public sealed record SaveOffer(
    Game Game,
    string Key,
    string? PcId,
    string PcName,
    SaveSnapshot? Remote,
    SaveSnapshot Local,
    IReadOnlyList<string> Patterns,
    SaveOfferKind Kind);

/// <summary>
/// One backup of a game's saves: its folder, key, title, creation time, reason and file count.
/// </summary>
public sealed record SaveBackup(
    string Folder,
    string Key,
    string Title,
    DateTime CreatedUtc,
    string Reason,
    int FileCount);
