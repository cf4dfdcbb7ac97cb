using System.Windows.Media;

namespace WindowsNotch.Services;

/// <summary>A Windows toast as the island shows it: in the bubble, the banner and the Alerts tab.</summary>
public sealed record IslandNotification(
    uint Id, string App, string Title, string Body, DateTimeOffset Time, ImageSource? Icon, string? AppId);
