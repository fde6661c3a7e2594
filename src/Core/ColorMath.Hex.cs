using System.Globalization;

namespace Melrizo.Core;

/// <summary>
/// The hex rule of ColorMath without WPF's Color, so rules that only judge a colour (accent
/// validation) run where WPF doesn't.
/// </summary>
public static partial class ColorMath
{
    /// <summary>Accepts #RRGGBB or #RGB (the # optional), trimmed, in any case; gives 0xRRGGBB.</summary>
    public static bool TryParseRgb(string? text, out int rgb)
    {
        rgb = 0;
        var hex = (text ?? "").Trim().TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
        return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
    }
}
