using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WindowsNotch.Services;

/// <summary>Colours taken from album art and app icons, for the accent and the album glow.</summary>
public static class ArtColors
{
    private const int HueBins = 24;

    /// <summary>
    /// The artwork's most vivid colour: the hue that carries the most saturated, bright pixels,
    /// averaged over those pixels. White when the image has no colour at all. The result may
    /// still be dull; callers that need a colourful one check it themselves.
    /// </summary>
    public static Color Vibrant(BitmapSource image)
    {
        // A thumbnail of about 48 px is enough to find the main hues and keeps this cheap on big art.
        BitmapSource source = image;
        var longest = Math.Max(image.PixelWidth, image.PixelHeight);
        if (longest > 48)
        {
            var scale = 48.0 / longest;
            source = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        }
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);

        var weight = new double[HueBins];
        var red = new double[HueBins];
        var green = new double[HueBins];
        var blue = new double[HueBins];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Transparent parts of an icon are not part of its colour.
            if (pixels[i + 3] < 128) continue;
            var (hue, saturation, max) = GlowPalette.ToHsv(Color.FromRgb(pixels[i + 2], pixels[i + 1], pixels[i]));
            if (saturation <= 0) continue;

            double b = pixels[i] / 255.0, g = pixels[i + 1] / 255.0, r = pixels[i + 2] / 255.0;
            // Saturation counts twice, so a small vivid patch outweighs a large muted area.
            var score = saturation * saturation * max;
            var bin = (int)(hue / 360 * HueBins) % HueBins;
            weight[bin] += score;
            red[bin] += r * score;
            green[bin] += g * score;
            blue[bin] += b * score;
        }

        var best = 0;
        for (var bin = 1; bin < HueBins; bin++)
            if (weight[bin] > weight[best]) best = bin;
        if (weight[best] <= 0) return Colors.White;

        var w = weight[best];
        return Color.FromRgb(
            (byte)Math.Round(red[best] / w * 255),
            (byte)Math.Round(green[best] / w * 255),
            (byte)Math.Round(blue[best] / w * 255));
    }
}
