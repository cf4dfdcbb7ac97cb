using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WindowsNotch.Services;

namespace WindowsNotch.Controls;

/// <summary>
/// The whole picture with the part the island shows marked on it. Dragging moves that part over
/// the picture and the wheel zooms; there is only something to drag once the part is smaller than
/// the picture.
/// </summary>
public sealed class PictureFramer : DragElement
{
    private static readonly Brush s_veil = Frozen(Color.FromArgb(0x99, 0, 0, 0));
    private static readonly Pen s_frame = FrozenPen(Colors.White, 1.5);

    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(PictureFramer),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnFramingChanged));

    /// <summary>The magnification over the picture's own fit, as the island's crop takes it.</summary>
    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
        nameof(Zoom), typeof(double), typeof(PictureFramer),
        new FrameworkPropertyMetadata(1d,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender, OnFramingChanged));

    public static readonly DependencyProperty FocusXProperty = DependencyProperty.Register(
        nameof(FocusX), typeof(double), typeof(PictureFramer),
        new FrameworkPropertyMetadata(0.5,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FocusYProperty = DependencyProperty.Register(
        nameof(FocusY), typeof(double), typeof(PictureFramer),
        new FrameworkPropertyMetadata(0.5,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly DependencyPropertyKey CanMovePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(CanMove), typeof(bool), typeof(PictureFramer), new PropertyMetadata(false));

    /// <summary>Read by the caption beside it, so it is a property that tells when it changes.</summary>
    public static readonly DependencyProperty CanMoveProperty = CanMovePropertyKey.DependencyProperty;

    public PictureFramer()
    {
        Cursor = Cursors.Arrow;
    }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public double FocusX
    {
        get => (double)GetValue(FocusXProperty);
        set => SetValue(FocusXProperty, value);
    }

    public double FocusY
    {
        get => (double)GetValue(FocusYProperty);
        set => SetValue(FocusYProperty, value);
    }

    /// <summary>Whether the shown part leaves room to move it: not while the picture is shown whole.</summary>
    public bool CanMove => (bool)GetValue(CanMoveProperty);

    private static void OnFramingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var framer = (PictureFramer)d;
        var crop = framer.Crop();
        var canMove = framer.Source != null && (crop.Width < 0.999 || crop.Height < 0.999);
        framer.SetValue(CanMovePropertyKey, canMove);
        framer.Cursor = canMove ? Cursors.SizeAll : Cursors.Arrow;
    }

    private double Aspect => Source is { Width: > 0, Height: > 0 } s ? s.Width / s.Height : 0;

    /// <summary>The shown part, in shares of the picture, exactly as the island crops it.</summary>
    private Rect Crop() => IslandWallpapers.CropFor(Aspect, Zoom, FocusX, FocusY);

    /// <summary>The picture fitted whole into this control, centred.</summary>
    private Rect PictureBox()
    {
        var aspect = Aspect;
        if (aspect <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return Rect.Empty;
        var width = Math.Min(ActualWidth, ActualHeight * aspect);
        var height = width / aspect;
        return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
    }

    /// <summary>Centres the shown part on <paramref name="point"/> (in this control's coordinates),
    /// as far as the picture's edges allow.</summary>
    public void MoveTo(Point point)
    {
        var box = PictureBox();
        if (!CanMove || box.IsEmpty) return;
        var crop = Crop();
        var u = (point.X - box.X) / box.Width;
        var v = (point.Y - box.Y) / box.Height;
        // The focus places the part within the room left over (CropFor), so it is that room's share.
        if (crop.Width < 1) SetCurrentValue(FocusXProperty, Math.Clamp((u - crop.Width / 2) / (1 - crop.Width), 0, 1));
        if (crop.Height < 1) SetCurrentValue(FocusYProperty, Math.Clamp((v - crop.Height / 2) / (1 - crop.Height), 0, 1));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var box = PictureBox();
        if (box.IsEmpty || Source == null) return;
        dc.DrawImage(Source, box);

        var crop = Crop();
        var part = new Rect(box.X + crop.X * box.Width, box.Y + crop.Y * box.Height,
                            crop.Width * box.Width, crop.Height * box.Height);
        // Everything outside the shown part is veiled.
        var veil = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(box), new RectangleGeometry(part));
        dc.DrawGeometry(s_veil, null, veil);
        dc.DrawRectangle(null, s_frame, part);
    }

    protected override void DragTo(Point point) => MoveTo(point);

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // A notch zooms by a tenth, within the range the picture's look allows.
        var zoom = Zoom + e.Delta / 120d * 0.1;
        SetCurrentValue(ZoomProperty, Math.Clamp(zoom, IslandWallpapers.ZoomTimes(0), IslandWallpapers.ZoomTimes(1)));
        e.Handled = true;
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Color c, double thickness)
    {
        var pen = new Pen(new SolidColorBrush(c), thickness);
        pen.Freeze();
        return pen;
    }
}
