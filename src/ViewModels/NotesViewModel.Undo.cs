namespace WindowsNotch.ViewModels;

public sealed partial class NotesViewModel
{
    /// <summary>A deleted note can still be put back (for eight seconds after the delete).</summary>
    public bool CanUndo => _deleted is not null;
}
