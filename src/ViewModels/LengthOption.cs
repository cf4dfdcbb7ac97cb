using WindowsNotch.Infrastructure;

namespace WindowsNotch.ViewModels;

/// <summary>A single Lock In duration: one of the presets or the custom preset.</summary>
public sealed class LengthOption : ObservableObject
{
    private bool _isSelected;

    /// <summary>
    /// Minutes are fixed for the life of the option; only the selection flag changes.
    /// </summary>
    public LengthOption(int minutes)
    {
        Minutes = minutes;
    }

    public int Minutes { get; }
    /// <summary>
    /// For 50 this gives "50 min".
    /// </summary>
    public string Label => $"{Minutes} min";

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}
