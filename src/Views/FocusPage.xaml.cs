/*
 * Routes the focus page's mouse and key input to IslandViewModel.LockIn and to the hosting
 * IslandWindow's typing mode. The wheel changes minutes, Enter adds the typed text as an extra,
 * and Escape leaves typing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class FocusPage : UserControl
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public FocusPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when the page is not hosted in an IslandWindow, so callers use ?.
    /// </summary>
    private IslandWindow? Island => Window.GetWindow(this) as IslandWindow;

    private void OnAddBoxMouseDown(object sender, MouseButtonEventArgs e) => Island?.BeginTyping();

    private void OnCustomLockInChosen(object sender, RoutedEventArgs e)
    {
        (DataContext as IslandViewModel)?.LockIn.SelectCustomCommand.Execute(null);
    }

    private void OnDialWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel is marked handled even when ignored, so it never scrolls an ancestor.
        e.Handled = true;
        if (DataContext is not IslandViewModel vm || vm.Timer.IsActive)
        {
            return;
        }

        const int VK_SHIFT = 0x10;
        // The high bit means Shift is held right now, and then each notch moves 5 minutes instead
        // of 1.
        var step = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0 ? 5 : 1;
        var direction = Math.Sign(e.Delta) * step;
        if (vm.LockIn.IsSetup)
        {
            // During setup the result is based on SelectedMinutes: with 25 selected, Shift plus a
            // wheel-down sets CustomMinutes to 20.
            vm.LockIn.CustomMinutes = vm.LockIn.SelectedMinutes + direction;
        }
        else
        {
            vm.LockIn.TimerCustomMinutes += direction;
        }
    }

    private void OnAddBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            (DataContext as IslandViewModel)?.LockIn.AddExtra(box.Text);
            // The box is cleared after adding so it is ready for the next entry.
            box.Clear();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Island?.DismissFromTyping();
            e.Handled = true;
        }
    }
}
