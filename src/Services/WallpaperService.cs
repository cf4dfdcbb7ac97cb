using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// The desktop wallpaper of the island's display, boiled down to the colour the glow takes on in
/// the wallpaper theme and how colourful the picture is. It follows wallpaper changes by itself;
/// the picture is read and decoded off the UI thread.
/// </summary>
public sealed class WallpaperService : IDisposable
{
    /// <summary>A thumbnail this wide is plenty to find the main colour.</summary>
    private const int ThumbnailWidth = 64;
    /// <summary>A picture whose pixels average this much chroma (max − min channel) counts as fully colourful.</summary>
    private const double FullChroma = 0.35;

    private const uint SPI_GETDESKWALLPAPER = 0x0073;
    private const int COLOR_DESKTOP = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint action, uint size, StringBuilder path, uint winIni);

    [DllImport("user32.dll")]
    private static extern uint GetSysColor(int index);

    /// <summary>The shell's wallpaper per display. Only the calls up to GetBackgroundColor are declared; their order is the vtable's.</summary>
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        [PreserveSig] int SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [PreserveSig] int GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId, [MarshalAs(UnmanagedType.LPWStr)] out string? wallpaper);
        [PreserveSig] int GetMonitorDevicePathAt(uint index, [MarshalAs(UnmanagedType.LPWStr)] out string? monitorId);
        [PreserveSig] int GetMonitorDevicePathCount(out uint count);
        [PreserveSig] int GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out Native.RECT rect);
        [PreserveSig] int SetBackgroundColor(uint color);
        [PreserveSig] int GetBackgroundColor(out uint color);
    }

    [ComImport, Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
    private class DesktopWallpaperComObject;

    /// <summary>What a look was taken from (the picture and when it was written, or the solid colour), and what came of it.</summary>
    private sealed record Look(string Source, Color Color, double Strength);

    private readonly Dispatcher _dispatcher;
    private readonly Func<nint> _monitor;
    /// <summary>Where the current colour came from, so an unchanged wallpaper isn't decoded again.</summary>
    private string? _source;
    /// <summary>Counts refreshes, so one that finishes after a newer one has started is dropped.</summary>
    private int _refreshes;
    private bool _disposed;

    public WallpaperService(Dispatcher dispatcher, Func<nint> monitor)
    {
        _dispatcher = dispatcher;
        _monitor = monitor;
        SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
    }

    /// <summary>The glow colour the wallpaper gives: its most vivid hue, at full brightness. Violet until one is read.</summary>
    public Color GlowColor { get; private set; } = GlowPalette.BaseFor(GlowTheme.Wallpaper);

    /// <summary>How colourful the wallpaper is, from 0 for grey to 1.</summary>
    public double GlowStrength { get; private set; } = 1;

    /// <summary>Raised on the dispatcher when the colour or strength has changed.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Reads the wallpaper again and completes once its colour is known. A wallpaper that can't be
    /// read leaves the colour as it was.
    /// </summary>
    /// <param name="force">Decode the picture even when it looks unchanged, as after a display change.</param>
    /// <param name="tint">Raise <see cref="Changed"/> even when the colour comes out the same, so the glow is tinted from it again.</param>
    public async Task RefreshAsync(bool force = false, bool tint = false)
    {
        if (_disposed) return;
        int refresh = Interlocked.Increment(ref _refreshes);
        var known = force ? null : _source;
        nint monitor = _monitor();
        var look = await Task.Run(() => Read(monitor, known));
        await _dispatcher.InvokeAsync(() =>
        {
            if (_disposed || refresh != _refreshes) return;
            bool changed = false;
            if (look is not null)
            {
                _source = look.Source;
                changed = look.Color != GlowColor || Math.Abs(look.Strength - GlowStrength) > 0.001;
                GlowColor = look.Color;
                GlowStrength = look.Strength;
            }
            if (changed || tint) Changed?.Invoke(this, EventArgs.Empty);
        });
    }

    private void OnPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // A new wallpaper or a new solid colour arrives as a desktop preference change.
        if (e.Category != UserPreferenceCategory.Desktop) return;
        _dispatcher.InvokeAsync(() => RefreshAsync());
    }

    /// <summary>The look of the wallpaper now; null when it is the one already known or can't be read.</summary>
    private static Look? Read(nint monitor, string? known)
    {
        try
        {
            var (path, solid) = Find(monitor);
            string source = path is null ? $"colour {solid:X6}" : $"{path} {File.GetLastWriteTimeUtc(path).Ticks}";
            if (source == known) return null;
            return path is null ? FromColour(source, solid) : FromPicture(source, path);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("reading the wallpaper", ex);
            return null;
        }
    }

    /// <summary>
    /// The picture on that display, or the solid colour (a COLORREF) when there is none. The shell
    /// is asked per display; the system-wide setting is the fallback.
    /// </summary>
    private static (string? Path, uint Solid) Find(nint monitor)
    {
        try
        {
            var wallpaper = (IDesktopWallpaper)new DesktopWallpaperComObject();
            try
            {
                var bounds = Native.GetMonitorInfo(monitor).rcMonitor;
                string? id = null;
                if (wallpaper.GetMonitorDevicePathCount(out uint count) == 0)
                {
                    for (uint i = 0; i < count && id is null; i++)
                    {
                        // Displays are told apart by where they are; a detached one has no rect.
                        if (wallpaper.GetMonitorDevicePathAt(i, out var candidate) == 0 && candidate is not null
                            && wallpaper.GetMonitorRECT(candidate, out var rect) == 0
                            && rect.Left == bounds.Left && rect.Top == bounds.Top && rect.Right == bounds.Right && rect.Bottom == bounds.Bottom)
                            id = candidate;
                    }
                }
                // Without a match, a null id gives the picture all displays share.
                if (wallpaper.GetWallpaper(id, out var path) == 0 && !string.IsNullOrEmpty(path) && File.Exists(path))
                    return (path, 0);
                if (wallpaper.GetBackgroundColor(out uint colour) == 0 && string.IsNullOrEmpty(path))
                    return (null, colour);
            }
            finally
            {
                Marshal.ReleaseComObject(wallpaper);
            }
        }
        catch (COMException)
        {
            // No shell wallpaper object (an older or stripped-down system): the setting below still answers.
        }

        var setting = new StringBuilder(260);
        if (SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)setting.Capacity, setting, 0)
            && setting.Length > 0 && File.Exists(setting.ToString()))
            return (setting.ToString(), 0);
        return (null, GetSysColor(COLOR_DESKTOP));
    }

    private static Look FromColour(string source, uint colorRef)
    {
        var colour = Color.FromRgb((byte)colorRef, (byte)(colorRef >> 8), (byte)(colorRef >> 16));
        double chroma = (Math.Max(colour.R, Math.Max(colour.G, colour.B)) - Math.Min(colour.R, Math.Min(colour.G, colour.B))) / 255.0;
        return new Look(source, Brightest(colour), Math.Min(1, chroma / FullChroma));
    }

    private static Look FromPicture(string source, string path)
    {
        var thumbnail = new BitmapImage();
        using (var stream = File.OpenRead(path))
        {
            thumbnail.BeginInit();
            thumbnail.CacheOption = BitmapCacheOption.OnLoad;
            thumbnail.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            thumbnail.DecodePixelWidth = ThumbnailWidth;
            thumbnail.StreamSource = stream;
            thumbnail.EndInit();
        }
        thumbnail.Freeze();

        var bgra = new FormatConvertedBitmap(thumbnail, PixelFormats.Bgra32, null, 0);
        int stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        double chroma = 0;
        for (int i = 0; i < pixels.Length; i += 4)
            chroma += Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])) - Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2]));
        chroma /= 255.0 * (pixels.Length / 4);

        return new Look(source, Brightest(ArtColors.Vibrant(thumbnail)), Math.Min(1, chroma / FullChroma));
    }

    /// <summary>The colour at full brightness, keeping its hue and saturation: the glow is a light, and a dark wallpaper's hue would barely show.</summary>
    private static Color Brightest(Color colour)
    {
        double top = Math.Max(colour.R, Math.Max(colour.G, colour.B));
        if (top == 0) return Colors.White;
        double gain = 255 / top;
        return Color.FromRgb((byte)Math.Round(colour.R * gain), (byte)Math.Round(colour.G * gain), (byte)Math.Round(colour.B * gain));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
    }
}
