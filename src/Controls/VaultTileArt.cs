/*
 * Turns a platform profile plus optional cover art or a title into a frozen tile image on a fixed
 * 160 by 144 canvas. An image from VaultStudio.Draw, when it returns one, is used as is. Otherwise
 * a per-platform Template is looked up in a static cache keyed by profile.Key, or built once by
 * Build. Draw then layers the template shell, the art or title clipped to the label, a gloss for
 * discs, and a mark strip holding a logo or text. Finally it freezes the result and wraps it in a
 * DrawingImage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Melrizo.Services;

namespace Melrizo.Controls;

/// <summary>
/// Renders a Media Vault disc/cartridge tile into a frozen ImageSource. The shell geometry
/// of each platform is built once and cached by platform key.
/// </summary>
internal static class VaultTileArt
{
    /// <summary>
    /// Returns a frozen DrawingImage from the shared template; only the art, title and logo vary
    /// from call to call.
    /// </summary>
    public static ImageSource Draw(VaultPlatform profile, ImageSource? art, string title, bool customCover)
    {
        // A non-null image from VaultStudio takes precedence, and none of the template work below
        // runs.
        if (VaultStudio.Draw(profile, art, title, customCover) is { } studio)
        {
            return studio;
        }

        // The cache key is profile.Key, not Media, because Body picks colours by key (switch2,
        // famicom), so two keys with the same medium need separate templates.
        var template = Templates.TryGetValue(profile.Key, out var cached)
            ? cached
            : Templates[profile.Key] = Build(profile);
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            dc.DrawDrawing(template.Shell);
            dc.PushClip(template.LabelClip);
            if (art is not null)
            {
                // Discs paint over the whole label bounds so the art fills the ring, while
                // cartridges paint only into the first artwork area below the mark strip.
                VaultPrint.Paint(dc, art, template.Optical ? template.Label : template.ArtworkAreas[0], template.Optical);
            }
            else
            {
                // With no art, the title is inset 6 from the label's left edge and 12 narrower
                // overall.
                var textOrigin = new Point(template.Label.X + 6, template.Label.Y + 9);
                // The font size is 10% of the label height with a floor of 7, so a 61-radius disc
                // label 114.68 high gives about 11.5.
                DrawText(dc, title, Math.Max(7, template.Label.Height * 0.1), textOrigin, template.Label.Width - 12, Brushes.White);
            }

            if (template.Optical)
            {
                // Still inside the label clip, so the faint gloss and the ring around the 10 by 9
                // hub stay on the disc face.
                dc.DrawGeometry(new LinearGradientBrush(Color.FromArgb(40, 0xe8, 0xf9, 0xff), Colors.Transparent, 110),
                    null, template.LabelClip);
                dc.DrawEllipse(null, new Pen(Fill("#ABB6C7"), 2), new Point(80, 66), 13, 12);
            }

            // Ends the label clip so the mark strip below can extend past the label edge.
            dc.Pop();

            var mark = template.Mark;
            // The mark background is drawn first so that a logo or fallback text sits on top of
            // it.
            dc.DrawRoundedRectangle(Fill("#E4171F30"), null, mark, 3, 3);
            if (VaultLogos.Get(profile.Key) is { } logo)
            {
                dc.DrawImage(logo, VaultArtwork.Fit(logo, new Rect(mark.X + 4, mark.Y + 2, mark.Width - 8, mark.Height - 4)));
            }
            else
            {
                DrawText(dc, profile.Mark, 7, new Point(mark.X + 4, mark.Y + 2), mark.Width - 8, Brushes.White);
            }
        }

        // Freezing makes the drawing and the image read-only, so WPF can share them across threads
        // without copying.
        if (drawing.CanFreeze)
        {
            drawing.Freeze();
        }

        var image = new DrawingImage(drawing);
        if (image.CanFreeze)
        {
            image.Freeze();
        }

        return image;
    }

    private static Template Build(VaultPlatform profile)
    {
        var shell = new DrawingGroup();
        // Only Disc, MiniDisc and Umd take the round path; every other medium, including Pc and
        // Cartridge, gets a cartridge body.
        var isDisc = profile.Media is VaultMediaKind.Disc or VaultMediaKind.MiniDisc or VaultMediaKind.Umd;
        Rect label;
        Rect mark;
        Geometry labelClip;
        using (var dc = shell.Open())
        {
            // A transparent full-canvas rectangle fixes the drawing bounds at 160 by 144, so every
            // tile has the same size whatever the shell covers.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 160, 144));
            dc.DrawEllipse(Fill("#61000000"), null, new Point(81, 132), 55, 5);
            if (isDisc)
            {
                // Horizontal radius is 47 for MiniDisc, 46 for Umd and 61 otherwise; the vertical
                // radius is 0.94 of it, so 61 gives 57.34.
                var outerX = profile.Media == VaultMediaKind.MiniDisc ? 47 :
                    profile.Media == VaultMediaKind.Umd ? 46 : 61;
                var outerY = outerX * .94;
                var outer = new EllipseGeometry(new Point(80, 66), outerX, outerY);
                var hub = new EllipseGeometry(new Point(80, 66), 10, 9);
                // The label area is a ring: the outer ellipse with the hub cut out.
                labelClip = new CombinedGeometry(GeometryCombineMode.Exclude, outer, hub);
                if (profile.Media == VaultMediaKind.Umd)
                {
                    dc.DrawRoundedRectangle(new LinearGradientBrush(VaultMeshes.ColorOf("#E3E8EC"), VaultMeshes.ColorOf("#828D9B"), 108), null,
                        new Rect(25, 12, 110, 109), 37, 37);
                }

                // A ring one unit larger and shifted 3 right and 4 down shows as a rim beyond the
                // label's lower right edge.
                dc.DrawGeometry(new LinearGradientBrush(VaultMeshes.ColorOf("#C5D6EB"), VaultMeshes.ColorOf("#3E506B"), 110), null,
                    new CombinedGeometry(GeometryCombineMode.Exclude,
                        new EllipseGeometry(new Point(83, 70), outerX + 1, outerY + 1), hub));
                dc.DrawGeometry(Fill("#23354A"), new Pen(Fill("#BCC7D8"), 1), labelClip);
                // For a 61-radius disc the label is the outer bounds, about (19, 8.66, 122,
                // 114.68).
                label = outer.Bounds;
                // The mark is centred at x 80 and sits below the hub: 66 + 57.34 × 0.56 puts its
                // top at about 98.1.
                mark = new Rect(53, 66 + (outerY * .56), 54, 13);
            }
            else
            {
                var body = Body(profile);
                // Drawing the body offset by (4, 5) in a dark fill first makes a drop shadow.
                dc.PushTransform(new TranslateTransform(4, 5));
                dc.DrawGeometry(Fill("#141A25"), null, body.Geometry);
                dc.Pop();
                dc.DrawGeometry(new LinearGradientBrush(VaultMeshes.ColorOf(body.Dark), VaultMeshes.ColorOf(body.Main), 112),
                    new Pen(Fill("#58697F"), .85), body.Geometry);
                // NES, SNES and N64 labels are inset 15 on each side; all others are inset 8.
                var side = profile.Media is VaultMediaKind.Nes or VaultMediaKind.Snes or
                    VaultMediaKind.N64 ? 15 : 8;
                // Body geometry uses absolute canvas coordinates, so Width and Height must match
                // it. For SNES, 130 by 78 gives x 15 and y 33, the same as its path.
                var y = (144 - body.Height) / 2;
                var x = (160 - body.Width) / 2;
                // Label height: body height minus 25, and 10 less for SNES and N64; for SNES, 78 −
                // 25 − 10 = 43.
                var bottom = body.Height - 25;
                if (profile.Media is VaultMediaKind.Snes or VaultMediaKind.N64)
                {
                    bottom -= 10;
                }

                // For SNES this gives the label (30, 49, 100, 43).
                label = new Rect(x + side, y + 16, body.Width - (2 * side), bottom);
                if (profile.Media == VaultMediaKind.Nes)
                {
                    // NES moves the label right to x + 34, leaving a left strip for the grooves
                    // drawn below.
                    label = new Rect(x + 34, y + 14, body.Width - 47, body.Height - 27);
                }

                if (profile.Media is VaultMediaKind.HuCard or VaultMediaKind.Lynx)
                {
                    // HuCard and Lynx push the label down to y + 32 so that ten 2.5-wide contact
                    // bars, spaced 5 apart, fit above it.
                    label = new Rect(x + 7, y + 32, body.Width - 14, body.Height - 40);
                    for (var i = 0; i < 10; i++)
                    {
                        dc.DrawRectangle(Fill("#B4A36E"), null, new Rect(x + 11 + (i * 5), y + 8, 2.5, 11));
                    }
                }

                labelClip = new RectangleGeometry(label, 3, 3);
                dc.DrawGeometry(Fill("#222C40"), new Pen(Fill("#4C5B70"), 1), labelClip);
                // The mark is a 14-high strip across the top of the label, inset by 1 unit.
                mark = new Rect(label.Left + 1, label.Top + 1, label.Width - 2, 14);
                if (profile.Media is VaultMediaKind.Gb or VaultMediaKind.Gbc or VaultMediaKind.Nes or VaultMediaKind.Snes)
                {
                    for (var i = 0; i < 3; i++)
                    {
                        // NES grooves are spaced 13 apart in the left strip from y + 18; the
                        // others are 2.5 apart near the top edge and span the body minus 7 on each
                        // side.
                        var ry = profile.Media == VaultMediaKind.Nes ? y + 18 + (i * 13) : y + 5 + (i * 2.5);
                        dc.DrawLine(new Pen(Fill("#5D26303E"), 1), new Point(x + 7, ry),
                            new Point(profile.Media == VaultMediaKind.Nes ? x + 26 : x + body.Width - 7, ry));
                    }
                }
            }
        }

        // Shell and clip are cached and reused by every Draw, so they are frozen once here.
        shell.Freeze();
        labelClip.Freeze();
        // A cartridge has one area below the mark; the SNES label (30, 49, 100, 43) with the mark
        // bottom at 64 gives (32, 65, 96, 25).
        var artworkAreas = isDisc ? VaultArtwork.DiscAreas(label) :
            new[] { new Rect(label.Left + 2, mark.Bottom + 1, label.Width - 4, label.Bottom - mark.Bottom - 3) };
        return new Template(shell, label, labelClip, mark, artworkAreas, isDisc);
    }

    /// <summary>
    /// Returns the outline, its dark and main gradient colours, and the size Build uses to centre
    /// the label; media without their own case use a 106 by 107 rounded box.
    /// </summary>
    private static (Geometry Geometry, string Main, string Dark, int Width, int Height) Body(VaultPlatform p)
    {
        return p.Media switch
        {
            VaultMediaKind.SwitchCard => (Geometry.Parse("M44,15 H116 V116 L105,129 H44 Z"), p.Key == "switch2" ? "#7E2033" : "#202832",
                p.Key == "switch2" ? "#CF5265" : "#4C5866", 72, 114),
            VaultMediaKind.DsCard => (Geometry.Parse("M32,26 H128 V110 L119,118 H32 Z"), "#2F3747", "#576779", 96, 92),
            VaultMediaKind.ThreeDsCard => (Geometry.Parse("M31,26 H131 V43 H123 V118 H31 Z"), "#707986", "#D5DCE5", 98, 92),
            VaultMediaKind.VitaCard => (Rounded(70, 103, 8), "#202832", "#546478", 70, 103),
            VaultMediaKind.Nes => (Rounded(98, 117, 3), "#707886", "#B3BDC9", 98, 117),
            VaultMediaKind.Snes => (Geometry.Parse("M15,42 H23 V33 H137 V42 H145 V111 H15 Z"), p.Key == "famicom" ? "#852C3B" : "#676E80",
                p.Key == "famicom" ? "#BF6975" : "#AFBAD0", 130, 78),
            VaultMediaKind.N64 => (Geometry.Parse("M14,110 V58 Q80,17 146,58 V110 Z"), "#656D79", "#B0BBCB", 130, 76),
            VaultMediaKind.Genesis => (Rounded(126, 75, 12), "#20242F", "#4B586C", 126, 75),
            VaultMediaKind.Gb => (Rounded(88, 110, 6), "#737B87", "#B8C4D2", 88, 110),
            VaultMediaKind.Gbc => (Rounded(88, 110, 9), "#594775", "#9A83BF", 88, 110),
            VaultMediaKind.Gba => (Geometry.Parse("M14,39 H146 V53 H140 V105 H20 V53 H14 Z"), "#443E64", "#8274A6", 132, 66),
            VaultMediaKind.HuCard => (Rounded(81, 109, 3), "#7D7A72", "#CCD0C5", 81, 109),
            VaultMediaKind.Lynx => (Rounded(81, 109, 4), "#2C303B", "#535E70", 81, 109),
            _ => (Rounded(106, 107, 6), "#283142", "#5D6880", 106, 107),
        };
    }

    private static Geometry Rounded(int w, int h, double radius)
    {
        // Dividing by 2.0 keeps half units, so odd leftovers still centre exactly; a 70-wide card
        // starts at x 45.
        return new RectangleGeometry(new Rect((160 - w) / 2.0, (144 - h) / 2.0, w, h), radius, radius);
    }

    private static SolidColorBrush Fill(string hex)
    {
        return new SolidColorBrush(VaultMeshes.ColorOf(hex));
    }

    private static void DrawText(DrawingContext dc, string value, double size, Point at, double width, Brush brush)
    {
        // Wraps at the given width, stops at two lines and ends overflow with an ellipsis, at one
        // pixel per DIP.
        var text = new FormattedText(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, 1)
        {
            MaxTextWidth = width,
            MaxLineCount = 2,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        dc.DrawText(text, at);
    }

    /// <summary>
    /// Shared by every Draw call; an entry is added on the first request for a key and never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, Template> Templates = new(StringComparer.Ordinal);

    /// <summary>
    /// Optical is true for disc templates, which chooses the full-label art area and the gloss in
    /// Draw.
    /// </summary>
    private sealed record Template(Drawing Shell, Rect Label, Geometry LabelClip, Rect Mark, Rect[] ArtworkAreas, bool Optical);
}
