/*
 * Seeks media to the point clicked on the progress track, but only when the view model allows
 * seeking.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
    }

    private void OnProgressMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not IslandViewModel vm || !vm.CanSeek)
        {
            return;
        }

        var x = e.GetPosition(ProgressTrack).X;
        if (ProgressTrack.ActualWidth > 0)
        {
            // Click x divided by track width gives a fraction: x 60 on a 240-wide track seeks to
            // 0.25. A zero width skips the seek.
            vm.Seek(x / ProgressTrack.ActualWidth);
        }

        e.Handled = true;
    }
}
