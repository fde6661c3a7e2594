using System.Text.RegularExpressions;

namespace Melrizo.Services.Stores;

/// <summary>SteamID64 handling. Profile links and account IDs are turned into the 64-bit form.</summary>
public static class SteamIds
{
    /// <summary>
    /// Example: account ID 1 gives 76561197960265729.
    /// </summary>
    private const ulong Base = 76561197960265728;  // the SteamID64 of account ID 0 for an individual account

    private static readonly Regex ProfileUrl = new(@"steamcommunity\.com/profiles/(\d{17})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Accepts a SteamID64, a profile link, or an account ID, and gives back a SteamID64.</summary>
    public static bool TryNormalize(string input, out string steamId64)
    {
        steamId64 = "";
        var text = (input ?? "").Trim();
        if (text.Length == 0) return false;

        var link = ProfileUrl.Match(text);
        // A profile link is cut down to its 17 digits, which must then pass the same range check
        // as a bare SteamID64.
        if (link.Success) text = link.Groups[1].Value;

        if (IsSteamId64(text)) { steamId64 = text; return true; }

        // An account ID. It fits in 32 bits, so it has at most ten digits.
        if (text.Length <= 10 && text.All(char.IsAsciiDigit) && uint.TryParse(text, out var accountId) && accountId != 0)
        {
            steamId64 = FromAccountId(accountId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only Base+1 through Base+uint.MaxValue, so account ID 0 and anything past 32 bits
    /// are refused.
    /// </summary>
    public static bool IsSteamId64(string s) =>
        s is { Length: 17 } && s.All(char.IsAsciiDigit) && ulong.TryParse(s, out var n) && n > Base && n - Base <= uint.MaxValue;

    /// <summary>
    /// Invariant culture keeps the output plain ASCII digits whatever the user's locale.
    /// </summary>
    public static string FromAccountId(uint accountId) => (Base + accountId).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
