using System.Windows.Media;

namespace Melrizo.Core;

/// <summary>Colour conversions for accents and generated cover art.</summary>
public static partial class ColorMath
{
    /// <summary>Accepts #RRGGBB or #RGB (the # optional), trimmed, in any case.</summary>
    public static bool TryParseHex(string? text, out Color color)
    {
        color = default;
        if (!TryParseRgb(text, out int rgb)) return false;
        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }

    /// <summary>#RRGGBB in upper case, without alpha.</summary>
    public static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>An opaque colour from hue (0–360), saturation and value (0–1).</summary>
    public static Color FromHsv(double hue, double saturation, double value)
    {
        double c = value * saturation;
        double h = ((hue % 360) + 360) % 360 / 60;
        double x = c * (1 - Math.Abs(h % 2 - 1));
        var (r, g, b) = (int)h switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x),
            3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x)
        };
        double m = value - c;
        static byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
        return Color.FromRgb(B(r + m), B(g + m), B(b + m));
    }
}
