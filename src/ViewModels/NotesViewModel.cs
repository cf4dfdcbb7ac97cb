using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

/// <summary>The in-app notes: an ordered list that saves automatically.</summary>
public sealed partial class NotesViewModel : ObservableObject
{
    /// <summary>
    /// Indented so the notes file stays readable when opened by hand; the same options are used to
    /// read it back.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(SettingsStore.Folder, "notes.json");

    /// <summary>
    /// When false nothing is loaded or written, and ScheduleSave and Flush return at once.
    /// </summary>
    private readonly bool _persist;
    private readonly DispatcherTimer _saveTimer, _undoTimer;

    private Note? _selected;
    /// <summary>
    /// Holds one deleted note with the index it had, so undo puts it back in place; a newer delete
    /// replaces it.
    /// </summary>
    private (Note Note, int Index)? _deleted;
    private bool _dirty;
    private int _saveFailures;

    public ObservableCollection<Note> Notes { get; } = new();

    public event EventHandler? EditorFocusRequested;

    public NotesViewModel(bool persist)
    {
        _persist = persist;

        // Each edit restarts this timer, so typing saves once 700 ms after the last keystroke
        // rather than on every change.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _saveTimer.Tick += (_, _) => Flush();

        // After eight seconds the undo chance lapses and the deleted note is gone for good.
        _undoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _undoTimer.Tick += (_, _) => ForgetDeleted();

        NewNoteCommand = new RelayCommand(() => NewNote());
        DeleteNoteCommand = new RelayCommand(DeleteSelected);
        UndoDeleteCommand = new RelayCommand(UndoDelete);
        CopyNoteCommand = new RelayCommand(CopySelected);

        if (persist)
        {
            Load();
        }

        // Hooked up after Load so the initial fill raises no notifications during construction.
        Notes.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNotes));
            OnPropertyChanged(nameof(CountText));
        };

        _selected = Notes.FirstOrDefault();
    }

    public Note? Selected
    {
        get => _selected;
        set
        {
            var previous = _selected;
            // Set returns false when the value is unchanged, which skips the empty-note check as
            // well.
            if (!Set(ref _selected, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelection));

            // Leaving a note that was opened and never written in: drop it rather than
            // keeping a blank note nobody asked for.
            if (previous is not null && !ReferenceEquals(previous, value) && previous.IsEmpty)
            {
                Remove(previous);
            }
        }
    }

    public bool HasSelection => _selected is not null;
    public bool HasNotes => Notes.Count > 0;

    public string CountText => Notes.Count == 1 ? "1 note" : $"{Notes.Count} notes";

    public ICommand NewNoteCommand { get; }
    public ICommand DeleteNoteCommand { get; }
    public ICommand UndoDeleteCommand { get; }
    public ICommand CopyNoteCommand { get; }

    /// <summary>Opens a note, reusing an empty one rather than collecting blanks.</summary>
    public Note NewNote(string text = "", bool focusEditor = true)
    {
        // Only a blank request reuses an empty note; a note created with text always gets a fresh
        // entry at the top.
        var note = text.Length == 0 ? Notes.FirstOrDefault(n => n.IsEmpty) : null;
        if (note is null)
        {
            note = new Note();
            // Watched before it is inserted so the first edit already moves it and schedules a
            // save.
            Watch(note);
            Notes.Insert(0, note);
        }

        if (text.Length > 0)
        {
            note.Text = text;
        }

        Selected = note;
        ScheduleSave();
        if (focusEditor)
        {
            EditorFocusRequested?.Invoke(this, EventArgs.Empty);
        }
        return note;
    }

    /// <summary>Leaving the editor: an empty note is something you opened and then left.</summary>
    public void FinishEditing()
    {
        var note = _selected;
        if (note is not null && note.IsEmpty)
        {
            Remove(note);
            // The removed note was the selection, so the setter sees it as a leave, but it is
            // already gone and Remove runs no second time.
            Selected = Notes.FirstOrDefault();
        }
        // Saves at once instead of leaving the write pending on the timer.
        Flush();
    }

    public void RefreshTimes()
    {
        foreach (var note in Notes)
        {
            note.RefreshTimes();
        }
    }

    private void DeleteSelected()
    {
        var note = _selected;
        if (note is null)
        {
            return;
        }

        var index = Notes.IndexOf(note);
        Remove(note);

        // An empty note has nothing to undo to.
        _deleted = note.IsEmpty ? null : (note, index);
        OnPropertyChanged(nameof(CanUndo));
        // Stopped before restarting so a second delete gets a full eight seconds.
        _undoTimer.Stop();
        if (_deleted is not null)
        {
            _undoTimer.Start();
        }

        // Removing selects the neighbour.
        // Clear the backing field first so Selected's setter doesn't treat the vanished
        // selection as a leave and delete the neighbour too; then announce it once.
        _selected = null;
        Selected = Notes.Count == 0 ? null : Notes[Math.Min(index, Notes.Count - 1)];
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasSelection));

        ScheduleSave();
    }

    private void UndoDelete()
    {
        if (_deleted is not { } deleted)
        {
            return;
        }

        Watch(deleted.Note);
        // Clamped because the list may have shrunk since; an index of 5 with 3 notes left inserts
        // at 3, the end.
        Notes.Insert(Math.Min(deleted.Index, Notes.Count), deleted.Note);
        ForgetDeleted();
        Selected = deleted.Note;
        ScheduleSave();
    }

    private void ForgetDeleted()
    {
        _undoTimer.Stop();
        _deleted = null;
        OnPropertyChanged(nameof(CanUndo));
    }

    private void CopySelected()
    {
        if (_selected is not { IsEmpty: false } note)
        {
            return;
        }

        try
        {
            Clipboard.SetText(note.Text);
        }
        catch (Exception)
        {
            // The clipboard is sometimes held by another app; copying is best-effort.
        }
    }

    private void Remove(Note note)
    {
        // Removed together with the note so a deleted note that is edited later neither moves nor
        // saves.
        note.PropertyChanged -= OnNoteChanged;
        Notes.Remove(note);
        ScheduleSave();
    }

    private void Watch(Note note)
    {
        // Unsubscribing first keeps the handler single when a note is watched again, as on undo.
        note.PropertyChanged -= OnNoteChanged;
        note.PropertyChanged += OnNoteChanged;
    }

    /// <summary>Moves an edited note to the top.</summary>
    private void OnNoteChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Note.Text) || sender is not Note note)
        {
            return;
        }

        var index = Notes.IndexOf(note);
        if (index > 0)
        {
            // Moving keeps the same object, but the list control may lose its selection, so
            // Selected is announced again.
            Notes.Move(index, 0);
            if (ReferenceEquals(note, _selected))
            {
                OnPropertyChanged(nameof(Selected));
            }
        }
        ScheduleSave();
    }

    private void Load()
    {
        var notes = SafeFile.Read(
            FilePath,
            text => JsonSerializer.Deserialize<List<NoteData>>(text, s_json)) ?? new List<NoteData>();

        // Blank notes are dropped on load and the rest ordered newest first, matching how edits
        // reorder the list.
        foreach (var note in notes.Where(n => !string.IsNullOrWhiteSpace(n.Text)).OrderByDescending(n => n.Modified))
        {
            var item = new Note(note.Id, note.Text, note.Created, note.Modified);
            Watch(item);
            Notes.Add(item);
        }
    }

    private void ScheduleSave()
    {
        if (!_persist)
        {
            return;
        }

        _dirty = true;
        // Stop then Start resets the countdown; Start alone does not restart a timer that is
        // already running.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Writes pending changes now instead of waiting out the save timer.</summary>
    public void Flush()
    {
        if (!_persist || !_dirty)
        {
            return;
        }

        _saveTimer.Stop();
        try
        {
            // Empty notes are never written, so a note opened and left blank does not survive a
            // restart.
            var data = Notes.Where(n => !n.IsEmpty)
                .Select(n => new NoteData(n.Id, n.Text, n.Created, n.Modified))
                .ToList();

            SafeFile.Write(FilePath, JsonSerializer.Serialize(data, s_json));
            // Cleared only after the write succeeds, so a failed save stays pending and is
            // retried.
            _dirty = false;
            _saveFailures = 0;
            _saveTimer.Interval = TimeSpan.FromMilliseconds(700);
        }
        catch (Exception ex)
        {
            // Only the first failure in a run is logged, so a missing drive does not fill the log.
            if (_saveFailures++ == 0)
            {
                ErrorLog.Write("saving notes", ex);
            }

            // Back off while the drive is unavailable, but keep retrying: a note that existed
            // only in memory would be a note lost. Retries are at most a minute apart.
            _saveTimer.Interval = TimeSpan.FromSeconds(Math.Min(60, 3 * _saveFailures));
            _saveTimer.Start();
        }
    }

    /// <summary>Fills the list with sample notes.</summary>
    internal void ShowDemo(params (string Text, TimeSpan Edited)[] notes)
    {
        // These notes are not watched and no save is scheduled, so the sample list never reaches
        // disk.
        Notes.Clear();
        foreach (var (text, edited) in notes)
        {
            Notes.Add(new Note(Guid.NewGuid(), text, DateTime.Now - edited, DateTime.Now - edited));
        }

        // Set through the field so the setter does not discard anything as an empty note left
        // behind.
        _selected = Notes.FirstOrDefault();
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasSelection));
    }

    /// <summary>What actually hits disk, separate from the live <see cref="Note"/> object.</summary>
    private sealed record NoteData(Guid Id, string Text, DateTime Created, DateTime Modified);
}
