/*
 * Code-behind for a settings view. It dims the "Glass" bars under the background section while the
 * user presses or wheels a PillSlider, ColorWheel or PictureFramer, and fades the scroller's
 * bottom edge while more content lies below. The constructor collects the bars once, and every
 * peek animates that list. A press sets _held so the wheel timer's tick cannot bring the bars back
 * early; losing capture, hiding the page or switching section clears it. Enter or Escape in the
 * city box commits or discards the edit, then ends typing through the hosting IslandWindow.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WindowsNotch.Controls;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Frozen, so one brush is shared by every instance; it is only assigned, never changed.
    /// </summary>
    private static readonly Brush s_fade = CreateFade();

    /// <summary>
    /// Remembered so Watch can unsubscribe the old view model when the DataContext changes.
    /// </summary>
    private SettingsViewModel? _settings;
    private readonly DispatcherTimer _peekTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly List<Border> _glass = [];
    /// <summary>
    /// True from a qualifying press until Peek(false); while set, the timer's tick leaves the bars
    /// dimmed.
    /// </summary>
    private bool _held;

    public SettingsPage()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates BackgroundSection. Bars match by
        // reference to this exact style instance, so a Border with any other style is skipped.
        FindGlass(BackgroundSection, (Style)Resources["Glass"]);

        // Fading is on scrolling, not on sizes.
        Scroller.ScrollChanged += (_, _) => UpdateFade();
        IsVisibleChanged += (_, _) =>
        {
            Scroller.ScrollToTop();
            Peek(false);
        };

        // Null when the DataContext isn't an IslandViewModel; Watch then only unsubscribes.
        DataContextChanged += (_, _) =>
            Watch((DataContext as IslandViewModel)?.Settings);

        // Grabbing a control catches the drag itself, so the "bar under the
        // mouse" trigger never hears it. Pressing lights the peek until the
        // capture is lost; a wheel turn lights it for a short while.
        BackgroundSection.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            // The test is on OriginalSource itself, so only a press whose source is one of these
            // three types lights the peek.
            if (e.OriginalSource is not (PillSlider or ColorWheel or PictureFramer))
            {
                return;
            }
            _held = true;
            Peek(true);
        }), handledEventsToo: true);

        BackgroundSection.AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler((_, _) => Peek(false)), true);

        BackgroundSection.AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(OnBackgroundWheel), handledEventsToo: true);

        // One-shot: it stops itself, and it skips restoring if a press took over during the wheel
        // window.
        _peekTimer.Tick += (_, _) =>
        {
            _peekTimer.Stop();
            if (!_held)
            {
                Peek(false);
            }
        };
    }

    /// <summary>
    /// Null when the page isn't hosted in an IslandWindow, which is why callers use ?.
    /// </summary>
    private IslandWindow? Island => Window.GetWindow(this) as IslandWindow;

    private void Watch(SettingsViewModel? settings)
    {
        if (_settings is not null)
        {
            _settings.PropertyChanged -= OnSettingsChanged;
        }
        _settings = settings;
        if (_settings is not null)
        {
            _settings.PropertyChanged += OnSettingsChanged;
        }
    }

    /// <summary>
    /// Only a section switch resets the scroll and the bars; other property changes are ignored.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsViewModel.Section))
        {
            return;
        }
        Scroller.ScrollToTop();
        Peek(false);
    }

    // A wheel turn never captures the mouse, so a short timer brings the bars back.
    private void OnBackgroundWheel(object sender, MouseWheelEventArgs e)
    {
        // ColorWheel is left out here, so wheeling over it does not dim the bars.
        if (e.OriginalSource is not (PillSlider or PictureFramer))
        {
            return;
        }
        Peek(true);
        // Stop then Start restarts the 700 ms count, so turns at 0 and 500 ms keep the bars dimmed
        // until 1200 ms.
        _peekTimer.Stop();
        _peekTimer.Start();
    }

    /// <summary>The glass bars under the background section.</summary>
    internal IReadOnlyList<Border> Glass => _glass;

    /// <summary>
    /// Depth-first over the logical tree; it still recurses into a matched Border, so nested bars
    /// are found too.
    /// </summary>
    private void FindGlass(DependencyObject node, Style glass)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            if (child is Border b && ReferenceEquals(b.Style, glass))
            {
                _glass.Add(b);
            }
            FindGlass(child, glass);
        }
    }

    /// <summary>
    /// On fades the bars to 0.15 over 160 ms, off returns them to 0.78 over 280 ms. Turning off
    /// also clears the hold and stops any pending tick.
    /// </summary>
    private void Peek(bool on)
    {
        if (!on)
        {
            _held = false;
            _peekTimer.Stop();
        }

        var animation = new DoubleAnimation(on ? 0.15 : 0.78,
                                            TimeSpan.FromMilliseconds(on ? 160 : 280))
        {
            EasingFunction = new QuadraticEase()
        };
        foreach (var b in _glass)
        {
            b.BeginAnimation(OpacityProperty, animation);
        }
    }

    private void UpdateFade()
    {
        // The mask is only applied while more than 1 px remains below. With ScrollableHeight 400
        // and offset 399.5 the gap is 0.5, so the mask is removed and the last row shows fully.
        Scroller.OpacityMask = Scroller.ScrollableHeight - Scroller.VerticalOffset > 1 ? s_fade : null;
    }

    /// <summary>Solid at the top, fading out toward the bottom edge.</summary>
    private static Brush CreateFade()
    {
        // Opaque over the top 80% of the height, then fading to transparent at the bottom.
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Colors.Black, 0),
                new GradientStop(Colors.Black, 0.8),
                new GradientStop(Colors.Transparent, 1),
            },
        };
        b.Freeze();
        return b;
    }

    private void OnTypingBoxMouseDown(object sender, MouseButtonEventArgs e)
    {
        Island?.BeginTyping();
    }

    private void OnCityKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }
        // Enter pushes the typed text to the binding source; Escape reloads the source value,
        // discarding the edit. Both end typing and mark the key handled.
        if (e.Key == Key.Enter)
        {
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Island?.FinishTyping();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            Island?.FinishTyping();
            e.Handled = true;
        }
    }
}
