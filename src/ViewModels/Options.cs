/*
 * Small bindable items for the settings choices: glow presets, backgrounds, live chips and live
 * palettes. Each keeps data fixed in its constructor plus an IsSelected flag whose setter goes
 * through Set, so a bound view is told when the flag flips. Nothing here stops two items from
 * being selected at once.
 */
using System.Windows.Media;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

/// <summary>A glow preset for the looks rows.</summary>
public sealed class GlowPresetOption : ObservableObject
{
    private bool _isSelected;

    public GlowPresetOption(GlowTheme theme, Brush swatch, string label)
    {
        Theme = theme;
        Swatch = swatch;
        Label = label;
    }

    public GlowTheme Theme { get; }
    public Brush Swatch { get; }
    public string Label { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>A background choice: none, a bundled picture, or one of yours.</summary>
public sealed class WallpaperOption : ObservableObject
{
    /// <summary>
    /// The only id kept as a public constant; the "none", "live" and "custom" ids are compared as
    /// literals below.
    /// </summary>
    public const string AddId = "add";

    private bool _isSelected;
    private ImageSource? _thumb;

    public WallpaperOption(string id, string name, ImageSource? thumb)
    {
        Id = id;
        Name = name;
        _thumb = thumb;
    }

    public string Id { get; }
    public string Name { get; }
    public bool HasThumb => Thumb is not null;

    public ImageSource? Thumb
    {
        get => _thumb;
        set
        {
            // HasThumb is derived from Thumb, so it is announced only when Set reports a real
            // change; assigning the same image raises neither notification.
            if (Set(ref _thumb, value))
            {
                OnPropertyChanged(nameof(HasThumb));
            }
        }
    }

    /// <summary>
    /// These flags compare Id exactly and case-sensitively, so an item can have at most one of
    /// IsNone, IsLive and IsAdd set.
    /// </summary>
    public bool IsNone => Id == "none";
    public bool IsLive => Id == "live";
    public bool IsAdd => Id == AddId;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>Only uploads come off the list; the bundled pictures always stay.</summary>
    public bool CanRemove => Id == "custom";
}

public sealed class LiveChipOption : ObservableObject
{
    private Brush? _swatch;
    private bool _isSelected;

    /// <summary>
    /// Index is fixed here, while Swatch starts out null and can be filled in later with a change
    /// notification.
    /// </summary>
    public LiveChipOption(int index) => Index = index;

    public int Index { get; }

    public Brush? Swatch
    {
        get => _swatch;
        set => Set(ref _swatch, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

public sealed class LivePaletteOption : ObservableObject
{
    private bool _isSelected;

    public LivePaletteOption(string id, string name, Brush swatch, string[] hex)
    {
        Id = id;
        Name = name;
        Swatch = swatch;
        Hex = hex;
    }

    public string Id { get; }
    public string Name { get; }
    public Brush Swatch { get; }
    /// <summary>
    /// Internal, so outside the assembly only Name and Swatch describe the palette.
    /// </summary>
    internal string[] Hex { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}
