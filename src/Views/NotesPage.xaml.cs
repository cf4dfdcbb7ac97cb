using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Views;

public partial class NotesPage : UserControl
{
    private NotesViewModel? _notes;

    public NotesPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Watch((DataContext as IslandViewModel)?.Notes);
    }

    private IslandWindow? Island => Window.GetWindow(this) as IslandWindow;

    /// <summary>Unhooks the old notes first so a replaced view model stops moving the caret here.</summary>
    private void Watch(NotesViewModel? notes)
    {
        if (_notes is not null) _notes.EditorFocusRequested -= OnEditorFocusRequested;
        _notes = notes;
        if (_notes is not null) _notes.EditorFocusRequested += OnEditorFocusRequested;
    }

    private void OnEditorFocusRequested(object? sender, EventArgs e)
    {
        Island?.BeginTyping();
        // After layout, so the editor the new note just made visible can take the keyboard.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            Editor.Focus();
            Editor.CaretIndex = Editor.Text.Length;
        });
    }

    /// <summary>
    /// Picks the note on the press itself: the island doesn't take the keyboard, so the list can't
    /// select through focus the way it would in an active window.
    /// </summary>
    private void OnNoteMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Note note } && _notes is not null) _notes.Selected = note;
    }

    private void OnEditorMouseDown(object sender, MouseButtonEventArgs e) => Island?.BeginTyping();

    private void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        Island?.DismissFromTyping();
        e.Handled = true;
    }
}
