using System.Windows;
using System.Windows.Controls;

namespace WindowsNotch.Views;

public partial class NotificationView : UserControl
{
    public NotificationView()
    {
        InitializeComponent();
    }

    /// <summary>The banner's natural width, margins included; the island clamps it to its limits.</summary>
    public double MeasureContentWidth()
    {
        Row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Row.DesiredSize.Width;
    }
}
