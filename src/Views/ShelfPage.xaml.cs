/*
 * Code-behind for a horizontally scrolling shelf of files. A double-click opens an item. A press
 * followed by a move beyond the system drag distance drags the file out of the app, and a file
 * that is gone by then, or moved away by the drop, is removed from the shelf. _pressedItem and
 * _dragStart carry each press from mouse-down to mouse-move. The context menu opens, reveals or
 * removes items, and holds the island open while it is up.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class ShelfPage : UserControl
{
    private Point _dragStart;
    /// <summary>
    /// Set only by a single press; cleared on release, on a double-click and when a drag starts, so
    /// one press yields at most one drag.
    /// </summary>
    private ShelfItem? _pressedItem;

    public ShelfPage()
    {
        InitializeComponent();
    }

    private IslandViewModel? Vm => DataContext as IslandViewModel;

    /// <summary>
    /// Null unless the sender is a FrameworkElement whose DataContext is a ShelfItem.
    /// </summary>
    private static ShelfItem? ItemOf(object sender) => (sender as FrameworkElement)?.DataContext as ShelfItem;

    private void OnShelfWheel(object sender, MouseWheelEventArgs e)
    {
        // A vertical wheel scrolls sideways: Delta 120 moves 72 px left, and -120 moves 72 px
        // right.
        Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset - e.Delta * 0.6);
        e.Handled = true;
    }

    // --- press / drag ---

    private void OnItemMouseDown(object sender, MouseButtonEventArgs e)
    {
        var item = ItemOf(sender);
        if (item is null)
        {
            return;
        }
        if (e.ClickCount == 2)
        {
            // Clearing it stops the double-click's press from also starting a drag.
            _pressedItem = null;
            Vm?.OpenShelfItemCommand.Execute(item);
            e.Handled = true;
        }
        else
        {
            _pressedItem = item;
            _dragStart = e.GetPosition(this);
        }
    }

    private void OnItemMouseUp(object sender, MouseButtonEventArgs e)
    {
        _pressedItem = null;
    }

    private void OnItemMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _pressedItem is null || Vm is not { } vm)
        {
            return;
        }

        var pos = e.GetPosition(this);
        // Only a move below the threshold on both axes is ignored; exceeding either axis starts
        // the drag.
        if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var item = _pressedItem;
        // Cleared before the drag loop runs, so moves during or after it cannot start a second
        // drag.
        _pressedItem = null;

        // A file that no longer exists is dropped from the shelf instead of being dragged.
        if (!item.Exists)
        {
            vm.RemoveShelfItem(item);
            return;
        }

        var data = new DataObject();
        data.SetFileDropList(new StringCollection { item.Path });

        // Raised for the whole drag; the finally block lowers it whether the drag ends normally or
        // throws.
        vm.IsDraggingOut = true;
        try
        {
            DragDrop.DoDragDrop(sender as DependencyObject ?? this, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        }
        catch (Exception)
        {
        }
        finally
        {
            vm.IsDraggingOut = false;
        }

        // A drop that moved the file away leaves nothing to keep on the shelf.
        if (!item.Exists)
        {
            vm.RemoveShelfItem(item);
        }
    }
    // --- context menu ---

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            Vm?.OpenShelfItemCommand.Execute(item);
        }
    }

    private void OnRevealClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            Vm?.RevealShelfItemCommand.Execute(item);
        }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            Vm?.RemoveShelfItem(item);
        }
        // Marked handled even when the sender carries no item.
        e.Handled = true;
    }

    // Held open while the menu is up, and released when it closes, however it closed.
    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        Vm?.HoldOpen(true);
    }

    private void OnMenuClosed(object sender, RoutedEventArgs e)
    {
        Vm?.HoldOpen(false);
    }
}
