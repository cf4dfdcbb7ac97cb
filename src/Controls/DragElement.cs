using System.Windows;
using System.Windows.Input;

namespace WindowsNotch.Controls;

/// <summary>
/// A control worked by pressing and dragging over it: the colour wheel, the slider, the framer.
/// The press takes the mouse, even when there is nothing to change, so the drag carries on past
/// the control's edge and every press ends with a lost capture the page can listen for.
/// </summary>
public abstract class DragElement : FrameworkElement
{
    /// <summary>The pointer pressed or dragged to <paramref name="point"/>, in this control's coordinates.</summary>
    protected abstract void DragTo(Point point);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        CaptureMouse();
        DragTo(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) DragTo(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
        e.Handled = true;
    }
}
