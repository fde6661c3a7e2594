/*
 * Formats a save's time and size as short, localized text for the player.
 */
using System;
using System.Globalization;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>What a save looks like to the player: when, and how big.</summary>
public static class SaveSyncText
{
    public static string When(DateTime utc)
    {
        // DateTime.MinValue means no save. Other dates show Today, Yesterday or a "d MMM" day,
        // plus the local time.
        if (utc == DateTime.MinValue) return Loc.T("No save yet");
        var local = utc.ToLocalTime();
        var day = local.Date == DateTime.Today ? Loc.T("Today")
            : local.Date == DateTime.Today.AddDays(-1) ? Loc.T("Yesterday")
            : local.ToString("d MMM", CultureInfo.CurrentCulture);
        return Loc.F("{0} at {1}", day, local.ToString("t", CultureInfo.CurrentCulture));
    }

    public static string Size(Services.SaveSync.SaveSnapshot snapshot)
    {
        if (snapshot.IsEmpty) return Loc.T("Nothing saved on this PC");
        double bytes = snapshot.TotalBytes;
        // 1,572,864 bytes gives "1.5 MB". 300 bytes rounds to 0 KB and is raised to "1 KB".
        var size = bytes >= 1024.0 * 1024
            ? (bytes / (1024.0 * 1024)).ToString("0.#", CultureInfo.CurrentCulture) + " MB"
            : Math.Max(1, Math.Round(bytes / 1024)).ToString("0", CultureInfo.CurrentCulture) + " KB";
        return Loc.Count(snapshot.Files.Count, "{0} file", "{0} files") + " · " + size;
    }
}
