namespace WindowsNotch.Services;

/// <summary>Where the glow takes its colour from: a fixed theme, the wallpaper, or the user's own colour.</summary>
public enum GlowTheme { Violet, Blue, Pink, Green, Gold, White, Wallpaper, Custom }
