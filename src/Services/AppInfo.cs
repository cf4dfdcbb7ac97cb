using System.Reflection;

namespace WindowsNotch.Services;

public static class AppInfo
{
    /// <summary>The running build's version, as the settings page shows it ("1.4.2").</summary>
    public static string Version { get; } =
        (typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0")
        .Split('+')[0];
}
