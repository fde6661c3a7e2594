/*
 * Loads per-platform print-plane profiles from a JSON resource and uses them to place generated
 * label artwork onto either a flat shelf image or a 3D shelf model. Draw decodes the shelf PNG and
 * keeps it in a weak cache, then maps a 600-unit-high label canvas onto the plane with an affine
 * transform. Medium builds the 3D shell, cached only for the last model name, and adds a disc or a
 * quad carrying the same label material. Both paths use profile.Key as the model name when a
 * profile names no separate Model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Melrizo.Services;
namespace Melrizo.Controls;
/// <summary>Decodes vault studio print-surface planes, mesh geometry, and cached shelf renders for preview and medium.</summary>
internal static class VaultStudio
{
    private const string Root = "pack://application:,,,/Melrizo;component/Assets/VaultStudio/";
    /// <summary>
    /// The index resource is read and deserialized on the first access to Value.
    /// </summary>
    private static readonly Lazy<Dictionary<string, PrintPlane>> Profiles = new(() => Read<Dictionary<string, PrintPlane>>("index"));
    /// <summary>
    /// Weak references let unused decoded bitmaps be collected; a dead entry is overwritten on the
    /// next request.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<ImageSource>> Shelves = new();
    private static string? _lastModel;
    private static Model3DGroup? _lastShell;
    /// <summary>
    /// Plane holds x, y, width, depth and z in that order. Origin, Right and Bottom are 2D points
    /// in shelf-image space. When Hole is above zero it is the inner diameter as a fraction of the
    /// outer width.
    /// </summary>
    private sealed record PrintPlane(double[] Plane, double[] Origin, double[] Right, double[] Bottom, double Hole, string? Model);
    /// <summary>
    /// Vertices are flat x, y, z triples, and Indices point into this part's own vertices.
    /// </summary>
    private sealed record MeshPart(string Color, double[] Vertices, int[] Indices);
    private static T Read<T>(string name)
    {
        using Stream stream = System.Windows.Application.GetResourceStream(new Uri(Root + name + ".json")).Stream;
        return JsonSerializer.Deserialize<T>(stream)!;
    }
    private static ImageSource Shelf(string model)
    {
        if (Shelves.TryGetValue(model, out WeakReference<ImageSource>? reference) && reference.TryGetTarget(out ImageSource? cached)) return cached;
        using Stream stream = System.Windows.Application.GetResourceStream(new Uri(Root + model + ".png")).Stream;
        // OnLoad decodes the whole image before the stream is disposed, and Freeze makes the
        // result shareable.
        BitmapFrame source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        source.Freeze();
        Shelves[model] = new WeakReference<ImageSource>(source);
        return source;
    }
    /// <summary>Composites the shelf shell with the selected artwork warped to the preset label panel.</summary>
    public static ImageSource? Draw(VaultPlatform profile, ImageSource? cover, string? title, bool custom)
    {
        if (!Profiles.Value.TryGetValue(profile.Key, out PrintPlane? plane)) return null;
        double[] m = plane.Plane;
        // The canvas keeps the plane's aspect ratio at 600 high; width 3 and depth 2 give 900 by
        // 600.
        Size size = new(600.0 * m[2] / m[3], 600.0);
        Rect canvas = new(size);
        DrawingGroup drawing = new();
        using (DrawingContext context = drawing.Open())
        {
            // Origin, Right and Bottom are expressed in this 160 by 160 space.
            context.DrawImage(Shelf(plane.Model ?? profile.Key), new Rect(0, 0, 160, 160));
            double[] origin = plane.Origin;
            // The transform maps canvas (0,0) to Origin, (Width,0) to Right and (0,Height) to
            // Bottom, so the label can be skewed; Origin (10,20), Right (110,20) and Width 900
            // give M11 = 100/900.
            context.PushTransform(new MatrixTransform((plane.Right[0] - origin[0]) / size.Width, (plane.Right[1] - origin[1]) / size.Width,
                                (plane.Bottom[0] - origin[0]) / size.Height, (plane.Bottom[1] - origin[1]) / size.Height,
                                origin[0], origin[1]));
            // With Hole 0.3 on a 900 by 600 canvas, an ellipse with radii 135 by 90 is cut from
            // the full ellipse, leaving a ring.
            Geometry mask = !(plane.Hole > 0)
                ? new RectangleGeometry(canvas, 12.0, 12.0)
                : new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(canvas),
                                       new EllipseGeometry(new Point(size.Width / 2.0, size.Height / 2.0), size.Width * plane.Hole / 2.0, size.Height * plane.Hole / 2.0));
            context.DrawGeometry(VaultMeshes.Label(profile, cover, title, size, custom), null, mask);
            context.Pop();
        }
        DrawingImage result = new(drawing);
        // The result is frozen only when every part of the drawing allows it.
        if (result.CanFreeze) result.Freeze();
        return result;
    }
    /// <summary>Assembles the decoded mesh parts, grouped by color, into the physical vault shelf.</summary>
    private static Model3DGroup Shell(string model)
    {
        // Only the most recent model is remembered, so alternating between models rebuilds each
        // time.
        if (model == _lastModel && _lastShell is not null) return _lastShell;
        Model3DGroup shell = new();
        foreach (IGrouping<string, MeshPart> layer in Read<MeshPart[]>(model).GroupBy(part => part.Color))
        {
            Point3DCollection vertices = new();
            Int32Collection triangles = new();
            foreach (MeshPart part in layer)
            {
                // The offset shifts this part's indices past the vertices of earlier parts of the
                // same colour; after a four-vertex part, index 0 becomes 4.
                int first = vertices.Count;
                for (int i = 0; i < part.Vertices.Length; i += 3) vertices.Add(new Point3D(part.Vertices[i], part.Vertices[i + 1], part.Vertices[i + 2]));
                foreach (int index in part.Indices) triangles.Add(first + index);
            }
            MeshGeometry3D geometry = new() { Positions = vertices, TriangleIndices = triangles };
            shell.Children.Add(VaultMeshes.Mesh(geometry, VaultMeshes.Material(layer.Key)));
        }
        shell.Freeze();
        _lastModel = model;
        return _lastShell = shell;
    }
    /// <summary>Builds the selected platform's browsable insert medium at the exact print-plane proportions.</summary>
    public static Model3DGroup Medium(VaultPlatform profile, ImageSource? cover, string? title, bool custom, out DiffuseMaterial material, out Size size)
    {
        // An unknown key throws here, whereas Draw returns null.
        PrintPlane plane = Profiles.Value[profile.Key];
        double[] plate = plane.Plane;
        double x = plate[0], y = plate[1], width = plate[2], depth = plate[3], z = plate[4];
        size = new Size(600.0 * width / depth, 600.0);
        material = new DiffuseMaterial(VaultMeshes.Label(profile, cover, title, size, custom));
        Model3DGroup medium = new();
        medium.Children.Add(Shell(plane.Model ?? profile.Key));
        // The disc's outer radius is width/2 and its inner radius is width*Hole/2; otherwise the
        // quad spans x to x+width and y-depth to y at height z.
        if (plane.Hole > 0) medium.Children.Add(VaultMeshes.Disc(width / 2.0, width * plane.Hole / 2.0, z, material));
        else medium.Children.Add(VaultMeshes.Quad(new Point3D(x, y - depth, z), new Point3D(x + width, y - depth, z), new Point3D(x + width, y, z), new Point3D(x, y, z), material));
        return medium;
    }
}
