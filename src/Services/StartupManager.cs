/*
 * Manages the current user's Run registry entry that starts the app at sign-in. It stores the
 * quoted executable path under the name Islet and replaces an existing WindowsNotch entry with it.
 */
using Microsoft.Win32;

namespace WindowsNotch.Services;

public static class StartupManager
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "Islet";
    const string OldValueName = "WindowsNotch";

    public static void MoveOldEntry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // The old entry's value is discarded; the new entry points at the running executable.
        if (key?.GetValue(OldValueName) is not string) return;
        key.DeleteValue(OldValueName, throwOnMissingValue: false);
        key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
    }

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        // Quoting the path keeps the entry working when the path contains spaces.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
