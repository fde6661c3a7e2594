/*
 * Scales an image uniformly into each of several candidate rectangles and draws it only in the
 * candidate that gives the largest placed area. DiscAreas supplies three such candidates as fixed
 * proportions of a face rectangle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Melrizo.Controls;

internal static class VaultArtwork
{
    public static Rect Fit(ImageSource image, Rect box)
    {
        // Scales by the tighter axis, then centres the result. A 200x100 image in a 100x100 box
        // scales by 0.5 to 100x50, offset 25 down.
        var ratio = Math.Min(box.Width / image.Width, box.Height / image.Height);
        var width = image.Width * ratio;
        var height = image.Height * ratio;
        return new(box.X + (box.Width - width) / 2, box.Y + (box.Height - height) / 2, width, height);
    }

    public static void Draw(DrawingContext dc, ImageSource image, IReadOnlyList<Rect> areas)
    {
        // Zero, negative, NaN or infinite image sizes draw nothing.
        if (!(image.Width > 0) || !(image.Height > 0) || !double.IsFinite(image.Width) || !double.IsFinite(image.Height)) return;
        var best = Rect.Empty;
        var bestArea = 0.0;
        foreach (var area in areas)
        {
            var placed = Fit(image, area);
            var placedArea = placed.Width * placed.Height;
            // The strict comparison keeps the first of equally large placements. With no areas,
            // best stays empty and nothing is drawn.
            if (placedArea <= bestArea) continue;
            best = placed;
            bestArea = placedArea;
        }
        if (!best.IsEmpty) dc.DrawImage(image, best);
    }

    /// <summary>
    /// The first area is centred horizontally (0.25 + 0.50 / 2 = 0.5), and the other two mirror
    /// each other, since 0.659 + 0.236 = 1 - 0.105.
    /// </summary>
    public static Rect[] DiscAreas(Rect face) => [
        Relative(face, .25, .108, .50, .234),
        Relative(face, .659, .215, .236, .540),
        Relative(face, .105, .215, .236, .540)
    ];

    private static Rect Relative(Rect rect, double x, double y, double width, double height)
        => new(rect.X + rect.Width * x, rect.Y + rect.Height * y, rect.Width * width, rect.Height * height);
}
