/*
 * Code-behind for the alerts page; it loads its XAML layout when built.
 */
using System.Windows.Controls;

namespace WindowsNotch.Views;

public partial class AlertsPage : UserControl
{
    public AlertsPage()
    {
        InitializeComponent();
    }
}
