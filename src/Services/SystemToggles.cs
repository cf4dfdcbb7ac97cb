using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WindowsNotch.Services;

/// <summary>
/// The system switches the Controls tab reads and flips directly: night light and airplane
/// mode (read from the registry; they are flipped through QuickSettings), the app and system
/// theme, keep awake, lock, and launching settings pages and apps through the shell.
/// </summary>
public static class SystemToggles
{
    private const string CloudStore = @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current";
    private const string NightLightRecord = "windows.data.bluelightreduction.bluelightreductionstate";
    private const string NightLightDeviceRecord = "windows.data.bluelightreduction.bluelightreductionstateperdevice";
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Night light from its registry record, or null when no record in the known format exists.
    /// Newer Windows keeps a per-device record beside the shared one; the one changed last wins.
    /// </summary>
    public static bool? IsNightLightOn
    {
        get
        {
            try
            {
                using var store = Registry.CurrentUser.OpenSubKey(CloudStore);
                if (store == null) return null;

                var device = store.GetSubKeyNames().FirstOrDefault(n => n.EndsWith("$" + NightLightDeviceRecord));
                bool? on = null;
                long latest = long.MinValue;
                foreach (var path in new[] { $"default${NightLightRecord}\\{NightLightRecord}", device == null ? null : $"{device}\\{NightLightDeviceRecord}" })
                {
                    if (path == null) continue;
                    using var key = store.OpenSubKey(path);
                    if (key?.GetValue("Data") is not byte[] data || NightLightState.IsOn(data) is not bool state) continue;
                    var at = NightLightState.ChangedAt(data) ?? long.MinValue;
                    if (on == null || at > latest)
                    {
                        on = state;
                        latest = at;
                    }
                }
                return on;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Airplane mode as the radio manager records it (1 on, 0 off), or null when unknown.</summary>
    public static bool? IsAirplaneModeOn
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\RadioManagement\SystemRadioState");
                return key?.GetValue(null) is int state ? state != 0 : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Apps use the dark theme. A missing value means the light default.</summary>
    public static bool IsDarkMode
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Personalize);
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
    }

    /// <summary>
    /// Switches apps and the system (taskbar, Start) to dark or light, then tells every window
    /// that the theme changed so open apps repaint without a sign-out.
    /// </summary>
    public static void SetDarkMode(bool dark)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Personalize);
        key.SetValue("AppsUseLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
        key.SetValue("SystemUsesLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
        SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "ImmersiveColorSet",
            SMTO_ABORTIFHUNG, 200, out _);
    }

    /// <summary>
    /// Keeps the system and the display awake until turned off. The request belongs to the
    /// calling thread, so it is set and cleared from the same (UI) thread.
    /// </summary>
    public static void SetKeepAwake(bool on) =>
        SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);

    public static void Lock() => LockWorkStation();

    /// <summary>Opens a URI (ms-settings: pages, ms-screenclip: and the like) through the shell.</summary>
    public static void Open(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception)
        {
            // No handler is registered for the URI on this edition of Windows.
        }
    }

    /// <summary>
    /// Starts the app behind a notification or a player: an exe name or path is started by the
    /// shell as it is, and any other id (a packaged app's "Family!App" or a desktop app's
    /// AppUserModelID) through the Apps folder, as Start does. Nothing happens for null.
    /// </summary>
    public static void LaunchApp(string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return;
        var target = appId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Path.IsPathRooted(appId)
            ? appId
            : "shell:AppsFolder\\" + appId;
        Open(target);
    }

    private static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    private const uint WM_SETTINGCHANGE = 0x001A;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;
    private const uint ES_CONTINUOUS = 0x80000000;

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam,
        uint flags, uint timeout, out IntPtr result);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();
}
