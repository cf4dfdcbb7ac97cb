using System.Windows;
using System.Windows.Controls;

namespace WindowsNotch.Views;

public partial class MusicView : UserControl
{
    public MusicView()
    {
        InitializeComponent();
    }

    /// <summary>The row's natural width, margins included, unconstrained by the island's current size.</summary>
    public double MeasureContentWidth()
    {
        Row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Row.DesiredSize.Width;
    }

    // Freeze the bars on their static shape so a snapshot shows one settled composition.
    public void FreezeForSnapshot() => Bars.ShowStaticShape();
}
