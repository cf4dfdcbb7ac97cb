using System.Windows;
using System.Windows.Interop;
using WindowsNotch.Interop;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

/// <summary>
/// The gaming overlay: a small reading in a corner of the game's monitor. It lets clicks through
/// and never takes the keyboard, so the game keeps both.
/// </summary>
public partial class OverlayWindow : Window
{
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>Distance from the monitor's edges, in device-independent units.</summary>
    private const double EdgeGap = 16;

    public OverlayWindow(OverlayViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>Zero until the window is first shown.</summary>
    public nint Handle => new WindowInteropHelper(this).Handle;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var style = Native.GetWindowLongPtr(Handle, Native.GWL_EXSTYLE);
        Native.SetWindowLongPtr(Handle, Native.GWL_EXSTYLE, (nint)(style | Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE));
    }

    /// <summary>
    /// Shows the overlay in <paramref name="corner"/> ("TopLeft", "TopRight", "BottomLeft" or
    /// "BottomRight") of the monitor <paramref name="window"/> is on, above it. Called every tick,
    /// which also puts it back on top of a game that raised itself.
    /// </summary>
    public void ShowOn(nint window, string corner)
    {
        if (!IsVisible) Show();

        Native.GetWindowRect(window, out var game);
        var monitor = Native.MonitorFromPoint(
            new Native.POINT(game.Left + game.Width / 2, game.Top + game.Height / 2), MONITOR_DEFAULTTONEAREST);
        var screen = Native.GetMonitorInfo(monitor).rcMonitor;
        var gap = (int)Math.Round(EdgeGap * Native.GetMonitorScale(monitor));
        Native.GetWindowRect(Handle, out var own);

        int x = corner.EndsWith("Left", StringComparison.Ordinal) ? screen.Left + gap : screen.Right - own.Width - gap;
        int y = corner.StartsWith("Top", StringComparison.Ordinal) ? screen.Top + gap : screen.Bottom - own.Height - gap;
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }
}
