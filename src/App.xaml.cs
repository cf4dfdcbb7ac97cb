/*
 * Starts the desktop app and picks a mode from the command line: self test, uninstall dialog,
 * update check, an inspection run that renders the island and exits, a demo, or a normal run.
 * Normal and demo runs hold a named mutex, so a second launch signals the first instance to show
 * itself and then quits. The services are built on the UI dispatcher and passed into the island
 * view model and window. OnExit flushes notes and settings before disposing the services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using WindowsNotch.Views;

namespace WindowsNotch;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Created only when startup gets past the modes that exit early.
    /// </summary>
    WindowsNotch.Services.Updater? _updater;

    /// <summary>
    /// Kept in a field so the name stays owned for the life of the process; it is released in
    /// OnExit.
    /// </summary>
    System.Threading.Mutex? _singleInstance;
    /// <summary>
    /// Assigned in StartAsync; OnExit uses null-conditional calls because an early exit or a failed
    /// start leaves these null.
    /// </summary>
    AudioService _audio = null!;
    PowerService _power = null!;
    MediaService _media = null!;
    NotificationService _notifications = null!;
    ControlCenterViewModel _controls = null!;
    TrayIcon _tray = null!;
    IslandWindow _window = null!;
    IslandViewModel _vm = null!;
    UsageTracker _usage = null!;
    WeatherService _weather = null!;
    /// <summary>
    /// Cross-process signal listeners, disposed on exit.
    /// </summary>
    readonly List<IDisposable> _listeners = [];

    internal static bool JustInstalled { get; set; }
    /// <summary>
    /// True only for snapshot or filmstrip runs (no state check) when ISLET_SHIPPED_LOOK is "1";
    /// those runs then use default settings instead of AppSettings.ForChecks().
    /// </summary>
    internal static bool ShippedLook { get; private set; }

    /// <summary>
    /// Being async void, any exception escaping here would be unobserved, so StartAsync failures
    /// are caught, logged and end the process with exit code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registered before StartAsync so failures during startup are logged too.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) Log(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log(args.Exception);
            // Marks the task exception as observed so it is not escalated further.
            args.SetObserved();
        };

        try
        {
            await StartAsync(e);
        }
        catch (Exception ex)
        {
            Log(ex);
            Shutdown(1);
        }
    }

    async Task StartAsync(StartupEventArgs e)
    {
        // Self test, uninstall and update check all exit before the mutex is taken, so they can
        // run next to an open instance.
        var selfTest = ArgValue(e.Args, "--selftest");
        if (selfTest is not null)
        {
            SettingsStore.ReadOnly = true;
            LyricsService.DiskCache = false;
            await SelfTest.RunAsync(Path.GetFullPath(selfTest));
            Shutdown();
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            new UninstallWindow().ShowDialog();
            Shutdown();
            return;
        }

        var updateManifest = ArgValue(e.Args, "--updatecheck");
        if (updateManifest is not null)
        {
            await WindowsNotch.Services.Updater.RunCheckAsync(Path.GetFullPath(updateManifest));
            Shutdown();
            return;
        }

        var snapshot = ArgValue(e.Args, "--snapshot");
        var filmstripPath = ArgValue(e.Args, "--filmstrip");
        var stateCheckFolder = ArgValue(e.Args, "--statecheck");
        var demo = e.Args.Any(a => string.Equals(a, "--demo", StringComparison.OrdinalIgnoreCase));
        var inspection = snapshot is not null || filmstripPath is not null || stateCheckFolder is not null;

        if (!inspection)
        {
            // Inspection runs skip the mutex so they can render while a normal instance is open.
            _singleInstance = new System.Threading.Mutex(true, "Local\\Islet.SingleInstance", out bool first);
            if (!first)
            {
                // The running instance listens for this name and calls Greet on its window.
                Installation.Signal("Local\\Islet.Show");
                Shutdown();
                return;
            }
        }

        if (!inspection && !demo)
        {
            // Migration only happens in normal runs. The two steps below each log their own
            // failure so startup continues.
            SettingsStore.MoveOldData();

            try
            {
                StartupManager.MoveOldEntry();

                if (JustInstalled) StartupManager.SetEnabled(true);
            }
            catch (Exception ex) { ErrorLog.Write("updating the Start with Windows entry", ex); }

            try { Installation.PointUninstallAtIslet(); }
            catch (Exception ex) { ErrorLog.Write("updating Islet's entry in Settings › Apps", ex); }
        }

        // For example, in a demo this is true, which turns off usage tracking, weather and the
        // updater's Start call below.
        SettingsStore.ReadOnly = inspection || demo;

        ShippedLook = inspection && stateCheckFolder == null
            && Environment.GetEnvironmentVariable("ISLET_SHIPPED_LOOK") == "1";
        var settings = !inspection
            ? SettingsStore.Load()
            : ShippedLook
                ? new AppSettings()
                : AppSettings.ForChecks();

        _audio = new AudioService(Dispatcher);
        _power = new PowerService(Dispatcher);
        _media = new MediaService(Dispatcher);
        _notifications = new NotificationService(Dispatcher);

        _controls = new ControlCenterViewModel(Dispatcher, _audio, settings);

        // The lambda reports the source app only while media is playing; otherwise it reports
        // null.
        var mediaForTracker = _media;
        _usage = new UsageTracker(Dispatcher,
            () => { var current = mediaForTracker.Current; return current is { IsPlaying: true } ? current.SourceAppId : null; },
            !SettingsStore.ReadOnly)
        {
            Enabled = !SettingsStore.ReadOnly && settings.TrackAppUsage
        };
        _weather = new WeatherService(Dispatcher) { City = settings.WeatherCity, Enabled = !SettingsStore.ReadOnly && settings.ShowWeather };
        _updater = new Updater(Dispatcher) { Automatic = settings.AutoUpdate };
        if (!SettingsStore.ReadOnly)
            _updater.Start();
        // Stored in a field as well so OnExit can flush notes and settings.
        var vm = _vm = new IslandViewModel(_media, _audio, _power, settings, _notifications,
            _controls, _usage, _weather, _updater);
        _window = new IslandWindow(vm, settings, _media, _audio, _power, _notifications);
        _controls.InitializeAsync();

        if (inspection)
        {
            if (stateCheckFolder is not null) _window.PrepareStateCheck();
            _window.Show();
            if (snapshot is not null) await _window.RunSnapshotAsync(Path.GetFullPath(snapshot));
            if (filmstripPath is not null) await _window.ShootFilmstripAsync(Path.GetFullPath(filmstripPath));
            // Exit code is 1 only when a state check runs and returns nonzero; snapshot or
            // filmstrip runs alone exit with 0.
            Shutdown(stateCheckFolder is not null && await _window.RunStateCheckAsync(Path.GetFullPath(stateCheckFolder)) != 0 ? 1 : 0);
            return;
        }

        _tray = new TrayIcon(() => _window.OpenSettings(), Shutdown);

        // The intro is skipped only in a demo with ISLET_DEMO_STATIC set.
        if (!demo || Environment.GetEnvironmentVariable("ISLET_DEMO_STATIC") == null)
            _window.PrepareIntro(JustInstalled ? IntroKind.AfterInstall : IntroKind.FirstRun);
        _window.Show();

        var window = _window;
        _listeners.Add(Installation.Listen("Local\\Islet.Show", Dispatcher, window.Greet));
        _listeners.Add(Installation.Listen("Local\\Islet.Quit", Dispatcher, () => Shutdown()));

        if (demo)
        {
            await _window.IntroFinished;
            _window.StartDemo();
        }
        else
        {
            // Notifications are initialized after media, and only when enabled; notifications that
            // already exist are seeded into the view model.
            await _media.InitializeAsync();
            if (settings.ShowNotifications)
            {
                await _notifications.InitializeAsync();
                vm.SeedNotifications(_notifications.Existing);
            }
        }
    }

    /// <summary>
    /// Case-insensitive lookup of the first match. For ["--snapshot","out.png"] it returns
    /// "out.png"; if the flag is the last argument it returns null.
    /// </summary>
    static string? ArgValue(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        // Marking it handled keeps the app running after a UI-thread exception.
        e.Handled = true;
    }

    static void Log(Exception ex) => ErrorLog.Write(ex);

    protected override void OnExit(ExitEventArgs e)
    {
        // Pending writes are flushed before any service is disposed.
        _vm?.Notes.Flush();
        _vm?.Settings.Flush();
        WindowsNotch.Services.SettingsStore.FlushPending();
        _usage?.Dispose();
        _weather?.Dispose();
        foreach (var l in _listeners) l.Dispose();
        _tray?.Dispose();
        _controls?.Dispose();
        _notifications?.Dispose();
        _media?.Dispose();
        _audio?.Dispose();
        _power?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
