using System.Windows;
using System.Windows.Controls;

namespace WindowsNotch.Controls;

/// <summary>
/// Marks text that is allowed to end in an ellipsis — a song title or a file name whose length no
/// layout can promise — so the cut-off check does not report it as trimmed.
/// </summary>
public static class Fit
{
    public static readonly DependencyProperty MayTrimProperty = DependencyProperty.RegisterAttached(
        "MayTrim", typeof(bool), typeof(Fit), new PropertyMetadata(false));

    public static bool GetMayTrim(TextBlock element) => (bool)element.GetValue(MayTrimProperty);

    public static void SetMayTrim(TextBlock element, bool value) => element.SetValue(MayTrimProperty, value);
}
