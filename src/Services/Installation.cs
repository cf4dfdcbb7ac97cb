using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;
using Velopack.Locators;

namespace WindowsNotch.Services;

/// <summary>
/// Where Velopack installed this copy, and the named events the copies of Islet talk through: a
/// second launch signals "Show", the uninstaller signals "Quit".
/// </summary>
public static class Installation
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    const string QuitEvent = "Local\\Islet.Quit";

    /// <summary>
    /// The folder holding Update.exe and current\, or null for a copy run from anywhere else (a
    /// build folder, a copied exe). Program.Main has set the locator up before anything asks.
    /// </summary>
    public static string? InstallRoot
    {
        get
        {
            var locator = VelopackLocator.Current;
            return locator.CurrentlyInstalledVersion is null ? null : locator.RootAppDir;
        }
    }

    /// <summary>Sets the event if some copy listens for it; with no listener there is no one to tell.</summary>
    public static void Signal(string eventName)
    {
        if (EventWaitHandle.TryOpenExisting(eventName, out var handle))
        {
            using (handle) handle.Set();
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the dispatcher each time the event is set, until disposed.
    /// </summary>
    public static IDisposable Listen(string eventName, Dispatcher dispatcher, Action action)
    {
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
        var wait = ThreadPool.RegisterWaitForSingleObject(handle,
            (_, _) => dispatcher.BeginInvoke(action), null, Timeout.Infinite, executeOnlyOnce: false);
        return new Listener(handle, wait);
    }

    sealed class Listener(EventWaitHandle handle, RegisteredWaitHandle wait) : IDisposable
    {
        public void Dispose()
        {
            wait.Unregister(null);
            handle.Dispose();
        }
    }

    /// <summary>
    /// Velopack writes the Settings › Apps entry to run its own uninstaller, and writes it again on
    /// every update; this points it back at Islet's window, which asks about the user's data first.
    /// </summary>
    public static void PointUninstallAtIslet()
    {
        var locator = VelopackLocator.Current;
        if (locator.CurrentlyInstalledVersion is null || locator.AppId is null) return;

        using var key = Registry.CurrentUser.OpenSubKey($@"{UninstallKey}\{locator.AppId}", writable: true);
        if (key is null) return;
        var command = $"\"{Environment.ProcessPath}\" --uninstall";
        if (key.GetValue("UninstallString") as string != command)
            key.SetValue("UninstallString", command);
    }

    /// <summary>
    /// Asks the running copy to quit, and waits up to <paramref name="timeout"/> for the other Islet
    /// processes of this sign-in to end, so none holds its files or writes its settings back. The
    /// events are per sign-in (Local\), so copies of other users' aren't waited for.
    /// </summary>
    public static void QuitRunningIslet(TimeSpan timeout)
    {
        using var self = Process.GetCurrentProcess();
        var others = Process.GetProcessesByName(self.ProcessName)
            .Where(p => p.Id != self.Id && p.SessionId == self.SessionId).ToList();
        Signal(QuitEvent);

        var deadline = DateTime.UtcNow + timeout;
        foreach (var other in others)
        {
            using (other)
            {
                var left = deadline - DateTime.UtcNow;
                if (left > TimeSpan.Zero) other.WaitForExit(left);
            }
        }
    }

    /// <summary>
    /// Velopack's Update.exe removes the app, its shortcuts and the Settings › Apps entry without a
    /// window of its own; it runs on after this process has closed.
    /// </summary>
    public static void StartSilentUninstall()
    {
        var updateExe = VelopackLocator.Current.UpdateExePath
            ?? throw new InvalidOperationException("Velopack's Update.exe wasn't found.");
        using var _ = Process.Start(new ProcessStartInfo(updateExe)
        {
            ArgumentList = { "--silent", "uninstall" },
            UseShellExecute = false,
        });
    }
}
