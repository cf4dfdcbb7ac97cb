/*
 * Builds the island's outline and sizes its layers and glow each time the animated values change.
 * It also holds tooling that runs a scripted demo and renders the window into PNG images and
 * contact sheets. ApplyShape reads the current values of the _w, _h, _r, _y and _t springs and
 * calls BuildShape for a frozen geometry. That one geometry is shared by the fill, the backdrop
 * clip and the glow strokes, so they always line up. The capture helpers render Root into
 * RenderTargetBitmaps at the window's DPI, and the analysis helpers read those bitmaps back as
 * Pbgra32 bytes. FreezeGlowForCapture and SettleForSnapshot stop motion first, so repeated
 * captures stay comparable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WindowsNotch.Animation;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using Forms = System.Windows.Forms;

namespace WindowsNotch;

public partial class IslandWindow
{

    // ────────────────────────────────────────────────────── shape geometry ──

    private void ApplyShape()
    {
        // The stale flag is cleared before any work, so a redraw requested while this runs is not
        // lost. Width and height are floored at 4, which keeps the arcs and clips from collapsing
        // to nothing.
        _shapeStale = false;
        _shapeDraws++;
        double w = Math.Max(_w.Value, 4), h = Math.Max(_h.Value, 4);
        double t = Math.Clamp(_t.Value, 0, 1);
        double drop = Math.Max(_y.Value, _yFloor);

        // The ears grow a little with height and fold away as the top rounds.
        double ear = (7 + 5 * Math.Clamp((h - 32) / 120, 0, 1)) * Math.Max(0, 1 - 2 * t);
        // With ears the bottom radius must fit inside h - ear, so the straight side still reaches
        // down from the ear. With a rounded top it must fit half the shorter side.
        double half = t >= 0.5 ? Math.Min(w, h) / 2 : Math.Min(w / 2, h - ear);
        double rb = Math.Clamp(_r.Value, 0, Math.Max(0, half));
        // The top radius only starts at t = 0.5 and reaches rb at t = 1. For example, rb = 20 at t
        // = 0.75 gives rt = 10.
        double rt = rb * Math.Max(0, (2 * t) - 1);
        bool straight = t < 0.5;

        // The host's bounding box includes both ears.
        IslandHost.Width = w + 2 * ear;
        IslandHost.Height = h;
        IslandHost.Margin = new Thickness(0, drop, 0, 0);

        // The same frozen geometry is reused for the fill, the backdrop clip and the glow paths,
        // so it is built only once per call.
        Geometry shape = BuildShape(w, h, rb, rt, ear, true);
        ShapePath.Data = shape;
        // The hit pad's corners run 10 units rounder than the shape's bottom radius.
        HitPad.CornerRadius = new CornerRadius(rb + 10); // the pad's own shape
        ContentHost.Width = w;
        ContentHost.Height = h;
        // Sits between the two ears.
        ContentHost.Margin = new Thickness(ear, 0, 0, 0);
        // The content clip is a plain rounded rectangle using rb, not the eared outline, so
        // content never reaches into the ears.
        _contentClip.Rect = new Rect(0, 0, w, h);
        _contentClip.RadiusX = _contentClip.RadiusY = rb;

        // The sampled-blur backdrop clipped to the same outline.
        BackdropHost.Clip = shape;

        // The backdrop fades out as the pill shrinks, so the art eases
        // instead of snapping.
        if (BackdropImage.Fill is not null)
        {
            // Smoothstep over h from 70 to 150. At h = 110, bt = 0.5 and bv = 0.5; at 150 or more
            // the backdrop is fully opaque. Below 0.5% opacity it is collapsed, so it skips
            // rendering.
            double bt = Math.Clamp(h - 70, 0, 80) / 80;
            double bv = bt * bt * (3 - 2 * bt);
            BackdropHost.Opacity = bv;
            BackdropHost.Visibility = bv > 0.005 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Backdrop motion runs only while there is art, the backdrop is visible, and the mode is
        // not Idle.
        UpdateBackdropMotion(
            BackdropImage.Fill is not null && BackdropHost.Visibility == Visibility.Visible
            && _mode != Mode.Idle);

        // The single-row layers are capped at 36 units tall even when the island is taller.
        double slotH = Math.Min(h, 36);
        MusicLayer.Height = slotH;
        HudLayer.Height = slotH;
        IdleLayer.Height = slotH;

        // The drop shadow fades in with height and gives way to the glow.
        double ring = RingShare(h);
        // Operator precedence makes this (ring >= RingTakesOver) != RingHidesGlow, read before
        // _ringShare is updated. It is true when the two disagree, and only then are the glow
        // animation and audio pulse refreshed at the end.
        bool pick = ring >= RingTakesOver != RingHidesGlow;
        _ringShare = ring;
        bool glow = GlowShown && !RingHidesGlow;
        // When there is no glow, the shadow reaches at most 0.5, ramping over h from 60 to 180.
        // For example, h = 120 gives 0.25.
        double shadow = glow ? 0 : 0.5 * Math.Clamp(h - 60, 0, 120) / 120;
        Shadow.Opacity = shadow;
        // The effect is detached below 0.01 opacity, so a near-invisible shadow costs no render
        // pass.
        if (shadow > 0.01 && ShapePath.Effect == null) { ShapePath.Effect = Shadow; }
        else if (shadow <= 0.01 && ShapePath.Effect != null) { ShapePath.Effect = null; }

        if (!glow)
        {
            CoreHost.Visibility = RimHost.Visibility = GlowHost.Visibility = Visibility.Collapsed;
        }
        else
        {
            GlowHost.Visibility = CoreHost.Visibility = RimHost.Visibility = Visibility.Visible;
            CorePath.Data = shape;
            MidPath.Data = shape;
            HaloPath.Data = shape;
            // While the ears show, the rim stays open along the top.
            RimPath.Data = straight ? BuildShape(w, h, rb, rt, ear, false) : shape;
            // sz ramps over the first 20 units above h = 14, and sf ramps over 200. So small
            // islands get most of their glow growth early.
            double sf = Math.Clamp(h - 14, 0, 200) / 200;
            double sz = Math.Clamp(h - 14, 0, 20) / 20;

            // GlowSize maps to a reach of 0.45 to 1.55, scaled by _introBloom. For example, at h =
            // 34 (sz = 1, sf = 0.1), reach 1 gives a halo blur of 25.4. The mid layer scales by
            // the square root of reach, so it grows more gently.
            double reach = (0.45 + 1.10 * Math.Clamp(_settings.GlowSize, 0, 1)) * _introBloom;
            double plateau = 0.20 + 0.94 * Math.Clamp(_settings.GlowIntensity, 0, 1);

            HaloBlur.Radius = (12 + 12 * sz + 14 * sf) * reach;
            HaloPath.StrokeThickness = (2 + 4 * sz + 6 * sf) * reach;
            MidBlur.Radius = (4 + 4 * sz + 4 * sf) * Math.Sqrt(reach);
            MidPath.StrokeThickness = (2 + 2 * sz + 2 * sf) * Math.Sqrt(reach);
            CoreBlur.Radius = 2.2 + 1.3 * sz + 2 * sf;
            CorePath.StrokeThickness = 0.8 + 1 * sz + 1 * sf;
            RimPath.StrokeThickness = RimThickness(h);

            // The base opacities the glow animation works from.
            _haloBase = Math.Clamp(0.9 * _glowStrength * plateau * (1 - 0.15 * sf), 0, 1);
            _coreBase = Math.Clamp(0.95 * _glowStrength * plateau, 0, 1);
            _rimBase = Math.Clamp((0.75 + 0.25 * _glowStrength) * Math.Min(1, 0.4 + plateau), 0, 1);
            ApplyGlowOpacity();
        }
        // The last drawn size, radius and ear are kept for TopEdge. They are updated even when the
        // glow is hidden.
        _shapeW = w;
        _shapeH = h;
        _shapeR = rb;
        _shapeEar = ear;
        // The ring and intro trace are applied after the fields above are stored, on every call.
        ApplyRing();
        ApplyIntroTrace();
        if (pick) { UpdateGlowAnimation(); UpdateAudioPulse(); }
    }

    /// <summary>
    /// Rim width grows from 1.2 to 1.7 as h goes from 14 to 34, then scales by 0.45 to 1.55 with
    /// RimWidth. For example, h = 34 with RimWidth 0.5 gives 1.7.
    /// </summary>
    private double RimThickness(double h) =>
        (1.2 + 0.5 * Math.Clamp((h - 14) / 20, 0, 1)) * (0.45 + 1.1 * Math.Clamp(_settings.RimWidth, 0, 1));

    // Either a square top flaring into ears, or a fully rounded pill.
    private static Geometry BuildShape(double w, double h, double rb, double rt, double ear, bool closed)
    {
        var geo = new StreamGeometry();
        using (StreamGeometryContext ctx = geo.Open())
        {
            // The eared path is used whenever ears show or the top is square. It spans w + 2 ×
            // ear, starting at the top-left corner of the host box. The fully rounded branch spans
            // only w, since ears are gone there.
            if (ear > 0.05 || rt < 0.05)
            {
                double left = ear, right = ear + w;
                // When closed is false, the figure is neither filled nor closed, so the top edge
                // between the ears is never drawn.
                ctx.BeginFigure(new Point(0, 0), closed, closed);
                if (ear > 0.05)
                    ctx.QuadraticBezierTo(new Point(left, 0), new Point(left, ear), true, true);
                else
                    ctx.LineTo(new Point(left, 0), closed, true);
                ctx.LineTo(new Point(left, h - rb), true, true);
                // The bottom corners sweep counterclockwise because this path runs down the left
                // side and back up the right.
                ctx.ArcTo(new Point(left + rb, h), new Size(rb, rb), 0, false, SweepDirection.Counterclockwise, true, true);
                ctx.LineTo(new Point(right - rb, h), true, true);
                ctx.ArcTo(new Point(right, h - rb), new Size(rb, rb), 0, false, SweepDirection.Counterclockwise, true, true);
                if (ear > 0.05)
                {
                    ctx.LineTo(new Point(right, ear), true, true);
                    ctx.QuadraticBezierTo(new Point(right, 0), new Point(right + ear, 0), true, true);
                }
                else
                {
                    ctx.LineTo(new Point(right, 0), true, true);
                }
            }
            else
            {
                // The rounded figure starts after the top-left arc and runs clockwise. It uses rt
                // for the top corners and rb for the bottom ones.
                ctx.BeginFigure(new Point(rt, 0), true, true);
                ctx.LineTo(new Point(w - rt, 0), true, true);
                ctx.ArcTo(new Point(w, rt), new Size(rt, rt), 0, false, SweepDirection.Clockwise, true, true);
                ctx.LineTo(new Point(w, h - rb), true, true);
                ctx.ArcTo(new Point(w - rb, h), new Size(rb, rb), 0, false, SweepDirection.Clockwise, true, true);
                ctx.LineTo(new Point(rb, h), true, true);
                ctx.ArcTo(new Point(0, h - rb), new Size(rb, rb), 0, false, SweepDirection.Clockwise, true, true);
                ctx.LineTo(new Point(0, rt), true, true);
                ctx.ArcTo(new Point(rt, 0), new Size(rt, rt), 0, false, SweepDirection.Clockwise, true, true);
            }
        }
        // Freezing lets several paths, and the clip, share the geometry without copies.
        geo.Freeze();
        return geo;
    }

    // ──────────────────────────────────────────────────────────────── demo ──

    private static MediaSnapshot CreateDemoSnapshot()
    {
        BitmapSource art = DemoArt.Create();
        return new MediaSnapshot("Neon Horizons", "The Night Drive", "Spotify", true, true, true, true, true,
            TimeSpan.FromSeconds(83), TimeSpan.FromSeconds(243), DateTimeOffset.Now, art, ArtColors.Vibrant(art),
            false, false, false, 0, "");
    }

    private static IslandNotification CreateDemoNotification(uint id, string app, string title, string body, int minutesAgo = 0) =>
        new IslandNotification(id, app, title, body, DateTimeOffset.Now.AddMinutes(-minutesAgo), DemoArt.CreateIcon(id), null);

    public void StartDemo()
    {
        // With "idle", sleep and optionally glow animation are switched off and media is cleared.
        // With "1", the demo track is shown and left still. Any other value starts the cycle.
        string? still = Environment.GetEnvironmentVariable("ISLET_DEMO_STATIC");
        if (still == "idle")
        {
            _settings.SleepWhenIdle = false;
            if (Environment.GetEnvironmentVariable("ISLET_DEMO_NOANIM") == "1")
                _settings.AnimateGlow = false;
            _vm.ApplyMedia(null);
            UpdateMode();
            return;
        }
        _vm.ApplyMedia(CreateDemoSnapshot());
        UpdateMode();
        if (still == "1") return;

        // Cycles through the island's states on a fixed beat.
        int step = 0;
        // Nine phases at 3.5 s each make a 31.5 s loop.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        timer.Tick += (_, _) =>
        {
            // step is read and then incremented, so phase 2 sees step already advanced. The first
            // notification gets id 1003, the next 1012, and so on, so each one is distinct.
            int phase = step++ % 9;
            switch (phase)
            {
                case 0:
                    Sleep();
                    break;
                case 1:
                    if (_vm.Art is ImageSource art) ShowSongBubble(art);
                    break;
                case 2:
                    IslandNotification note = CreateDemoNotification((uint)(1000 + step), "Messages", "Alex Morgan",
                        "Are we still on for 7? I booked the table.");
                    // The bubble shows only when the view model accepts the notification.
                    if (_vm.OnNotificationArrived(note)) ShowNotificationBubble(note);
                    break;
                case 3:
                    ShowBanner();
                    break;
                case 4:
                    Wake();
                    break;
                case 5:
                    _vm.HoldOpen(true);
                    Expand(IslandTab.Home);
                    break;
                case 6:
                    _vm.ActiveTab = IslandTab.Controls;
                    break;
                case 7:
                    _vm.HoldOpen(false);
                    Collapse();
                    break;
                case 8:
                    ShowHud(HudKind.Volume, "", "", 2, false);
                    break;
            }
        };
        timer.Start();
    }

    // ─────────────────────────────────────────────────── snapshot sheets ──

    private void FreezeGlowForCapture()
    {
        // Live inputs are stopped first: the listener, the backdrop motion and the sampler. This
        // keeps later frames from changing between captures.
        _capturing = true;
        _listener.Stop();
        _stillBackdrop = true;
        UpdateBackdropMotion(_backdropShown);
        if (_sampler != null) _sampler.Enabled = false;
        // Clearing the animation lets the local value of 1 take effect; otherwise the running
        // animation would keep overriding it.
        BeginAnimation(GlowLevelProperty, null);
        GlowLevel = 1;
        _pinTallCanvas = true;
        FitCanvas();
    }

    // Starts an animation and grabs a frame every `every` ms up to `until`.
    private async Task<(List<BitmapSource>, List<string>)> FilmIntroAsync(Action start, int every, int until, bool whole = false)
    {
        var frames = new List<BitmapSource>();
        var times = new List<string>();
        var clock = Stopwatch.StartNew();
        start();
        // Targets run 0, every, 2 × every, up to and including until. For example, every = 50 and
        // until = 400 give nine frames. The 4 ms polling means actual times can run late, so each
        // label records the real elapsed milliseconds rather than the target.
        for (int due = 0; due <= until; due += every)
        {
            while (clock.ElapsedMilliseconds < due) await Task.Delay(4);
            times.Add($"{clock.ElapsedMilliseconds} ms");
            frames.Add(whole ? Capture(true) : Middle(Capture(true)));
        }
        return (frames, times);
    }

    // The centre strip of a capture, where the intro plays.
    private BitmapSource Middle(BitmapSource full)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // The crop is 520 by 110 DIPs, centred horizontally and anchored at the top. At 150% scale
        // that is 780 by 165 pixels, capped to the image.
        int width = Math.Min(full.PixelWidth, (int)Math.Round(520 * dpi.DpiScaleX));
        int height = Math.Min(full.PixelHeight, (int)Math.Round(110 * dpi.DpiScaleY));
        var crop = new CroppedBitmap(full, new Int32Rect((full.PixelWidth - width) / 2, 0, width, height));
        crop.Freeze();
        return crop;
    }

    // Renders with only the given island children showing, then restores them.
    private BitmapSource Only(UIElement[] shown, bool asSeen)
    {
        // Original opacities are saved so they can be restored after the render.
        var saved = IslandHost.Children.OfType<UIElement>().Select(child => (child, child.Opacity)).ToList();
        double rootOpacity = Root.Opacity;
        foreach (var (child, opacity) in saved)
            child.Opacity = !shown.Contains(child) ? 0 : asSeen ? opacity : 1;
        Root.Opacity = 1;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // Unlike Capture, nothing is drawn behind Root here, so the bitmap keeps its transparency.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(Root.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(Root.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(Root);
        bmp.Freeze();
        foreach (var (child, opacity) in saved)
            child.Opacity = opacity;
        Root.Opacity = rootOpacity;
        return bmp;
    }

    // Mean brightness of the island's top edge, between its corners.
    private double TopEdge(BitmapSource full)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        Point origin = IslandHost.TranslatePoint(new Point(0, 0), Root);
        // The sampled span starts after the ear and bottom radius, inset 4 more DIPs on each side,
        // so the rounded corners are left out.
        int left = (int)Math.Ceiling((origin.X + _shapeEar + _shapeR + 4) * dpi.DpiScaleX);
        int right = (int)Math.Floor((origin.X + _shapeEar + _shapeW - _shapeR - 4) * dpi.DpiScaleX);
        // The band runs 3 DIPs above and below the island's top, clamped to the image. At scale 1
        // with origin.Y = 0, that gives rows 0 to 3.
        int top = Math.Max(0, (int)Math.Floor((origin.Y - 3) * dpi.DpiScaleY));
        int bottom = Math.Min(full.PixelHeight - 1, (int)Math.Ceiling((origin.Y + 3) * dpi.DpiScaleY));
        if (right <= left || bottom <= top) return 0;
        int width = full.PixelWidth, rows = bottom - top + 1;
        // Full-width rows are copied at 4 bytes per pixel, which assumes a Pbgra32 source such as
        // Capture produces.
        var px = new byte[width * 4 * rows];
        full.CopyPixels(new Int32Rect(0, top, width, rows), px, width * 4, 0);
        double sum = 0;
        for (int x = left; x <= right; x++)
        {
            // Each column scores its brightest channel over all rows, so a thin line anywhere in
            // the band still counts. The result is the average of those column peaks, from 0 to
            // 255.
            int peak = 0;
            for (int y = 0; y < rows; y++)
            {
                int i = (y * width + x) * 4;
                peak = Math.Max(peak, Math.Max(px[i], Math.Max(px[i + 1], px[i + 2])));
            }
            sum += peak;
        }
        return sum / (right - left + 1);
    }

    // Counts the pixels opaque in both images and the largest colour
    // difference between them.
    private static (int, int) ColourGap(BitmapSource a, BitmapSource b)
    {
        int width = a.PixelWidth, height = a.PixelHeight;
        // Both images must match in size and use 4 bytes per pixel.
        var pa = new byte[width * height * 4];
        var pb = new byte[width * height * 4];
        a.CopyPixels(pa, width * 4, 0);
        b.CopyPixels(pb, width * 4, 0);
        int count = 0, gap = 0;
        for (int i = 0; i < pa.Length; i += 4)
        {
            // Pixels under alpha 102 in either image, about 40% opacity, are skipped.
            if (pa[i + 3] < 102 || pb[i + 3] < 102) continue;
            count++;
            for (int k = 0; k < 3; k++)
                gap = Math.Max(gap, Math.Abs(pa[i + k] * 255 / pa[i + 3] - pb[i + k] * 255 / pb[i + 3]));
        }
        return (count, gap);
    }

    private async Task CaptureFor(List<BitmapSource> frames, int count, bool dark = false)
    {
        for (int i = 0; i < count; i++)
        {
            // Frames are at least 40 ms apart, plus the time each capture takes.
            await Task.Delay(40);
            frames.Add(Capture(dark));
        }
    }

    private static void SaveSheet(List<BitmapSource> frames, string path, bool dark, IReadOnlyList<string>? labels = null, double scale = .5)
    {
        // The cell size comes from the first frame, so frames must be non-empty and share one
        // size.
        int fw = (int)(frames[0].PixelWidth * scale), fh = (int)(frames[0].PixelHeight * scale);
        // The grid has four columns, with rows rounded up. For example, 9 frames make 3 rows.
        int rows = (frames.Count + 3) / 4;
        var label = new Typeface("Segoe UI");
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            if (dark) dc.DrawRectangle(Brushes.Black, null, new(0, 0, 4 * fw, rows * fh));
            for (int i = 0; i < frames.Count; i++)
            {
                var cell = new Rect(i % 4 * fw, i / 4 * fh, fw, fh);
                dc.DrawImage(frames[i], cell);
                dc.DrawRectangle(null, new(dark ? Brushes.DimGray : Brushes.White, 1), cell);
                if (labels is not null && i < labels.Count)
                {
                    var text = new FormattedText(labels[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        label, 11, dark ? Brushes.Gainsboro : Brushes.Black, 1);
                    dc.DrawText(text, new Point(cell.Left + 5, cell.Bottom - text.Height - 3));
                }
            }
        }
        // The sheet renders at 96 DPI, so one DIP is one pixel in the file.
        var bmp = new RenderTargetBitmap(4 * fw, rows * fh, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // The target folder is created if needed before the file is written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    #region debug sketches
    void SettleForSnapshot()
    {
        // Jump the springs to their targets and stop the frame loop.
        foreach (Spring s in new[] { _w, _h, _r, _y, _t, _ox, _oy }) s.Snap(s.Target);
        StopFrameLoop();
        ApplyShape();
        // Only the layer that LayerFor returns for the current mode stays visible at full opacity.
        FrameworkElement active = LayerFor(_mode);
        foreach (FrameworkElement e in (FrameworkElement[])
            [IdleLayer, BubbleLayer, MusicLayer, LyricsLayer, MusicCardLayer, HudLayer, NotificationLayer, ExpandedLayer, IntroLayer])
        {
            // Animations are removed before values are set, since an active animation would
            // override them.
            e.BeginAnimation(OpacityProperty, null);
            e.Opacity = ReferenceEquals(e, active) ? 1 : 0;
            e.Visibility = ReferenceEquals(e, active) ? Visibility.Visible : Visibility.Collapsed;
            e.Effect = null;
            if (e.RenderTransform is ScaleTransform st) { st.BeginAnimation(ScaleTransform.ScaleXProperty, null); st.BeginAnimation(ScaleTransform.ScaleYProperty, null); st.ScaleX = st.ScaleY = 1; }
        }
        Root.BeginAnimation(OpacityProperty, null);
        Root.Opacity = 1;
        // Hold the music views still for the captures.
        MusicLayer.FreezeForSnapshot();
        MusicCardLayer.FreezeForSnapshot();
        LyricsLayer.FreezeForSnapshot();
        // Layout is forced so the next capture sees the settled sizes.
        Root.UpdateLayout();
    }

    /// <summary>Renders one element on its own, with a margin, on a dark
    /// gradient.</summary>
    static void SaveElement(FrameworkElement element, string path)
    {
        const double pad = 24;
        DpiScale dpi = VisualTreeHelper.GetDpi(element);
        // The element keeps its own DIP size inside a 24-DIP margin. The bitmap is sized in device
        // pixels, so the DIP drawing is scaled to match.
        double width = element.ActualWidth + 2 * pad, height = element.ActualHeight + 2 * pad;
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(width * dpi.DpiScaleX),
            (int)Math.Ceiling(height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            // A blue-grey bed so light text stays readable.
            dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(40, 52, 70), Color.FromRgb(18, 22, 30), 60),
                null, new Rect(0, 0, width, height));
            dc.DrawRectangle(new VisualBrush(element), null,
                new Rect(pad, pad, element.ActualWidth, element.ActualHeight));
        }
        bmp.Render(v);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }
    #endregion
    void Save(string path, bool dark = false) => SavePng(Capture(dark), path);

    // Writes a bitmap out as a PNG.
    private static void SavePng(BitmapSource image, string path)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        using var fs = File.Create(path); enc.Save(fs);
    }

    private BitmapSource Capture(bool dark = false)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        Size sz = new(Root.ActualWidth, Root.ActualHeight);
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(sz.Width * dpi.DpiScaleX),
            (int)Math.Ceiling(sz.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // The window is transparent; flatten it onto a gradient backdrop.
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            // The dark and light beds are two-stop gradients at a 20-degree angle.
            Brush b = dark
                ? new LinearGradientBrush(Color.FromRgb(40, 40, 16), Color.FromRgb(26, 22, 34), 20)
                : new LinearGradientBrush(Color.FromRgb(58, 76, 120), Color.FromRgb(140, 98, 160), 20);
            dc.DrawRectangle(b, null, new Rect(sz));
        }
        // Rendering the bed and then Root into the same bitmap composites the window over it.
        bmp.Render(v);
        bmp.Render(Root);
        bmp.Freeze();
        return bmp;
    }

    public void PrepareStateCheck() => _offscreen = true;
}
