using System;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Melrizo.Services;

/// <summary>
/// What this machine is: the firmware's manufacturer and model, the name to show
/// for it, and whether it's a known handheld.
/// </summary>
public sealed record DeviceProfile(string Manufacturer, string Model, string DisplayName, bool IsHandheld)
{
    // Matched as substrings of the manufacturer, model and family; the first hit
    // wins, so a more specific key comes before a shorter one it contains.
    private static readonly (string Key, string Name)[] KnownHandhelds =
    {
        ("RC73XA", "ROG Xbox Ally X"),
        ("RC73YA", "ROG Xbox Ally"),
        ("Xbox Ally X", "ROG Xbox Ally X"),
        ("Xbox Ally", "ROG Xbox Ally"),
        ("RC72LA", "ROG Ally X"),
        ("RC71L", "ROG Ally"),
        ("83E1", "Lenovo Legion Go"),
        ("Legion Go", "Lenovo Legion Go"),
        ("Claw", "MSI Claw"),
        ("Jupiter", "Steam Deck"),
        ("Galileo", "Steam Deck"),
        ("AYANEO", "AYANEO"),
        ("ONEXPLAYER", "ONEXPLAYER"),
    };

    /// <summary>The kind of machine: "Ally" for a ROG Xbox Ally, "Handheld" for any
    /// other known handheld, otherwise "Laptop" with a battery and "Desktop" without.</summary>
    public string Kind => !IsHandheld
        ? (PowerInfo.Read().HasBattery ? "Laptop" : "Desktop")
        : DisplayName.StartsWith("ROG Xbox Ally", StringComparison.OrdinalIgnoreCase) ? "Ally" : "Handheld";

    /// <summary>The handheld is a ROG Xbox Ally X (see <see cref="MatchesRogXboxAllyX"/>).</summary>
    public bool IsRogXboxAllyX { get; init; }

    /// <summary>
    /// Whether the firmware strings name a ROG Xbox Ally X: the board ID in the
    /// model or family, or an ASUS model named "Xbox Ally X" with a Z2 Extreme
    /// processor. A digit right after "Ally X" names some other model.
    /// </summary>
    public static bool MatchesRogXboxAllyX(string manufacturer, string model, string family, string processor)
    {
        // The manufacturer is left out, so the checks below on the board ID and the trailing digit
        // look only at model and family.
        var text = $"{model} {family}";
        // This runs first, so "Ally X2" is rejected even when the board ID or the product name
        // also appears.
        if (Regex.IsMatch(text, @"Ally\s*X\s*\d", RegexOptions.IgnoreCase))
            return false;

        // The board ID on its own.
        if (Regex.IsMatch(text, @"(?<![A-Z0-9])RC73XA", RegexOptions.IgnoreCase))
            return true;

        // The product name counts only together with the processor it ships with.
        if ((manufacturer ?? "").Contains("ASUS", StringComparison.OrdinalIgnoreCase)
            && Regex.IsMatch(model ?? "", @"Xbox\s+Ally\s+X(?![A-Z0-9])", RegexOptions.IgnoreCase))
            return (processor ?? "").Contains("Z2 Extreme", StringComparison.OrdinalIgnoreCase);

        return false;
    }

    /// <summary>
    /// Detects the handheld this PC is, from the firmware's own identity
    /// strings (SMBIOS via the registry — no WMI service). Anything that isn't
    /// a known handheld is named by its manufacturer and model, leaving out
    /// firmware filler values.
    /// </summary>
    public static DeviceProfile Detect()
    {
        // A missing value reads as empty, so the steps below never see null.
        var manufacturer = ReadBios("SystemManufacturer");
        var model = ReadBios("SystemProductName");
        var family = ReadBios("SystemFamily");
        var text = $"{manufacturer} {model} {family}";
        // This is worked out for every machine, but it is kept only on a handheld profile; any
        // other profile has false.
        bool isAllyX = MatchesRogXboxAllyX(manufacturer, model, family, ReadProcessorName());
        foreach (var (key, name) in KnownHandhelds)
        {
            // The table is searched over the joined text, so a key in any of the three strings
            // counts; model "RC71L" gives "ROG Ally".
            if (text.Contains(key, StringComparison.OrdinalIgnoreCase))
                return new DeviceProfile(manufacturer, model, name, IsHandheld: true) { IsRogXboxAllyX = isAllyX };
        }
        // Filler is compared lowercased; "ASUSTeK" with "To Be Filled By O.E.M." gives "ASUSTeK",
        // and two filler values give "Windows PC".
        var parts = new[] { manufacturer, model }
            .Where(p => p.Length > 0 && Array.IndexOf(Placeholders, p.ToLowerInvariant()) < 0)
            .ToList();
        return new DeviceProfile(manufacturer, model,
            parts.Count == 0 ? Loc.T("Windows PC") : string.Join(' ', parts),
            IsHandheld: false);
    }

    // Firmware filler values that are never a real name.
    private static readonly string[] Placeholders =
        { "system product name", "to be filled by o.e.m.", "default string", "system manufacturer", "not applicable" };

    /// <summary>The processor's name as the registry reports it, or empty.</summary>
    private static string ReadProcessorName()
    {
        try
        {
            // Only the first processor's entry is read; a missing key or value gives null, which
            // becomes empty.
            return (Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString", null) as string)?.Trim() ?? "";
        }
        catch
        {
            // Any failure to read gives empty, so detection goes on with one less detail.
            return "";
        }
    }

    private static string ReadBios(string name)
    {
        try
        {
            // A value that isn't a string reads as empty, like a missing one.
            return (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", name, null) as string)?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
