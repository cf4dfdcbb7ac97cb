/*
 * Supplies icons for shelf items. Each ShelfItem starts with the shell's icon for its path and,
 * for common image extensions, swaps in a 112-pixel-wide thumbnail once a background decode
 * finishes. ShellIcons.Get asks the shell for the path's index in the system image list, fetches
 * that icon from the extra-large list and converts it to a frozen WPF bitmap, returning null on
 * any failure.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

public sealed class ShelfItem : Infrastructure.ObservableObject
{
    ImageSource? _icon;

    private static readonly HashSet<string> s_imageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico", ".webp", ".heic",
    };

    public ShelfItem(string path)
    {
        Path = path;
        // Trailing slashes are trimmed so C:\Docs\ yields Docs; a drive root such as C:\ still
        // gives an empty name, so the full path is shown instead.
        Name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
        if (string.IsNullOrEmpty(Name)) Name = path;
        _icon = ShellIcons.Get(path);
        // Not awaited: the thumbnail replaces the shell icon through the Icon setter when it
        // arrives.
        if (s_imageExtensions.Contains(System.IO.Path.GetExtension(path))) _ = LoadThumbnailAsync();
    }

    public string Path { get; }
    public string Name { get; }
    public bool Exists => File.Exists(Path) || Directory.Exists(Path);

    public ImageSource? Icon
    {
        get => _icon;
        private set => Set(ref _icon, value);
    }

    async Task LoadThumbnailAsync()
    {
        var path = Path;
        // Decoding runs off the UI thread, so the bitmap is frozen to make it usable from the UI
        // thread; any failure returns null and keeps the shell icon.
        var thumb = await Task.Run(() =>
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path);
                // Only the width is set, so the height follows the image's aspect ratio; OnLoad
                // reads the file fully before EndInit returns.
                bmp.DecodePixelWidth = 112;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        });
        if (thumb != null) Icon = thumb;
    }
}

internal static class ShellIcons
{
    /// <summary>
    /// Methods are declared in the interface's vtable order; GetIcon is the only one called, but
    /// the ones before it fix its slot.
    /// </summary>
    [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        [PreserveSig] int Add(IntPtr hbmImage, IntPtr hbmMask, out int pi);
        [PreserveSig] int ReplaceIcon(int i, IntPtr hicon, out int pi);
        [PreserveSig] int SetOverlayImage(int iImage, int iOverlay);
        [PreserveSig] int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);
        [PreserveSig] int AddMasked(IntPtr hbmImage, int crMask, out int pi);
        [PreserveSig] int Draw(IntPtr pimldp);
        [PreserveSig] int Remove(int i);
        [PreserveSig] int GetIcon(int i, int flags, out IntPtr picon);
    }

    const int SHIL_EXTRALARGE = 2; // 48x48, scaled by the system icon DPI setting
    const uint SHGFI_SYSICONINDEX = 0x000004000;
    const int ILD_TRANSPARENT = 0x00000001;
    static readonly Guid IID_IImageList = new("46EB5926-582E-4017-9FDF-E8998DAA0950");

    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

    public static ImageSource? Get(string path)
    {
        try
        {
            var info = new Native.SHFILEINFO();
            // SHGFI_SYSICONINDEX makes the call fill info.iIcon with an index into the system
            // image list; a zero return means no index was found.
            if (Native.SHGetFileInfo(path, 0, ref info,
                    (uint)Marshal.SizeOf<Native.SHFILEINFO>(), SHGFI_SYSICONINDEX) == IntPtr.Zero)
                return null;

            var iid = IID_IImageList;
            if (SHGetImageList(SHIL_EXTRALARGE, ref iid, out var list) != 0 || list == null)
                return null;

            // The returned icon handle is owned here and destroyed in the finally block after the
            // bitmap source is built from it.
            if (list.GetIcon(info.iIcon, ILD_TRANSPARENT, out var hIcon) != 0 || hIcon == IntPtr.Zero)
                return null;

            try
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally { Native.DestroyIcon(hIcon); }
        }
        catch { return null; }
    }
}
