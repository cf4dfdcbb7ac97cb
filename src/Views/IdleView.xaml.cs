/*
 * Measures the idle row with unlimited space and returns its natural width for sizing.
 */
using System.Windows;
using System.Windows.Controls;

namespace WindowsNotch.Views;

public partial class IdleView : UserControl
{
    public IdleView()
    {
        InitializeComponent();
    }

    public double MeasureContentWidth()
    {
        Row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Row.DesiredSize.Width;
    }
}
