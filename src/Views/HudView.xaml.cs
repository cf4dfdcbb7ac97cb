/*
 * Reports the natural width of the panel for a given HUD kind, so a caller can size to that
 * content.
 */
using System.Windows;
using System.Windows.Controls;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class HudView : UserControl
{
    public HudView()
    {
        InitializeComponent();
    }

    public double MeasureContentWidth(HudKind kind)
    {
        // Any kind not listed falls back to VolumePanel.
        StackPanel panel = kind switch
        {
            HudKind.Power => PowerPanel,
            HudKind.Device => DevicePanel,
            HudKind.Timer => TimerPanel,
            HudKind.Brightness => BrightnessPanel,
            HudKind.AppVolume => AppVolumePanel,
            HudKind.LockIn => LockInPanel,
            _ => VolumePanel,
        };
        // Infinite space yields the unconstrained width instead of one clipped by the current
        // layout.
        panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return panel.DesiredSize.Width;
    }
}
