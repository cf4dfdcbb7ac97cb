using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WindowsNotch.Services;

public static class IslandWallpapers
{
    public sealed record Preset(string Id, string Name, Color Background, (Color Color, double X, double Y, double Radius)[] Blobs);

    public const string LiveId = "live";

    public const double BackdropWidth = 720;

    public const double BackdropHeight = 440;

    public static readonly Preset[] Presets =
    {
        new("aurora", "Aurora", Color.FromRgb(6, 14, 28),
            new[] { (Color.FromRgb(30, 220, 170), 0.18, 0.15, 0.55), (Color.FromRgb(70, 110, 255), 0.75, 0.25, 0.60), (Color.FromRgb(150, 70, 255), 0.55, 0.95, 0.55) }),
        new("nebula", "Nebula", Color.FromRgb(14, 6, 30),
            new[] { (Color.FromRgb(170, 60, 255), 0.25, 0.30, 0.60), (Color.FromRgb(255, 70, 170), 0.80, 0.70, 0.55), (Color.FromRgb(60, 90, 255), 0.60, 0.05, 0.45) }),
        new("sunset", "Sunset", Color.FromRgb(30, 8, 20),
            new[] { (Color.FromRgb(255, 120, 60), 0.2, 0.85, 0.6), (Color.FromRgb(255, 60, 120), 0.65, 0.4, 0.55), (Color.FromRgb(140, 60, 200), 0.95, 0.05, 0.50) }),
        new("ocean", "Ocean", Color.FromRgb(2, 14, 30),
            new[] { (Color.FromRgb(0, 170, 255), 0.25, 0.2, 0.6), (Color.FromRgb(0, 230, 200), 0.8, 0.85, 0.55), (Color.FromRgb(40, 80, 220), 0.7, 0.1, 0.45) }),
        new("ember", "Ember", Color.FromRgb(20, 8, 4),
            new[] { (Color.FromRgb(255, 150, 40), 0.3, 0.6, 0.55), (Color.FromRgb(255, 70, 40), 0.75, 0.3, 0.5), (Color.FromRgb(255, 210, 120), 0.05, 0.05, 0.35) }),
        new("graphite", "Graphite", Color.FromRgb(14, 14, 18),
            new[] { (Color.FromRgb(90, 96, 120), 0.2, 0.1, 0.6), (Color.FromRgb(60, 64, 80), 0.85, 0.9, 0.6) })
    };

    /// <summary>
    /// Returns the part of the picture to show, in shares of 0..1 of its own width and height, so
    /// the shown piece always has the backdrop's 720:440 shape. Example: a 2:1 picture gives width
    /// 1.636/2 = 0.818 and height 1; at zoom 2 with the focus at 0.5, this becomes a 0.409 by 0.5
    /// piece starting at (0.295, 0.25).
    /// </summary>
    public static Rect CropFor(double pictureAspect, double zoomTimes, double fx, double fy)
    {
        // A zero, negative or NaN aspect falls back to the backdrop's own shape, which gives the
        // whole picture.
        if (!(pictureAspect > 0)) pictureAspect = BackdropWidth / BackdropHeight;

        // The size of the piece the picture shows, as a share of itself, at the
        // backdrop's shape: all of the width and as much of the height as that
        // shape can take, for every picture.
        double width = 1d;
        double height = 1d;
        if (pictureAspect > BackdropWidth / BackdropHeight) width = (BackdropWidth / BackdropHeight) / pictureAspect;
        else height = pictureAspect / (BackdropWidth / BackdropHeight);

        // A zoom below 1 would make the piece larger than the picture, so it is held at 1 at
        // least.
        double times = Math.Max(1, zoomTimes);
        width /= times;
        height /= times;

        // The focus point moves the piece only within the room left over, so it never reaches past
        // an edge. Example: with width 0.5 and fx 1, the piece runs from 0.5 to 1.
        return new Rect(
            (1 - width) * Math.Clamp(fx, 0d, 1d),
            (1 - height) * Math.Clamp(fy, 0d, 1d),
            width, height);
    }

    /// <summary>Zoom is shown as the picture's magnification over its own fit.</summary>
    public static double ZoomTimes(double zoom)
    {
        // Zoom 0..1 maps onto 1x..2.5x, and anything outside that range is clamped.
        return 1 + 1.5 * Math.Clamp(zoom, 0, 1);
    }

    /// <summary>Whether a look asks for any blur or any change of saturation.</summary>
    public static bool NeedsAdjust(PictureLook look)
    {
        // A saturation of 0.5 is the neutral point, which SaturationFactor turns into a factor of
        // 1. The 0.005 margin keeps values that are only a hair off neutral from counting as a
        // change.
        return look.Blur > 0.005 || Math.Abs(look.Saturation - 0.5) > 0.005;
    }

    /// <summary>
    /// Counts how many times a custom file is actually decoded, so the cache can be seen at work.
    /// </summary>
    internal static int CustomReads { get; private set; }

    public static BitmapSource Get(string id, string customPath)
    {
        if (id == "custom")
        {
            // The decoded image is kept for as long as its file keeps the same
            // write time and size, so it is not read again on every call.
            (DateTime, long)? version = !string.IsNullOrEmpty(customPath) && File.Exists(customPath) ? VersionOf(customPath) : null;
            // If the file is missing, the cached copy is dropped too, so the old picture is not
            // shown once the file has gone.
            if (version is null) { s_custom = null; return null; }
            // Both the path and the write time plus size must match for a hit. A file replaced at
            // the same path with a different stamp is read again.
            if (s_custom is { } cached && cached.path == customPath && cached.version == version.Value)
                return cached.picture;

            BitmapSource loaded = LoadCustom(customPath);
            s_custom = (customPath, version.Value, loaded);
            return loaded;
        }

        if (s_cache.TryGetValue(id, out BitmapSource cachedPreset)) return cachedPreset;

        Preset preset = Presets.FirstOrDefault(p => p.Id == id);
        if (preset is null) return null;
        // Preset renders are kept for the life of the process in s_cache, keyed by id.
        BitmapSource created = Render(preset, (int)BackdropWidth, (int)BackdropHeight);
        s_cache[id] = created;
        return created;
    }

    public static bool IsCurrent(BitmapSource picture)
    {
        // This tells whether the picture is one this class is still holding now. A custom picture
        // that has since been replaced no longer counts.
        return ReferenceEquals(s_custom?.picture, picture) || s_cache.ContainsValue(picture);
    }

    /// <summary>The name shown for a wallpaper id.</summary>
    public static string NameFor(string id)
    {
        return id == "custom" ? "Your picture" : Presets.FirstOrDefault(p => p.Id == id)?.Name ?? id;
    }

    static readonly Dictionary<string, BitmapSource> s_cache = new();

    static (string path, (DateTime written, long size) version, BitmapSource picture)? s_custom;

    /// <summary>The file's stamp: when it was written, and how big it is.</summary>
    static (DateTime, long)? VersionOf(string path)
    {
        FileInfo info = new(path);
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : null;
    }

    static readonly ConditionalWeakTable<BitmapSource, BitmapSource> s_softenable = new();

    /// <summary>
    /// The same picture where its pixels can be taken apart — a BMP or a file the
    /// decoder gave another format now is taken as one, so the softening works on
    /// all of them. Kept against the picture itself, so it is made once.
    /// </summary>
    public static BitmapSource ForSoftening(BitmapSource picture)
    {
        // A picture already in Pbgra32 is used as it is and not cached against itself.
        if (picture.Format == PixelFormats.Pbgra32) return picture;
        // The weak table lets the converted copy go away once the source picture is no longer
        // referenced.
        return s_softenable.GetValue(picture, source =>
        {
            FormatConvertedBitmap converted = new(source, PixelFormats.Pbgra32, null, 0);
            converted.Freeze();
            return converted;
        });
    }

    /// <summary>Saturation as a multiplier: the middle of the range keeps the colours as they are.</summary>
    public static double SaturationFactor(double s)
    {
        s = Math.Clamp(s, 0, 1);
        // The result runs from 0 (grey) at s=0, through 1 at s=0.5, to 1.8 at s=1. The upper half
        // rises more gently than the lower half.
        return s <= 0.5 ? 2 * s : 1 + 1.6 * (s - 0.5);
    }

    /// <summary>
    /// Softens the picture and changes its saturation; when nothing is asked
    /// for, the picture itself comes back.
    /// </summary>
    public static BitmapSource Adjust(BitmapSource picture, double blur, double saturation)
    {
        // When Soften returns null, meaning nothing was asked for, the original picture is
        // returned unchanged.
        SoftPixels soft = Soften(ForSoftening(picture), blur, saturation);
        return soft is null ? picture : ToPicture(soft);
    }

    /// <summary>
    /// The same softening as <see cref="Adjust"/>, kept as pixels rather than a
    /// picture.
    /// </summary>
    public static SoftPixels Soften(BitmapSource source, double blur, double saturation)
    {
        blur = Math.Clamp(blur, 0, 1);
        double factor = SaturationFactor(saturation);
        bool hasBlur = blur > 0.005;
        bool hasColor = Math.Abs(factor - 1) > 0.005;
        // Null means there is nothing to do. Callers have to treat null as "use the picture as it
        // is".
        if (!hasBlur && !hasColor) return null;
        if (source.Format != PixelFormats.Pbgra32)
            throw new ArgumentException("The picture has to come from ForSoftening.", nameof(source));

        int width = source.PixelWidth;
        int height = source.PixelHeight;
        // The format is 4 bytes per pixel, and the stride is exactly width*4, which Halve and
        // BoxBlur both rely on.
        byte[] pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);

        // Strong blurs work at half size, and the radius below is taken from the new, halved
        // width. Halving removes fine detail that the blur would have smeared anyway.
        if (blur >= 0.15)
        {
            (width, height, pixels) = Halve(pixels, width, height);
        }

        // Saturation runs before the blur, so the blur averages pixels that have already been
        // recoloured.
        if (hasColor) Saturate(pixels, factor);

        if (hasBlur)
        {
            // The radius is a share of the working width. Example: blur 1 on 900 px halves it to
            // 450, giving round(1*0.055*450/2) = 12.
            int radius = Math.Max(1, (int)Math.Round(blur * 0.055 * width / 2));
            byte[] scratch = new byte[pixels.Length];
            // Three box passes in a row come close to a Gaussian-shaped blur. Each pass writes
            // rows into scratch and then columns back into pixels, so the result always ends up in
            // pixels.
            for (int pass = 0; pass < 3; pass++)
            {
                BoxBlur(pixels, scratch, width, height, radius, horizontal: true);
                BoxBlur(scratch, pixels, width, height, radius, horizontal: false);
            }
        }

        return new SoftPixels(width, height, pixels);
    }

    /// <summary>The soft pixels as a frozen picture.</summary>
    public static BitmapSource ToPicture(SoftPixels soft)
    {
        BitmapSource picture = BitmapSource.Create(soft.Width, soft.Height, 96, 96, PixelFormats.Pbgra32, null, soft.Pixels, soft.Width * 4);
        picture.Freeze();
        return picture;
    }

    /// <summary>
    /// The picture in half size, each new pixel the average of four: the blur
    /// radius is a share of the width, so the blur after it is done on fewer pixels.
    /// </summary>
    static (int, int, byte[]) Halve(byte[] px, int w, int h)
    {
        // Rounding up keeps an odd last row or column. Its pair is clamped to the edge pixel, so
        // that pixel is counted twice in the average.
        int w2 = (w + 1) / 2, h2 = (h + 1) / 2;
        byte[] small = new byte[w2 * h2 * 4];
        for (int y = 0; y < h2; y++)
            for (int x = 0; x < w2; x++)
            {
                int x0 = 2 * x, x1 = Math.Min(2 * x + 1, w - 1);
                int y0 = 2 * y, y1 = Math.Min(2 * y + 1, h - 1);
                int i = (y0 * w + x0) * 4, j = (y0 * w + x1) * 4;
                int k = (y1 * w + x0) * 4, l = (y1 * w + x1) * 4;
                int n = (y * w2 + x) * 4;
                for (int c = 0; c < 4; c++)
                    small[n + c] = (byte)((px[i + c] + px[j + c] + px[k + c] + px[l + c] + 2) >> 2);
            }
        return (w2, h2, small);
    }

    /// <summary>Moves a pixel toward or away from its own grey.</summary>
    static void Saturate(byte[] px, double factor)
    {
        // The factor is held as fixed point over 256, so 1.0 becomes 256.
        int f = (int)Math.Round(factor * 256);
        for (int i = 0; i < px.Length; i += 4)
        {
            int b = px[i], g = px[i + 1], r = px[i + 2], a = px[i + 3];
            // The luma weights sum to 256 (54+183+19), so a grey pixel keeps its value.
            int luma = (54 * r + 183 * g + 19 * b) >> 8;
            // The channels are premultiplied, so each colour is clamped to the pixel's alpha. A
            // colour channel above alpha would not be a valid Pbgra32 value.
            px[i] = (byte)Math.Clamp(luma + (((b - luma) * f) >> 8), 0, a);
            px[i + 1] = (byte)Math.Clamp(luma + (((g - luma) * f) >> 8), 0, a);
            px[i + 2] = (byte)Math.Clamp(luma + (((r - luma) * f) >> 8), 0, a);
        }
    }

    /// <summary>One pass of a square blur, either along the rows or the columns.</summary>
    static void BoxBlur(byte[] from, byte[] to, int w, int h, int radius, bool horizontal)
    {
        int lines, length, step, across;
        if (horizontal) { lines = h; length = w; step = w * 4; across = 4; }
        else { lines = w; length = h; step = w * 4; across = step; }

        int window = 2 * radius + 1;
        int limit = length - 1;
        for (int line = 0; line < lines; line++)
        {
            for (int c = 0; c < 4; c++)
            {
                int start = line * (horizontal ? step : 4) + c;
                int sum = 0;
                // Taps outside the line repeat the edge pixel, so the edges do not darken toward
                // black.
                for (int j = -radius; j <= radius; j++)
                    sum += from[start + Math.Clamp(j, 0, limit) * across];

                for (int i = 0; i < length; i++)
                {
                    // Adding `radius` rounds the division by `window`. The sliding sum then adds
                    // the next pixel and drops the oldest one, so each pixel costs the same no
                    // matter how large the radius is.
                    to[start + i * across] = (byte)((sum + radius) / window);
                    sum += from[start + Math.Min(i + radius + 1, limit) * across] -
                           from[start + Math.Max(i - radius, 0) * across];
                }
            }
        }
    }

    public sealed record SoftPixels(int Width, int Height, byte[] Pixels);

    public static BitmapSource Thumbnail(Preset preset)
    {
        return Render(preset, 96, 58);
    }

    #region Live wallpaper

    public sealed record LivePalette(string Id, string Name, Color[] Colors);

    public sealed record LiveBlob(int ColorIndex, double X, double Y, double Radius, double SwayX, double SwayY, double PeriodX, double PeriodY, double Phase);

    /// <summary>
    /// The colours the live wallpaper moves between: three colours of each preset.
    /// </summary>
    public static readonly LivePalette[] LivePalettes = Presets.Select(p => new LivePalette(p.Id, p.Name,
        new[] { p.Blobs[0].Color, p.Blobs[1 % p.Blobs.Length].Color, p.Blobs[2 % p.Blobs.Length].Color })).ToArray();

    /// <summary>
    /// Seven glows spread over the window, each in one of the palette's colours.
    /// </summary>
    public static readonly LiveBlob[] LiveBlobs =
    {
        new(0, 0.18, 0.22, 0.40, 0.16, 0.10, 23, 17, 0.0),
        new(1, 0.80, 0.28, 0.38, 0.14, 0.12, 19, 29, 1.7),
        new(2, 0.55, 0.95, 0.44, 0.18, 0.08, 31, 21, 3.1),
        new(1, 0.08, 0.90, 0.28, 0.10, 0.10, 27, 13, 4.4),
        new(1, 0.42, 0.50, 0.30, 0.12, 0.10, 37, 25, 2.3),
        new(0, 0.96, 0.78, 0.32, 0.10, 0.12, 17, 33, 5.2),
        new(2, 0.64, 0.08, 0.26, 0.14, 0.06, 29, 19, 0.9)
    };

    /// <summary>
    /// The glows drawn for this many lights: always the first ones in order, at
    /// least two and at most all of them.
    /// </summary>
    public static int[] LiveSet(int lights)
    {
        // Fewer than 2 lights, or more than there are glows, is clamped into range.
        int count = Math.Clamp(lights, 2, LiveBlobs.Length);
#pragma warning disable IDE0305
        return Enumerable.Range(0, count).ToArray();
#pragma warning restore IDE0305
    }

    /// <summary>
    /// A multiplier on the pace of the glows: two octaves either way, the middle
    /// of the range is the look's own rate.
    /// </summary>
    public static double LiveSpeedFactor(double s) => Math.Abs(s - 0.5) < 1e-9 ? 1 : Math.Pow(2, 4 * (Math.Clamp(s, 0, 1) - 0.5));

    /// <summary>How big the glows are: the middle of the range is the island's own.</summary>
    public static double LiveSizeFactor(double s) => Math.Abs(s - 0.5) < 1e-9 ? 1 : 0.55 + 0.9 * Math.Clamp(s, 0, 1);

    /// <summary>How bright the glows are: the middle of the range is the island's own.</summary>
    public static double LiveGain(double s) => Math.Abs(s - 0.5) < 1e-9 ? 1 : 0.4 + 1.2 * Math.Clamp(s, 0, 1);

    /// <summary>
    /// How far a glow has walked from where it rests: two swings, one over the
    /// window's width and one over its height, each at its own pace.
    /// </summary>
    public static (double X, double Y) LiveOffset(LiveBlob b, double seconds, double width, double height)
    {
        // The Y swing uses its own phase, scaled by 1.3, so X and Y do not peak together.
        return (b.SwayX * width * Math.Sin(2 * Math.PI * seconds / b.PeriodX + b.Phase), b.SwayY * height * Math.Sin(2 * Math.PI * seconds / b.PeriodY + b.Phase * 1.3));
    }

    /// <summary>
    /// How a glow moves at this second: a function of the seconds and of where
    /// the glow is in the line of them, so nothing is built up over the time.
    /// <para>
    /// Orbit takes the glows round in circles, every other one the other way;
    /// Breathe keeps every glow near its place and opens and closes it; any
    /// other motion lets the glow wander round its spot.
    /// </para>
    /// </summary>
    public static (double X, double Y, double Scale, double Opacity) LiveMotion(LiveBlob b, int index, string motion, double seconds, double width, double height)
    {
        switch (motion)
        {
            case "orbit":
                // Alternating the sign sends glows with odd index numbers around the other way.
                // Both axes share PeriodX, so each path is an ellipse.
                double angle = (index % 2 == 0 ? 1 : -1) * (2 * Math.PI * seconds / b.PeriodX + b.Phase);
                return (b.SwayX * width * Math.Sin(angle), b.SwayY * height * Math.Cos(angle), 1, 1);
            case "breathe":
                (double wanderX, double wanderY) = LiveOffset(b, seconds, width, height);
                double pulse = Math.Sin(2 * Math.PI * seconds / b.PeriodY + b.Phase);
                // The pulse keeps the opacity within 0.76..1 and the scale within 0.86..1.14.
                return (0.25 * wanderX, 0.25 * wanderY, 1 + 0.14 * pulse, 0.88 + 0.12 * pulse);
            default:
                (double driftX, double driftY) = LiveOffset(b, seconds, width, height);
                return (driftX, driftY, 1, 1);
        }
    }

    /// <summary>The colour a glow is drawn in: one of the palette's colours, taken round.</summary>
    public static Color LiveColor(LiveBlob b, Color[] glow) => glow[b.ColorIndex % glow.Length];

    /// <summary>The deep, dark ground the glows lie on: a hint of the second colour, so the backdrop is not plain black.</summary>
    public static Color LiveBase(Color[] glow)
    {
        // With a palette of one colour, that colour is used, since the index is held to the last
        // element.
        Color second = glow[Math.Min(1, glow.Length - 1)];
        return Color.FromRgb((byte)(5 + second.R * 0.05), (byte)(5 + second.G * 0.04), (byte)(8 + second.B * 0.07));
    }

    public static RadialGradientBrush BlobBrush(Color color, double softness = 0.5, double brightness = 0.5)
    {
        // Softness is moved to -0.5..0.5, so the stops below stay as they are at the middle.
        // Example: soft=0.5 puts the middle stop at 0.28 with alpha 30, times the gain.
        double soft = Math.Clamp(softness, 0, 1) - 0.5;
        double gain = LiveGain(brightness);
        // The brightness gain can push the alpha past 255, so it is clamped before the cast.
        byte Alpha(double value) => (byte)Math.Round(Math.Clamp(value * gain, 0, 255));

        RadialGradientBrush brush = new(
            new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(Alpha(230 - Math.Max(0d, soft) * 120), color.R, color.G, color.B), 0),
                new GradientStop(Color.FromArgb(Alpha(110 - 160 * soft), color.R, color.G, color.B), 0.45 - 0.34 * soft),
                new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1),
            });
        brush.Freeze();
        return brush;
    }

    public static Color[] ParseColors(IReadOnlyList<string> hex)
    {
        // There are always three colours. A missing entry, or a null list, falls back to the
        // matching colour of the first palette.
        return Enumerable.Range(0, 3).Select(i =>
            GlowPalette.ParseHex(hex is not null && i < hex.Count ? hex[i] : null, LivePalettes[0].Colors[i])).ToArray();
    }

    /// <summary>
    /// One frame of the live wallpaper: the dark ground and the glows placed
    /// where the look's motion has them at this second.
    /// </summary>
    public static BitmapSource RenderLive(Color[] palette, int width, int height, double seconds = 0, LiveLook look = null)
    {
        look ??= new LiveLook();

        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(LiveBase(palette)), null, new Rect(0, 0, width, height));

            double longest = Math.Max(width, height) * LiveSizeFactor(look.Size);
            foreach (int index in LiveSet(look.Lights))
            {
                LiveBlob blob = LiveBlobs[index];
                (double moveX, double moveY, double grow, double lighten) = LiveMotion(blob, index, look.Motion, seconds, width, height);
                double radius = blob.Radius * longest * grow;
                // Opacity is only pushed when it is below 1, and it must be popped in that same
                // case, so that later glows are not dimmed.
                if (lighten < 1) context.PushOpacity(lighten);
                context.DrawEllipse(BlobBrush(LiveColor(blob, palette), look.Softness, look.Brightness), null,
                    new Point(blob.X * width + moveX, blob.Y * height + moveY), radius, radius * 0.8);
                if (lighten < 1) context.Pop();
            }
        }

        RenderTargetBitmap target = new(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    #endregion

    static BitmapSource LoadCustom(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        CustomReads += 1;

        try
        {
            BitmapImage picture = new();
            picture.BeginInit();
            // OnLoad reads the whole file at once, so the file is not held open and can be deleted
            // or replaced afterwards.
            picture.CacheOption = BitmapCacheOption.OnLoad;
            picture.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Decoding at 900 px wide caps memory use and the work Soften has to do, whatever the
            // source size is.
            picture.DecodePixelWidth = 900;
            picture.UriSource = new Uri(path);
            picture.EndInit();
            picture.Freeze();
            return picture;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the chosen file into settings, so the look does not depend on where
    /// the picture happens to live. The picture used before is taken away first,
    /// so every change leaves exactly one of them on disk.
    /// </summary>
    public static string ImportCustom(string sourcePath)
    {
        // The source is decoded first, so a file that is not a picture never removes the picture
        // already stored.
        BitmapSource picture = LoadCustom(sourcePath);
        if (picture is null) return null;

        Directory.CreateDirectory(SettingsStore.Folder);
        // The file keeps the source's extension, which is why RemoveCustom matches every
        // island-wallpaper.* file.
        string target = Path.Combine(SettingsStore.Folder, $"island-wallpaper{Path.GetExtension(sourcePath).ToLowerInvariant()}");
        // The stored picture chosen again stays where it is.
        bool stored = string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase);
        if (!stored)
        {
            // RemoveCustom also clears s_custom. It is set again below only if the copy can be found.
            RemoveCustom();
            File.Copy(sourcePath, target, overwrite: true);
        }
        (DateTime, long)? version = VersionOf(target);
        s_custom = version is null ? null : (target, version.Value, picture);
        return target;
    }

    /// <summary>Forgets the stored picture and takes it off disk.</summary>
    public static void RemoveCustom()
    {
        s_custom = null;
        if (!Directory.Exists(SettingsStore.Folder)) return;
        foreach (string old in Directory.GetFiles(SettingsStore.Folder, "island-wallpaper.*"))
            try { File.Delete(old); } catch (Exception) { }
    }

    public static BitmapSource Render(Preset p, int width, int height)
    {
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(p.Background), null, new Rect(0, 0, width, height));

            int longSide = Math.Max(width, height);
            foreach ((Color color, double x, double y, double size) in p.Blobs)
            {
                double radius = size * longSide;
                context.DrawEllipse(BlobBrush(color), null, new Point(x * width, y * height), radius, radius * 0.8);
            }
        }

        RenderTargetBitmap target = new(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
