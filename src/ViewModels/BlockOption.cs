/*
 * Holds one keyed, labelled on/off blocking choice. Setting IsOn to a new value passes this option
 * to the owner's callback. ToggleCommand is built on first use and flips IsOn through that same
 * setter, so toggles reach the callback too.
 */
using System.Windows.Input;
using WindowsNotch.Infrastructure;

namespace WindowsNotch.ViewModels;

/// <summary>A blocking choice that can be switched on or off.</summary>
public sealed class BlockOption : ObservableObject
{
    private readonly Action<BlockOption> _changed;
    private bool _isOn;
    private ICommand? _toggle;

    public BlockOption(string key, string label, bool isOn, Action<BlockOption> changed)
    {
        _changed = changed;
        _isOn = isOn;
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }

    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (Set(ref _isOn, value)) _changed(this);
        }
    }

    public ICommand ToggleCommand => _toggle ??= new RelayCommand(() => IsOn = !IsOn);
}
