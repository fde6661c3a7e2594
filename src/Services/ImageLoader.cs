using System.IO;
using System.Windows.Media.Imaging;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// Decodes an image at the size it will be shown and freezes it, so large files don't cost
/// full-resolution memory.
/// </summary>
public static class ImageLoader
{
    /// <summary>Decode width for cover art.</summary>
    public static int CoverWidth { get; set; } = 480;

    /// <summary>
    /// Full screen size, for backdrops that span the screen. 1920x1080 until the screen is known.
    /// </summary>
    public static int ScreenWidth { get; private set; } = 1920;
    public static int ScreenHeight { get; private set; } = 1080;

    /// <summary>
    /// Records the screen's pixel size so backdrops decode at its resolution, clamped to sane bounds.
    /// </summary>
    public static void SetScreen(double pixelWidth, double pixelHeight)
    {
        // NaN or sub-pixel sizes, such as from an unmeasured window, keep the previous values.
        if (double.IsNaN(pixelWidth) || double.IsNaN(pixelHeight) || pixelWidth < 1 || pixelHeight < 1) return;
        // Each axis is clamped on its own, so 800x600 becomes 1280x720 and a 10000-pixel width
        // becomes 7680.
        ScreenWidth = (int)Math.Clamp(Math.Round(pixelWidth), 1280, 7680);
        ScreenHeight = (int)Math.Clamp(Math.Round(pixelHeight), 720, 4320);
    }

    public static BitmapSource? LoadFullScreen(string path) => Load(path, ScreenWidth, ScreenHeight, fill: true);

    public static BitmapSource? Load(string path, int maxWidth, int maxHeight = 0, bool fill = false)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // The sharing flags let other code rewrite or delete the cached file while it is being
            // read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

            // What we're decoding: probed cheaply, without decoding the pixels.
            var pixelWidth = 0;
            var pixelHeight = 0;
            try
            {
                // DelayCreation reads the header for the size without decoding the pixels.
                var probe = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                pixelWidth = probe.PixelWidth;
                pixelHeight = probe.PixelHeight;
            }
            // Unreadable by the probe -- let the decoder below fail once, in one place.
            catch (Exception e) when (e is NotSupportedException or FileFormatException
                or ArgumentException or InvalidOperationException) { }
            // The probe has read from the stream, so it is rewound before the real decode.
            stream.Position = 0;

            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file, so the stream can be closed right after.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile; // colour differences nobody can see, per-pixel colour math that shows

            if (pixelWidth > 0 && pixelHeight > 0)
            {
                // For example, a 3840-wide cover with maxWidth 480 gives scale 0.125. Only the
                // width is set below, so the height follows the aspect ratio.
                var scale = Math.Min(1.0, (double)maxWidth / pixelWidth);
                if (maxHeight > 0) scale = Math.Min(scale, (double)maxHeight / pixelHeight);

                // Example on a 1920x1080 screen: 3840x1600 gives max(0.5, 0.675) = 0.675, which is
                // 2592x1080 and under the cap of 4,147,200 pixels. 8000x1000 would need scale 1
                // and 8,000,000 pixels, so it drops to sqrt(0.5184) = 0.72, giving 5760x720. Tall
                // images keep the fit scale above.
                if (fill && maxHeight > 0 && pixelWidth > pixelHeight)
                {
                    // A wide backdrop filling the screen: scale so it covers both dimensions, but cap
                    // the decoded area at twice the screen's.
                    scale = Math.Min(1.0, Math.Max((double)maxWidth / pixelWidth, (double)maxHeight / pixelHeight));
                    var maxBitmapArea = 2.0 * maxWidth * maxHeight;
                    if ((double)pixelWidth * pixelHeight * scale * scale > maxBitmapArea)
                        scale = Math.Sqrt(maxBitmapArea / ((double)pixelWidth * pixelHeight));
                }

                // Only ever shrink; never decode larger than the file.
                if (scale < 1.0)
                    image.DecodePixelWidth = Math.Max(1, (int)Math.Round(pixelWidth * scale));
            }
            else
            {
                // Size unknown: the width cap alone still keeps the decode bounded.
                image.DecodePixelWidth = maxWidth;
            }

            image.StreamSource = stream;
            image.EndInit();
            // Frozen bitmaps are immutable and can be used from threads other than the one that
            // decoded them.
            image.Freeze();
            return ToDrawableFormat(image);
        }
        catch (Exception e)
        {
            // A corrupt or truncated file is the one expected failure; still worth knowing which one.
            Log.Error("Could not decode image " + Path.GetFileName(path), e);
            return null;
        }
    }

    /// <summary>
    /// Converts any format other than Pbgra32 and Bgr32 to Pbgra32 so drawing code can use it.
    /// Returns the original when the conversion fails.
    /// </summary>
    private static BitmapSource ToDrawableFormat(BitmapSource bitmap)
    {
        if (bitmap.Format == System.Windows.Media.PixelFormats.Pbgra32 ||
            bitmap.Format == System.Windows.Media.PixelFormats.Bgr32) return bitmap;

        try
        {
            // Copying the converted pixels into a new bitmap does the conversion once here, and
            // the result holds its own pixel array.
            var converted = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            var stride = width * 4;
            var pixels = new byte[stride * height];
            converted.CopyPixels(pixels, stride, 0);
            var result = BitmapSource.Create(width, height, bitmap.DpiX, bitmap.DpiY,
                System.Windows.Media.PixelFormats.Pbgra32, null, pixels, stride);
            result.Freeze();
            return result;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
            or InvalidOperationException or OutOfMemoryException) { return bitmap; }
    }
}

/// <summary>Fast Gaussian-ish blur for backdrops.</summary>
public static class ImageBlur
{
    public static BitmapSource? Load(string path)
    {
        // Decoding small keeps the blur cheap. Scaling it up for display adds more softness.
        var small = ImageLoader.Load(path, 192);
        if (small is null) return null;

        try
        {
            var bgra = new FormatConvertedBitmap(small, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            var w = bgra.PixelWidth;
            var h = bgra.PixelHeight;
            var stride = w * 4;
            var src = new byte[stride * h];
            bgra.CopyPixels(src, stride, 0);
            var dst = new byte[src.Length];

            // Three box-blur passes each way approximate a Gaussian.
            for (var pass = 0; pass < 3; pass++)
            {
                Blur(src, dst, w, h, r: 4, horizontal: true);
                Blur(dst, src, w, h, r: 4, horizontal: false);
            }

            var result = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, src, stride);
            result.Freeze();
            return result;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or InvalidOperationException)
        {
            Log.Error("Could not blur an image", e);
            return null;
        }
    }

    /// <summary>
    /// Running-sum box blur: each output is the mean of 2r+1 samples along one line, with
    /// out-of-range samples clamped to the edge pixel. Averaging premultiplied channels, alpha
    /// included, keeps colour and transparency consistent.
    /// </summary>
    private static void Blur(byte[] src, byte[] dst, int w, int h, int r, bool horizontal)
    {
        var count = horizontal ? h : w;
        var len = horizontal ? w : h;
        // Horizontally, lines are rows one row apart and samples are 4 bytes apart. Vertically the
        // two roles swap.
        var stride = horizontal ? w * 4 : 4;
        var step = horizontal ? 4 : w * 4;
        var norm = 2 * r + 1;

        for (var line = 0; line < count; line++)
        {
            var row = line * stride;
            for (var c = 0; c < 4; c++)
            {
                // The first window clamps k at 0, so with r = 4 the edge pixel counts 5 times out
                // of 9.
                var sum = 0;
                for (var k = -r; k <= r; k++)
                    sum += src[row + Math.Clamp(k, 0, len - 1) * step + c];

                for (var i = 0; i < len; i++)
                {
                    dst[row + i * step + c] = (byte)(sum / norm);
                    // Moving from i to i+1, the sample at i-r leaves and the one at i+r+1 enters,
                    // both clamped to the line.
                    var leaving = src[row + Math.Max(i - r, 0) * step + c];
                    var entering = src[row + Math.Min(i + r + 1, len - 1) * step + c];
                    sum += entering - leaving;
                }
            }
        }
    }
}
