using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// How bright the screen is just behind and below the island, so the glow can give way over a
/// bright page. A small strip is copied off the screen every second while enabled and boiled
/// down to one luminance. The island's own window is layered, and a plain screen copy leaves
/// layered windows out, so the strip shows what lies under the island, not the island.
/// </summary>
public sealed class ScreenSampler : IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(1);
    /// <summary>How far below the island the strip reaches, in DIPs: where its glow falls.</summary>
    private const double Below = 24;
    /// <summary>The most pixels the strip is shrunk to; enough for an average, cheap to read.</summary>
    private const int MostWidth = 48, MostHeight = 12;

    private const int HALFTONE = 4;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint DIB_RGB_COLORS = 0;

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref Native.BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetBrushOrgEx(nint hdc, int x, int y, nint previous);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StretchBlt(nint dest, int x, int y, int width, int height,
        nint source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint rop);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GdiFlush();

    private readonly DispatcherTimer _timer;
    private readonly Func<Rect> _islandRect;
    private readonly Func<Rect> _monitorRect;
    private readonly Func<double> _scale;
    private bool _enabled = true;
    private bool _disposed;

    /// <param name="islandRect">The island on screen in physical pixels; empty when there is nothing to sample for.</param>
    /// <param name="monitorRect">Its display in physical pixels; empty while it has none.</param>
    /// <param name="scale">Physical pixels per DIP on that display.</param>
    public ScreenSampler(Dispatcher dispatcher, Func<Rect> islandRect, Func<Rect> monitorRect, Func<double> scale)
    {
        _islandRect = islandRect;
        _monitorRect = monitorRect;
        _scale = scale;
        // Starts sampling at once; a check or a capture turns it off.
        _timer = new DispatcherTimer(Every, DispatcherPriority.Background, (_, _) => Sample(), dispatcher);
    }

    /// <summary>Off stops the timer and makes <see cref="Sample"/> do nothing, so no live reading reaches the glow.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            _timer.IsEnabled = value && !_disposed;
        }
    }

    /// <summary>Carries the strip's luminance, 0 for black to 1 for white.</summary>
    public event EventHandler<double>? Sampled;

    /// <summary>Samples now, on the caller's thread, so the glow has the reading before it goes on.</summary>
    public void Sample()
    {
        if (!_enabled || _disposed) return;
        var island = _islandRect();
        var monitor = _monitorRect();
        if (island.IsEmpty || monitor.IsEmpty) return;

        var strip = new Rect(island.Left, island.Top, island.Width, island.Height + Below * _scale());
        strip.Intersect(monitor);
        if (strip.IsEmpty || strip.Width < 1 || strip.Height < 1) return;
        if (Luminance(strip) is { } luminance) Sampled?.Invoke(this, luminance);
    }

    /// <summary>The mean luma (Rec. 709 weights) of the screen inside <paramref name="area"/>; null when it can't be copied.</summary>
    private static double? Luminance(Rect area)
    {
        int width = Math.Min(MostWidth, (int)area.Width), height = Math.Min(MostHeight, (int)area.Height);
        nint screen = Native.GetDC(0);
        if (screen == 0) return null;
        nint memory = CreateCompatibleDC(screen);
        var header = Native.BITMAPINFOHEADER.TopDown32(width, height);
        nint bitmap = CreateDIBSection(screen, ref header, DIB_RGB_COLORS, out nint bits, 0, 0);
        try
        {
            if (memory == 0 || bitmap == 0) return null;
            nint previous = SelectObject(memory, bitmap);
            // Halftone averages the pixels it shrinks together instead of picking some of them.
            SetStretchBltMode(memory, HALFTONE);
            SetBrushOrgEx(memory, 0, 0, 0);
            bool copied = StretchBlt(memory, 0, 0, width, height,
                screen, (int)area.Left, (int)area.Top, (int)area.Width, (int)area.Height, SRCCOPY);
            GdiFlush();
            SelectObject(memory, previous);
            if (!copied) return null;

            var pixels = new byte[width * height * 4];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            double sum = 0;
            for (int i = 0; i < pixels.Length; i += 4)
                sum += 0.0722 * pixels[i] + 0.7152 * pixels[i + 1] + 0.2126 * pixels[i + 2];
            return sum / (255.0 * width * height);
        }
        finally
        {
            if (bitmap != 0) Native.DeleteObject(bitmap);
            if (memory != 0) DeleteDC(memory);
            Native.ReleaseDC(0, screen);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
    }
}
