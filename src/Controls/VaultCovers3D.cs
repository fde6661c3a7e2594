/*
 * Builds the WPF 3D meshes and painted surfaces for cover and media previews. VaultMeshes turns
 * colours into frozen materials and creates quads, boxes, extruded outlines and flat ring discs.
 * Its mesh builders share AddFace, which appends to an existing mesh so several faces can live in
 * one geometry. Transform wraps a model in a scale, rotate and translate group. Label composes a
 * 2D face in painter order (background, artwork through VaultPrint.Paint, a coloured strip with a
 * logo or text, then a sheen) and returns it as a frozen DrawingBrush. VaultPrint holds the 2D
 * helpers Label calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melrizo.Controls;

static class VaultMeshes
{
    /// <summary>
    /// The converter returns object, hence the cast; a string it cannot parse makes the call throw.
    /// </summary>
    public static System.Windows.Media.Color ColorOf(string hex)
    {
        return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
    }

    public static System.Windows.Media.Media3D.Material Material(string hex)
    {
        return Material(ColorOf(hex));
    }

    /// <summary>
    /// Both brush and material are frozen, so they become immutable and one material can be reused
    /// on many models; each call still makes a new pair.
    /// </summary>
    public static System.Windows.Media.Media3D.Material Material(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        var material = new System.Windows.Media.Media3D.DiffuseMaterial(brush);
        material.Freeze();
        return material;
    }

    /// <summary>
    /// Freezes the mesh when it can be frozen, so callers must finish adding to it first.
    /// BackMaterial uses the same material, so a face shows from either side whatever its winding.
    /// </summary>
    public static System.Windows.Media.Media3D.GeometryModel3D Mesh(System.Windows.Media.Media3D.MeshGeometry3D mesh, System.Windows.Media.Media3D.Material material)
    {
        if (mesh.CanFreeze)
            mesh.Freeze();
        return new System.Windows.Media.Media3D.GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    public static System.Windows.Media.Media3D.GeometryModel3D Quad(System.Windows.Media.Media3D.Point3D a, System.Windows.Media.Media3D.Point3D b, System.Windows.Media.Media3D.Point3D c, System.Windows.Media.Media3D.Point3D d, System.Windows.Media.Media3D.Material material)
    {
        var mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
        AddFace(mesh, a, b, c, d);
        return Mesh(mesh, material);
    }

    /// <summary>
    /// Appends four corners and two triangles (a-b-c, a-c-d) after any existing vertices, so
    /// indices are offset by start. In Box's second call start is 4, giving 4,5,6 and 4,6,7.
    /// Texture coordinates put a at the image's bottom-left and d at its top-left, because WPF
    /// texture Y grows downward.
    /// </summary>
    static void AddFace(System.Windows.Media.Media3D.MeshGeometry3D mesh, System.Windows.Media.Media3D.Point3D a, System.Windows.Media.Media3D.Point3D b, System.Windows.Media.Media3D.Point3D c, System.Windows.Media.Media3D.Point3D d)
    {
        int start = mesh.Positions.Count;
        mesh.Positions.Add(a);
        mesh.Positions.Add(b);
        mesh.Positions.Add(c);
        mesh.Positions.Add(d);
        mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));
        mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
        mesh.TextureCoordinates.Add(new System.Windows.Point(1, 0));
        mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
        mesh.TriangleIndices.Add(start);
        mesh.TriangleIndices.Add(start + 1);
        mesh.TriangleIndices.Add(start + 2);
        mesh.TriangleIndices.Add(start);
        mesh.TriangleIndices.Add(start + 2);
        mesh.TriangleIndices.Add(start + 3);
    }

    /// <summary>
    /// Centres a w×h×d box on (x,y,z). For example, x = 0 and w = 2 give left = -1 and right = 1.
    /// Every face gets its own four vertices, 24 in all, so each face maps the whole texture.
    /// </summary>
    public static System.Windows.Media.Media3D.GeometryModel3D Box(double x, double y, double z,
        double w, double h, double d, System.Windows.Media.Media3D.Material material)
    {
        double left = x - w / 2, right = x + w / 2, bottom = y - h / 2, top = y + h / 2, back = z - d / 2, front = z + d / 2;
        var mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
        AddFace(mesh, new(left, bottom, front), new(right, bottom, front), new(right, top, front), new(left, top, front));
        AddFace(mesh, new(right, bottom, back), new(left, bottom, back), new(left, top, back), new(right, top, back));
        AddFace(mesh, new(left, bottom, back), new(left, bottom, front), new(left, top, front), new(left, top, back));
        AddFace(mesh, new(right, bottom, front), new(right, bottom, back), new(right, top, back), new(right, top, front));
        AddFace(mesh, new(left, top, front), new(right, top, front), new(right, top, back), new(left, top, back));
        AddFace(mesh, new(left, bottom, back), new(right, bottom, back), new(right, bottom, front), new(left, bottom, front));
        return Mesh(mesh, material);
    }

    /// <summary>
    /// Treats outline as a closed polygon in XY and spans z from -depth/2 to +depth/2. The centroid
    /// is the plain average of the points, so an empty outline throws in Average, and the fans only
    /// cover shapes that every point can see from that average, such as Rounded's output. The front
    /// cap uses face; the back cap and sides use edge.
    /// </summary>
    public static System.Windows.Media.Media3D.Model3DGroup Extrude(System.Windows.Point[] outline, double depth,
        System.Windows.Media.Media3D.Material face, System.Windows.Media.Media3D.Material edge)
    {
        // Front and back are triangle fans around the outline's centroid;
        // each outline segment becomes one side quad.
        var group = new System.Windows.Media.Media3D.Model3DGroup();
        var side = new System.Windows.Media.Media3D.MeshGeometry3D();
        var front = new System.Windows.Media.Media3D.MeshGeometry3D();
        var back = new System.Windows.Media.Media3D.MeshGeometry3D();
        var center = new System.Windows.Point(outline.Average(p => p.X), outline.Average(p => p.Y));
        // Index 0 of each cap is the centre, and outline point i sits at index i + 1.
        front.Positions.Add(new System.Windows.Media.Media3D.Point3D(center.X, center.Y, depth / 2));
        back.Positions.Add(new System.Windows.Media.Media3D.Point3D(center.X, center.Y, -depth / 2));
        foreach (var point in outline)
        {
            front.Positions.Add(new System.Windows.Media.Media3D.Point3D(point.X, point.Y, depth / 2));
            back.Positions.Add(new System.Windows.Media.Media3D.Point3D(point.X, point.Y, -depth / 2));
        }
        for (int i = 0; i < outline.Length; i++)
        {
            // The modulo closes the polygon: with 4 points, i = 3 gives next = 0 and the triangle
            // 0, 4, 1.
            int next = (i + 1) % outline.Length;
            front.TriangleIndices.Add(0);
            front.TriangleIndices.Add(i + 1);
            front.TriangleIndices.Add(next + 1);
            // The back cap lists the same triangle in reverse order so it faces -z.
            back.TriangleIndices.Add(0);
            back.TriangleIndices.Add(next + 1);
            back.TriangleIndices.Add(i + 1);
            var from = outline[i];
            var to = outline[next];
            AddFace(side, new(from.X, from.Y, -depth / 2), new(to.X, to.Y, -depth / 2),
                new(to.X, to.Y, depth / 2), new(from.X, from.Y, depth / 2));
        }

        group.Children.Add(Mesh(side, edge));
        group.Children.Add(Mesh(front, face));
        group.Children.Add(Mesh(back, edge));
        return group;
    }

    /// <summary>
    /// Traces a w×h rounded rectangle centred on the origin, counter-clockwise from the top-right
    /// corner. It gives four 90° arcs of 7 points each in 15° steps, 28 points in all, and
    /// consecutive arcs are joined by straight edges. For w = 100, h = 60 and r = 10, the first
    /// centre is (40,20), its arc runs from (50,20) to (40,30), and the next arc starts at
    /// (-40,30).
    /// </summary>
    public static System.Windows.Point[] Rounded(double w, double h, double r)
    {
        var points = new List<System.Windows.Point>();
        (double x, double y, double start)[] centers =
        {
            (w / 2 - r, h / 2 - r, 0), (-w / 2 + r, h / 2 - r, 90),
            (-w / 2 + r, -h / 2 + r, 180), (w / 2 - r, -h / 2 + r, 270)
        };
        foreach (var c in centers)
            for (int i = 0; i <= 6; i++)
            {
                double a = (c.start + i * 15) * System.Math.PI / 180;
                points.Add(new(c.x + r * System.Math.Cos(a), c.y + r * System.Math.Sin(a)));
            }
        return points.ToArray();
    }

    /// <summary>
    /// Flat ring at height z between hole and radius. The loop takes steps + 1 angle samples, so
    /// the last pair repeats the first position and closes the seam. Vertices alternate inner (2i)
    /// and outer (2i+1). Texture coordinates map the 2·radius square onto 0..1 with Y flipped: for
    /// radius 60, the point (60,0) maps to (1,0.5) and (0,60) maps to (0.5,0).
    /// </summary>
    public static System.Windows.Media.Media3D.GeometryModel3D Disc(double radius, double hole,
        double z, System.Windows.Media.Media3D.Material material)
    {
        var mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
        const int steps = 80;
        for (int i = 0; i <= steps; i++)
        {
            double a = i * 2 * System.Math.PI / steps;
            foreach (var radiusAt in new[] { hole, radius })
            {
                double x = radiusAt * System.Math.Cos(a), y = radiusAt * System.Math.Sin(a);
                mesh.Positions.Add(new(x, y, z));
                mesh.TextureCoordinates.Add(new(0.5 + x / (2 * radius), 0.5 - y / (2 * radius)));
            }
        }
        // Each step joins two inner and two outer vertices into the quad 2i, 2i+1, 2i+3, 2i+2.
        for (int i = 0; i < steps; i++)
            foreach (int tri in new[] { 2 * i, 2 * i + 1, 2 * i + 3, 2 * i, 2 * i + 3, 2 * i + 2 })
                mesh.TriangleIndices.Add(tri);
        return Mesh(mesh, material);
    }

    /// <summary>
    /// Transform3DGroup applies its children in order: scale, then rotations in degrees about X, Y
    /// and Z, then translation. Zero rotations are left out. The model keeps its own transform,
    /// because the new transform sits on a wrapping group.
    /// </summary>
    public static System.Windows.Media.Media3D.Model3DGroup Transform(
        System.Windows.Media.Media3D.Model3D model, double sx, double sy, double sz,
        double rx = 0, double ry = 0, double rz = 0, double x = 0, double y = 0, double z = 0)
    {
        var group = new System.Windows.Media.Media3D.Transform3DGroup();
        group.Children.Add(new System.Windows.Media.Media3D.ScaleTransform3D(sx, sy, sz));
        if (rx != 0) group.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new(1, 0, 0), rx)));
        if (ry != 0) group.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new(0, 1, 0), ry)));
        if (rz != 0) group.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new(0, 0, 1), rz)));
        group.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(x, y, z));
        var result = new System.Windows.Media.Media3D.Model3DGroup { Transform = group };
        result.Children.Add(model);
        return result;
    }

    /// <summary>
    /// disc is set for Disc, Cartridge and Umd media; it puts a 17.5% band at the bottom. Other
    /// media get a top band of 13.5%, or 20% for SwitchCard. For a 400×600 non-disc face, band =
    /// 81, the strip is (0,0,400,81) and the single title area starts at y = 96 with height 495.
    /// </summary>
    public static System.Windows.Media.Brush Label(Melrizo.Services.VaultPlatform profile,
        System.Windows.Media.ImageSource? image, string title, System.Windows.Size size, bool customCover)
    {
        bool disc = profile.Media is Melrizo.Services.VaultMediaKind.Disc or Melrizo.Services.VaultMediaKind.Cartridge
            or Melrizo.Services.VaultMediaKind.Umd;
        var full = new System.Windows.Rect(size);
        bool switchCard = profile.Media == Melrizo.Services.VaultMediaKind.SwitchCard;
        double band = full.Height * (disc ? 0.175 : switchCard ? 0.2 : 0.135);
        bool wideX = profile.Key is "wii" or "x360" or "dreamcast";
        var strip = disc
            ? new System.Windows.Rect(0, full.Height - band, full.Width, band)
            : new System.Windows.Rect(0, 0, full.Width, band);
        // Only areas[0] is read below, and only for the title when there is no image.
        var areas = disc ? VaultArtwork.DiscAreas(full) : new[]
        {
            new System.Windows.Rect(full.Width * 0.04, strip.Bottom + full.Height * 0.025,
                full.Width * 0.92, full.Height * 0.825)
        };
        bool serial = switchCard;
        // For discs the logo box spans 83.7%–93% of the height, inside the strip that starts at
        // 82.5%. Otherwise it is inset within the top strip.
        var logoBox = disc
            ? new System.Windows.Rect(strip.Width * 0.27, full.Height * 0.837, strip.Width * 0.46, full.Height * 0.093)
            : new System.Windows.Rect(strip.Width * 0.05, strip.Height * 0.12, strip.Width * 0.9, strip.Height * 0.72);
        var drawing = new System.Windows.Media.DrawingGroup();
        using (var dc = drawing.Open())
        {
            // The background fills the whole face. This also fixes the drawing's bounds to full,
            // which the brush's Fill stretch relies on.
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(ColorOf("#172034")), null, full);
            if (image is not null)
            {
                // Disc art covers the whole face and the strip is painted over it. Other art
                // starts below the strip, and SwitchCard leaves its bottom 10% for the serial
                // band: at 400×600 the art is (0,120,400,420) and the serial runs from 540 to 600.
                var art = disc ? full : new System.Windows.Rect(0, strip.Bottom, full.Width,
                    full.Height - band - (switchCard ? full.Height * 0.1 : 0));
                VaultPrint.Paint(dc, image, art, disc);
            }
            // Each system wears its own house colour.  The logo drawn over
            // it keeps the licensed white mark against that colour, falling
            // back to the clean monogram if the asset is missing.
            string housing = profile.Key switch
            {
                "switch" or "switch2" => "#D41D29", "ps4" => "#16408D", "xbox" => "#285320",
                "x360" => "#EBF0E9", "wii" or "dreamcast" => "#F0EFEB",
                "wiiu" => "#057AAB", "segacd" => "#304D85",
                _ => "#252830"
            };
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(ColorOf(housing)), null, strip);
            if (serial)
                // The card's exposed edge: a printed serial, as on every
                // official Switch game card.
                VaultPrint.Serial(dc, new System.Windows.Rect(0, full.Height * 0.9, full.Width, full.Height * 0.1));
            // A Switch box carries a wordmark, not an icon: two lines of
            // type instead of the one-colour X.
            var nintendo = switchCard ? VaultLogos.Navigation("switch") : null;
            // If the lookup yields nothing, the else branch draws the generic logo or mark
            // instead.
            if (nintendo is not null)
            {
                dc.DrawImage(nintendo, VaultArtwork.Fit(nintendo,
                    new System.Windows.Rect(strip.Width * 0.17, strip.Height * 0.19, strip.Width * 0.2, strip.Height * 0.62)));
                VaultPrint.Caption(dc, "N I N T E N D O", new(strip.Width * 0.38, 0, strip.Width * 0.48, strip.Height * 0.44),
                    strip.Height * 0.22);
                VaultPrint.Caption(dc, profile.Key == "switch2" ? "SWITCH 2" : "SWITCH",
                    new(strip.Width * 0.36, strip.Height * 0.32, strip.Width * 0.53, strip.Height * 0.64), strip.Height * 0.46);
            }
            else
            {
            // Without a logo asset, profile.Mark is drawn as white text at about half the logo box
            // height.
            var logo = VaultLogos.Get(profile.Key);
            if (logo is not null)
            {
                var box = VaultArtwork.Fit(logo, logoBox);
                // The logo's alpha masks a solid rectangle, so only the logo shape appears, in one
                // colour. The absolute Viewport pins the mask to the same box as the rectangle.
                if (wideX)
                {
                    // Razor-thin against black; on white housings it would
                    // vanish, so the shadow fades them to pewter instead.
                    dc.PushOpacityMask(new System.Windows.Media.ImageBrush(logo)
                    { ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewport = box });
                    dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(
                        ColorOf(profile.Key == "x360" ? "#436633" : "#40434A")), null, box);
                    dc.Pop();
                }
                else dc.DrawImage(logo, box);
            }
            else
                Text(dc, profile.Mark, logoBox.Height * 0.52, logoBox.TopLeft, System.Windows.Media.Colors.White, logoBox.Width);
            }
            // The title is shown only when there is no artwork. It is clipped to the area, with
            // the font size capped at 42 or 10% of the width (36.8 for a 368-wide area).
            if (image is null)
            {
                var area = areas[0];
                dc.PushClip(new System.Windows.Media.RectangleGeometry(area));
                Text(dc, title, System.Math.Min(42, area.Width * 0.1),
                    new(area.X, area.Y + area.Height * 0.2), System.Windows.Media.Colors.White, area.Width);
                dc.Pop();
            }
            // A faint diagonal sheen drawn last over everything; it is stronger on discs (alpha 26
            // against 8).
            var highlight = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new(0, 0), EndPoint = new(1, 0.72),
                GradientStops =
                {
                    new(System.Windows.Media.Color.FromArgb(16, 230, 241, 255), 0),
                    new(System.Windows.Media.Colors.Transparent, .36),
                    new(System.Windows.Media.Color.FromArgb((byte)(disc ? 26 : 8), 222, 234, 255), .64),
                    new(System.Windows.Media.Colors.Transparent, .82)
                }
            };
            dc.DrawRectangle(highlight, null, full);
        }
        drawing.Freeze();
        var brush = new System.Windows.Media.DrawingBrush(drawing) { Stretch = System.Windows.Media.Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Paints text onto a fixed 600×150 canvas, which Fill then stretches onto whatever surface
    /// uses the material. The transparent rectangle makes the drawing's bounds the full canvas
    /// rather than the text's ink, and the clip keeps long text within it.
    /// </summary>
    public static System.Windows.Media.Media3D.Material Caption(string text, bool light = true)
    {
        var drawing = new System.Windows.Media.DrawingGroup();
        using (var dc = drawing.Open())
        {
            dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new(0, 0, 600, 150));
            dc.PushClip(new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 600, 150)));
            Text(dc, text, 85, new(8, 8), light ? System.Windows.Media.Colors.White : ColorOf("#424956"), 580);
            dc.Pop();
        }
        drawing.Freeze();
        var brush = new System.Windows.Media.DrawingBrush(drawing) { Stretch = System.Windows.Media.Stretch.Fill };
        brush.Freeze();
        return new System.Windows.Media.Media3D.DiffuseMaterial(brush);
    }

    /// <summary>
    /// Wraps at width and at most 300 units of height, ending clipped text with an ellipsis.
    /// Culture comes from CurrentUICulture.
    /// </summary>
    static void Text(System.Windows.Media.DrawingContext dc, string text, double size, System.Windows.Point at, System.Windows.Media.Color color, double width)
    {
        var item = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface("Segoe UI"), size, new System.Windows.Media.SolidColorBrush(color), 1.0)
            { MaxTextWidth = width, MaxTextHeight = 300, Trimming = System.Windows.TextTrimming.CharacterEllipsis };
        dc.DrawText(item, at);
    }
}

static class VaultPrint
{
    /// <summary>
    /// Returns without drawing when the image size is zero, negative, NaN or infinite; the finite
    /// check on the sum catches either bad dimension. Disc faces are covered with UniformToFill,
    /// which crops the overflow.
    /// </summary>
    public static void Paint(System.Windows.Media.DrawingContext dc, System.Windows.Media.ImageSource image,
        System.Windows.Rect face, bool disc)
    {
        if (!(image.Width > 0 && image.Height > 0 && double.IsFinite(image.Width + image.Height)))
            return;
        if (disc)
        {
            dc.DrawRectangle(new System.Windows.Media.ImageBrush(image) { Stretch = System.Windows.Media.Stretch.UniformToFill }, null, face);
            return;
        }
        var box = VaultArtwork.Fit(image, face);
        // The artwork is enlarged up to 1.45x within the face; any margin
        // left around it is filled by stretching the image's outermost
        // rows and columns.
        double width = System.Math.Min(face.Width, box.Width * 1.45);
        double height = System.Math.Min(face.Height, box.Height * 1.45);
        double left = face.X + (face.Width - width) / 2;
        double top = face.Y + (face.Height - height) / 2;
        var target = new System.Windows.Rect(left, top, width, height);
        void Edge(System.Windows.Rect area, System.Windows.Rect sample)
        {
            if (area.Width <= 0 || area.Height <= 0)
                return;
            dc.DrawRectangle(new System.Windows.Media.ImageBrush(image)
            {
                ViewboxUnits = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox,
                Viewbox = sample,
                Stretch = System.Windows.Media.Stretch.Fill
            }, null, area);
        }
        // Each strip stretches a 0.2%-wide slice of the image edge across the margin. It reaches
        // 0.01 into the image area so no seam shows between them.
        if (width < face.Width)
        {
            Edge(new System.Windows.Rect(face.Left, top, left - face.Left + 0.01, height), new(0, 0, 0.002, 1));
            Edge(new System.Windows.Rect(target.Right - 0.01, top, face.Right - target.Right + 0.01, height), new(0.998, 0, 0.002, 1));
        }
        if (height < face.Height)
        {
            Edge(new System.Windows.Rect(left, face.Top, width, top - face.Top + 0.01), new(0, 0, 1, 0.002));
            Edge(new System.Windows.Rect(left, target.Bottom - 0.01, width, face.Bottom - target.Bottom + 0.01), new(0, 0.998, 1, 0.002));
        }
        // The image is drawn last, over the strips' overlap.
        dc.DrawImage(image, target);
    }

    /// <summary>
    /// One line only, centred across the area's width and centred vertically by the measured text
    /// height. Overflow ends in an ellipsis.
    /// </summary>
    public static void Caption(System.Windows.Media.DrawingContext dc, string text, System.Windows.Rect area, double size)
    {
        var draw = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI Semibold"), size,
            System.Windows.Media.Brushes.White, 1)
        {
            TextAlignment = System.Windows.TextAlignment.Center, MaxTextWidth = area.Width, MaxLineCount = 1,
            Trimming = System.Windows.TextTrimming.CharacterEllipsis
        };
        dc.DrawText(draw, new(area.X, area.Y + (area.Height - draw.Height) / 2));
    }

    /// <summary>
    /// A black band with the caption set at 74% of the band height.
    /// </summary>
    public static void Serial(System.Windows.Media.DrawingContext dc, System.Windows.Rect area)
    {
        dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, area);
        Caption(dc, "Melrizo", area, area.Height * 0.74);
    }
}
