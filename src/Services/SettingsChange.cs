namespace WindowsNotch.Services;

/// <summary>What a settings change touches, so the island redoes only that part.</summary>
public enum SettingsChange { General, Glow, Backdrop }
