using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// App icons for notifications and usage rows. An AppUserModelId is looked up in the shell's apps
/// folder, the list the Start menu shows, which has store apps and desktop apps alike.
/// </summary>
internal static class AppIcons
{
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr bitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE(int cx, int cy)
    {
        public int Cx = cx;
        public int Cy = cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public short bmPlanes, bmBitsPixel;
        public IntPtr bmBits;
    }

    const int SIIGBF_ICONONLY = 0x4;
    static readonly Guid IID_IShellItemImageFactory = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid riid,
        out IShellItemImageFactory item);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static extern int GetObject(IntPtr bitmap, int size, out BITMAP info);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits,
        ref Native.BITMAPINFOHEADER info, uint usage);

    /// <summary>
    /// The Start menu's icon for the app, or the exe's own when the id is a path; null when
    /// neither gives one.
    /// </summary>
    public static ImageSource? ForAppId(string? appId, int size = 64)
    {
        if (string.IsNullOrWhiteSpace(appId)) return null;
        return FromShellItem(@"shell:AppsFolder\" + appId, size)
               ?? (Path.IsPathFullyQualified(appId) && File.Exists(appId) ? ForFile(appId, size) : null);
    }

    /// <summary>The file's shell icon. ShellIcons reads it at the system's large size, 48 px, the size the rows ask for.</summary>
    public static ImageSource? ForFile(string path, int size) => ShellIcons.Get(path);

    private static ImageSource? FromShellItem(string parsingName, int size)
    {
        IShellItemImageFactory? item = null;
        IntPtr bitmap = IntPtr.Zero;
        try
        {
            var iid = IID_IShellItemImageFactory;
            if (SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out item) != 0 || item == null)
                return null;
            // Icon only: a thumbnail would be a picture of the app's content, not its icon.
            if (item.GetImage(new SIZE(size, size), SIIGBF_ICONONLY, out bitmap) != 0 || bitmap == IntPtr.Zero)
                return null;
            return ToBitmapSource(bitmap);
        }
        catch { return null; }
        finally
        {
            if (bitmap != IntPtr.Zero) Native.DeleteObject(bitmap);
            if (item != null) Marshal.ReleaseComObject(item);
        }
    }

    /// <summary>
    /// Copies the bitmap's pixels top-down with their alpha. Imaging.CreateBitmapSourceFromHBitmap
    /// would drop the alpha and give the icon a black square behind it.
    /// </summary>
    private static BitmapSource? ToBitmapSource(IntPtr bitmap)
    {
        if (GetObject(bitmap, Marshal.SizeOf<BITMAP>(), out var info) == 0 || info.bmWidth <= 0 || info.bmHeight <= 0)
            return null;

        int width = info.bmWidth, height = info.bmHeight;
        // Top-down rows, the order BitmapSource wants.
        var header = Native.BITMAPINFOHEADER.TopDown32(width, height);
        var pixels = new byte[width * height * 4];
        IntPtr dc = Native.GetDC(IntPtr.Zero);
        try
        {
            if (GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref header, 0) == 0) return null;
        }
        finally { Native.ReleaseDC(IntPtr.Zero, dc); }

        // The shell hands out premultiplied alpha, as AlphaBlend draws it.
        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
        // Frozen so it can be shared across threads.
        source.Freeze();
        return source;
    }
}
