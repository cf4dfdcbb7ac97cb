using System.Text;
using System.Windows.Threading;
using Velopack;
using Velopack.Locators;

namespace WindowsNotch.Services;

public enum UpdateState { NotInstalled, UpToDate, Checking, Downloading, Ready, Failed }

/// <summary>
/// Checks Velopack's release feed now and then, downloads what it finds, and restarts into it when
/// asked. The feed's address - a URL or a folder - comes from ISLET_UPDATE_FEED.
/// </summary>
public sealed class Updater
{
    const string FeedVariable = "ISLET_UPDATE_FEED";
    static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    readonly Dispatcher _dispatcher;
    readonly UpdateManager? _manager;   // null when not installed or no feed is set
    DispatcherTimer? _timer;
    VelopackAsset? _ready;

    public Updater(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (Installation.InstallRoot is null) State = UpdateState.NotInstalled;
        else if (string.IsNullOrWhiteSpace(feed)) State = UpdateState.Failed;
        else
        {
            _manager = new UpdateManager(feed);
            State = UpdateState.UpToDate;
        }
    }

    /// <summary>The timer's checks run only while this is on; "check again" runs either way.</summary>
    public bool Automatic { get; set; }
    public UpdateState State { get; private set; }
    /// <summary>The version a check found, once there is one.</summary>
    public string? NewVersion { get; private set; }
    public event EventHandler? Changed;

    /// <summary>A first check now, then one every few hours, each only while Automatic is on.</summary>
    public void Start()
    {
        if (_manager is null || _timer is not null) return;
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = CheckEvery };
        _timer.Tick += (_, _) => CheckOnTimer();
        _timer.Start();
        CheckOnTimer();
    }

    void CheckOnTimer()
    {
        if (Automatic) _ = CheckAsync();
    }

    /// <summary>Checks the feed and downloads a newer release, which then waits as Ready.</summary>
    public async Task CheckAsync()
    {
        // Nothing to check without a feed, and one check at a time; a downloaded update stays ready.
        if (_manager is null || State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Ready) return;
        SetState(UpdateState.Checking);
        try
        {
            var found = await _manager.CheckForUpdatesAsync();
            if (found is null)
            {
                SetState(UpdateState.UpToDate);
                return;
            }
            NewVersion = found.TargetFullRelease.Version.ToString();
            SetState(UpdateState.Downloading);
            await _manager.DownloadUpdatesAsync(found);
            _ready = found.TargetFullRelease;
            SetState(UpdateState.Ready);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("checking for updates", ex);
            SetState(UpdateState.Failed);
        }
    }

    /// <summary>
    /// Velopack's updater waits for this process to end, applies the update and starts Islet again;
    /// <paramref name="shutdown"/> ends it the normal way, so notes and settings are saved first.
    /// </summary>
    public void RestartToUpdate(Action shutdown)
    {
        if (_manager is null || _ready is null) return;
        _manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: true, Array.Empty<string>());
        shutdown();
    }

    void SetState(UpdateState state)
    {
        State = state;
        // The settings page listens, so the event is raised on the UI thread.
        _dispatcher.BeginInvoke(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// --updatecheck: reads a release feed's manifest (releases.{channel}.json), compares the newest
    /// full release in it with this build and writes what it found to updatecheck.txt beside it. An
    /// installed copy also asks Velopack itself, with the manifest's folder as the feed.
    /// </summary>
    public static async Task RunCheckAsync(string manifestPath)
    {
        var folder = Path.GetDirectoryName(manifestPath)!;
        var report = new StringBuilder();
        var locator = VelopackLocator.Current;
        var installed = locator.CurrentlyInstalledVersion;
        var build = installed?.ToString() ?? AppInfo.Version;
        report.AppendLine($"manifest: {manifestPath}");
        report.AppendLine($"this build: {build} ({(installed is null ? "not installed" : "installed as " + locator.AppId)})");
        try
        {
            var feed = VelopackAssetFeed.FromJson(await File.ReadAllTextAsync(manifestPath));
            var newest = feed.Assets
                .Where(a => a.Type == VelopackAssetType.Full)
                .MaxBy(a => a.Version);
            if (newest is null)
            {
                report.AppendLine("feed: no full release");
            }
            else
            {
                report.AppendLine($"feed: {feed.Assets.Length} release file(s), newest full {newest.Version} " +
                                  $"({newest.FileName}, {(File.Exists(Path.Combine(folder, newest.FileName)) ? "present" : "missing")} beside the manifest)");
                var order = SemanticVersion.TryParse(build, out var ours) ? newest.Version.CompareTo(ours) : 1;
                report.AppendLine("result: " + (order > 0 ? $"update available, {build} → {newest.Version}"
                    : order == 0 ? "up to date" : "this build is newer than the feed"));
            }

            if (installed is not null)
            {
                // "releases.win.json" names the channel "win".
                var name = Path.GetFileNameWithoutExtension(manifestPath);
                var channel = name.StartsWith("releases.", StringComparison.OrdinalIgnoreCase) ? name["releases.".Length..] : null;
                var manager = new UpdateManager(folder, new UpdateOptions { ExplicitChannel = channel });
                var found = await manager.CheckForUpdatesAsync();
                report.AppendLine("velopack: " + (found is null ? "no update" : $"would update to {found.TargetFullRelease.Version}"));
            }
        }
        catch (Exception ex)
        {
            report.AppendLine($"check failed: {ex.Message}");
        }
        await File.WriteAllTextAsync(Path.Combine(folder, "updatecheck.txt"), report.ToString());
    }
}
