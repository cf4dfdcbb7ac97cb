using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace WindowsNotch.Views;

public partial class IntroView : UserControl
{
    public IntroView()
    {
        InitializeComponent();
    }

    // The same natural-width discipline as HudView: collapsed segments are skipped by Measure, so
    // this window is exactly as wide as its actual greeting + clock + weather, never wider.
    public void Set(string hello, string? time, string? meridiem, Geometry skyIcon, string? temp)
    {
        Hello.Text = hello;
        Time.Text = time ?? string.Empty;
        Meridiem.Text = meridiem ?? string.Empty;
        // A null time hides the whole clock, while an empty meridiem hides only that suffix.
        Clock.Visibility = time == null ? Visibility.Collapsed : Visibility.Visible;
        Meridiem.Visibility = string.IsNullOrEmpty(meridiem) ? Visibility.Collapsed : Visibility.Visible;
        SkyIcon.Data = skyIcon;
        Temp.Text = temp ?? string.Empty;
        // Visibility hangs on temp alone; the sky icon is still assigned but hidden with it when
        // temp is null.
        Sky.Visibility = temp == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // The spoken form of what's currently composed - the same pieces, so the announcement can
    // never disagree with the screen.
    internal string Said
    {
        get
        {
            // The greeting is always first; clock and weather follow only when their segments are
            // visible.
            var parts = new System.Collections.Generic.List<string> { Hello.Text };
            if (Clock.Visibility == Visibility.Visible)
            {
                // With a meridiem this reads "7:30 PM"; without one just the time text.
                parts.Add(Meridiem.Text.Length > 0 ? $"{Time.Text} {Meridiem.Text}" : Time.Text);
            }

            if (Sky.Visibility == Visibility.Visible)
            {
                parts.Add(Temp.Text);
            }

            return string.Join(" · ", parts);
        }
    }

    public double MeasureContentWidth()
    {
        Row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Row.DesiredSize.Width;
    }
}
