/*
 * Code-behind for the bubble view; it loads its XAML layout when built.
 */
using System.Windows.Controls;

namespace WindowsNotch.Views;

public partial class BubbleView : UserControl
{
    public BubbleView()
    {
        InitializeComponent();
    }
}
