/*
 * Slides and fades in the page for the newly selected tab whenever the view model's ActiveTab
 * changes. The view follows the attached IslandViewModel through DataContextChanged, moving its
 * PropertyChanged handler to each new context. It remembers the previous tab so that comparing
 * enum values can pick the slide direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class ExpandedView : UserControl
{
    private IslandViewModel? _vm;
    private IslandTab _lastTab;

    public ExpandedView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (_vm != null)
            {
                // Unhooking the old view model keeps a replaced context from still driving
                // animations here.
                _vm.PropertyChanged -= OnVmPropertyChanged;
            }

            _vm = DataContext as IslandViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;
                // Seeding from the current tab means the first change compares against the tab
                // shown at attach time.
                _lastTab = _vm.ActiveTab;
            }
        };
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IslandViewModel.ActiveTab) || _vm == null)
        {
            return;
        }

        var tab = _vm.ActiveTab;
        // A higher enum value gives 1, so the page starts 22 right and slides left; an equal or
        // lower one gives -1.
        var direction = tab > _lastTab ? 1 : -1;
        _lastTab = tab;
        AnimateIn(PageFor(tab), direction);
    }

    /// <summary>
    /// Any tab not listed falls back to HomeTab.
    /// </summary>
    private FrameworkElement PageFor(IslandTab tab) => tab switch
    {
        IslandTab.Shelf => ShelfTab,
        IslandTab.Notes => NotesTab,
        IslandTab.Controls => ControlsTab,
        IslandTab.Focus => FocusTab,
        IslandTab.Usage => UsageTab,
        IslandTab.Alerts => AlertsTab,
        IslandTab.Settings => SettingsTab,
        _ => HomeTab,
    };

    private static void AnimateIn(FrameworkElement page, int direction)
    {
        // An existing TranslateTransform is reused; any other transform is replaced.
        if (page.RenderTransform is not TranslateTransform transform)
        {
            transform = new TranslateTransform();
            page.RenderTransform = transform;
        }

        // With direction -1, X runs from -22 to 0 over 420ms, and the BackEase at 0.25 overshoots
        // slightly before settling.
        var slide = new DoubleAnimation(22 * direction, 0, TimeSpan.FromMilliseconds(420));
        slide.EasingFunction = new BackEase
        {
            EasingMode = EasingMode.EaseOut,
            Amplitude = 0.25,
        };
        transform.BeginAnimation(TranslateTransform.XProperty, slide);

        page.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
    }
}
