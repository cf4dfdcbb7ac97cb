namespace WindowsNotch.ViewModels;

/// <summary>A custom word being kept out, shown as a removable chip.</summary>
public sealed record ExtraChip(string Word);

/// <summary>The terminal chip that opens the word entry.</summary>
public sealed class AddChip
{
    /// <summary>
    /// One shared instance, kept last in the chip list so new words can be inserted just before it.
    /// </summary>
    public static readonly AddChip Instance = new();
}
