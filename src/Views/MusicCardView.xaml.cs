using System.Windows.Controls;
using System.Windows.Input;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class MusicCardView : UserControl
{
    public MusicCardView()
    {
        InitializeComponent();
        // A click on the bar is a seek, not a click on the island: both halves of it stop here, so
        // the card stays instead of opening the panel.
        Progress.MouseLeftButtonDown += OnProgressMouseDown;
        Progress.MouseLeftButtonUp += (_, e) => e.Handled = true;
    }

    private void OnProgressMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A zero width would make the ratio divide by zero before layout has run; Seek itself
        // ignores a song that can't seek.
        if (DataContext is IslandViewModel vm && Progress.ActualWidth > 0)
        {
            vm.Seek(e.GetPosition(Progress).X / Progress.ActualWidth);
        }

        e.Handled = true;
    }

    // Freeze the bars on their static shape so a snapshot shows one settled composition.
    public void FreezeForSnapshot() => Bars.ShowStaticShape();
}
