/*
 * Code-behind for the controls page; it loads its XAML layout when built.
 */
using System.Windows.Controls;

namespace WindowsNotch.Views;

public partial class ControlsPage : UserControl
{
    public ControlsPage()
    {
        InitializeComponent();
    }
}
