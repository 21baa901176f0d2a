/*
 * Starts a snip: captures the whole virtual screen at its physical size as one frozen frame and
 * shows the snip overlay over it. It also holds what the snip, scrolling and recording services
 * share: capturing a screen rectangle (optionally scaled down) to Bgra32 bytes or to a frozen
 * bitmap, and putting an image or a file onto the clipboard with the overlay's retries.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClipBowl.UI;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;

namespace ClipBowl.Services;

/// <summary>
/// Screen capture for the snip overlay and the services it hands a region to. Rectangles are
/// physical virtual-screen pixels: the process is per-monitor DPI aware, so GDI and
/// <see cref="System.Windows.Forms.SystemInformation.VirtualScreen"/> both speak device pixels.
/// </summary>
public static class ScreenshotService
{
    /// <summary>
    /// Freezes the screen and lets the user select a region. Call on the UI thread with the dock
    /// already hidden, so the frame shows what lies beneath it.
    /// </summary>
    public static void StartRegionCapture()
    {
        var screen = System.Windows.Forms.SystemInformation.VirtualScreen;
        var frame = CaptureBitmap(screen);
        Log.Info($"Snip: captured the virtual screen {screen.Width}x{screen.Height} at ({screen.Left},{screen.Top}).");
        new SnipOverlay(frame, screen).Show();
    }

    /// <summary>
    /// Copies <paramref name="rect"/> from the screen as Bgra32 bytes, <paramref name="width"/> by
    /// <paramref name="height"/> (scaled down from the rectangle when they differ), rows
    /// <c>width * 4</c> bytes apart, every alpha byte 255. Any thread.
    /// </summary>
    internal static byte[] CapturePixels(Drawing.Rectangle rect, int width, int height)
    {
        using var shot = new Drawing.Bitmap(rect.Width, rect.Height, Imaging.PixelFormat.Format32bppRgb);
        using (var g = Drawing.Graphics.FromImage(shot))
            g.CopyFromScreen(rect.Left, rect.Top, 0, 0, rect.Size);
        if (width == rect.Width && height == rect.Height)
            return ReadPixels(shot);

        using var scaled = new Drawing.Bitmap(width, height, Imaging.PixelFormat.Format32bppRgb);
        using (var g = Drawing.Graphics.FromImage(scaled))
        using (var edges = new Imaging.ImageAttributes())
        {
            g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Mirrored edges keep the filter from pulling in a dark border.
            edges.SetWrapMode(Drawing.Drawing2D.WrapMode.TileFlipXY);
            g.DrawImage(shot, new Drawing.Rectangle(0, 0, width, height), 0, 0, rect.Width, rect.Height,
                Drawing.GraphicsUnit.Pixel, edges);
        }
        return ReadPixels(scaled);
    }

    /// <summary>The pixels of a 32bpp GDI bitmap, top row first, with alpha set opaque.</summary>
    private static byte[] ReadPixels(Drawing.Bitmap bitmap)
    {
        int w = bitmap.Width, h = bitmap.Height, rowBytes = w * 4;
        var pixels = new byte[rowBytes * h];
        var data = bitmap.LockBits(new Drawing.Rectangle(0, 0, w, h), Imaging.ImageLockMode.ReadOnly,
            Imaging.PixelFormat.Format32bppRgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * rowBytes, rowBytes);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        // 32bppRgb leaves the fourth byte undefined; opaque alpha makes the bytes valid Bgra32
        // and lets equal screens compare equal byte for byte.
        for (int i = 3; i < pixels.Length; i += 4)
            pixels[i] = 255;
        return pixels;
    }

    /// <summary><paramref name="rect"/> of the screen at full size as a frozen bitmap.</summary>
    internal static BitmapSource CaptureBitmap(Drawing.Rectangle rect) =>
        ToBitmap(CapturePixels(rect, rect.Width, rect.Height), rect.Width, rect.Height);

    /// <summary>Opaque Bgra32 bytes as a frozen 96-dpi bitmap, usable from any thread.</summary>
    internal static BitmapSource ToBitmap(byte[] pixels, int width, int height)
    {
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Puts an image onto the clipboard as the overlay's Snip mode does, so the clipboard monitor
    /// adds it to the history. UI thread.
    /// </summary>
    internal static bool CopyImage(BitmapSource image) => WithRetries(() => Clipboard.SetImage(image));

    /// <summary>Puts one file onto the clipboard as a file drop, which the clipboard monitor adds
    /// to the history. UI thread.</summary>
    internal static bool CopyFile(string path) =>
        WithRetries(() => Clipboard.SetFileDropList(new StringCollection { path }));

    /// <summary>
    /// Clipboard writes fail while another app holds the clipboard: up to three attempts, 60 ms
    /// apart, as the overlay makes.
    /// </summary>
    private static bool WithRetries(Action write)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                write();
                return true;
            }
            catch (Exception ex)
            {
                if (attempt >= 3)
                {
                    Log.Warn("Could not write to the clipboard", ex);
                    return false;
                }
                Thread.Sleep(60);
            }
        }
    }
}
