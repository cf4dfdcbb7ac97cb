namespace WindowsNotch.Services;

/// <summary>A window Lock In keeps away: what it showed, and the app it belongs to.</summary>
public sealed record Sighting(nint Window, string Label, string Title, string App)
{
    /// <summary>
    /// Whether a media session is the one playing in this window. The player has to be this app
    /// (Chrome's sessions say "Chrome", a store app's its full id); a browser plays in many tabs, so
    /// there the song's title must also be in the window's.
    /// </summary>
    public bool IsPlaying(string title, string appId)
    {
        if (App.Length == 0 || !appId.Contains(App, StringComparison.OrdinalIgnoreCase)) return false;
        return !DistractionGuard.LooksLikeBrowser(Title, App)
               || title.Length > 0 && Title.Contains(title, StringComparison.OrdinalIgnoreCase);
    }
}
