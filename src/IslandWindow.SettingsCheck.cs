/*
 * Runs a self-check that changes user settings on the live island window and asserts that the
 * visible behaviour follows at once. It covers notification handling, island style, sleeping,
 * hover, music activity and glow. Each block writes to the shared _settings object and then calls
 * ApplySettings or UpdateMode before its Expect. The blocks run in order, and each one leaves the
 * state the next one starts from.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using WindowsNotch.Services;

namespace WindowsNotch;

public partial class IslandWindow : Window
{
    /// <summary>
    /// The method is async only for the settled and quiet waits. The song is used solely to
    /// exercise the music activity switch.
    /// </summary>
    private async Task CheckSettingsAsync(MediaSnapshot song)
    {
        Section("Settings apply live");

        Expect("a new install leaves Windows' own pop-ups alone: notifications only on Islet starts off",
            !new AppSettings().NotificationsOnlyOnIsland);

        // DndWanted needs both ShowNotifications and NotificationsOnlyOnIsland to be on. The three
        // checks cover both on, only one on, and both off.
        _settings.ShowNotifications = true;
        _settings.NotificationsOnlyOnIsland = true;
        Expect("notifications only on Islet: Windows' Do Not Disturb is wanted (it keeps Windows' pop-ups away)", DndWanted);
        _settings.ShowNotifications = false;
        Expect("…but not when the island shows no notifications itself", !DndWanted);
        _settings.NotificationsOnlyOnIsland = false;
        Expect("switched off: not wanted", !DndWanted);

        // Notifications are turned off and applied before the demo notification arrives, so the
        // mode should stay at Dot.
        _settings.ShowNotifications = false;
        ApplySettings();
        OnNotificationArrived(this, CreateDemoNotification(0xFFFFFFF3, "Messages", "Alex Morgan", "Lunch?", 0));
        ExpectMode("notifications off: nothing pops out", Mode.Dot);

        _settings.Style = IslandStyle.Notch;
        ApplySettings();
        ExpectMode("Notch style: still rests as a dot", Mode.Dot);
        // Clearing _asleep and then calling UpdateMode wakes the island without any cursor input,
        // so the awake Notch targets can be checked.
        _asleep = false;
        UpdateMode();
        Expect("…and awake it hangs from the top edge",
            _mode == Mode.Idle && _y.Target == 0 && _t.Target == 0, $"{_mode} y {_y.Target} t {_t.Target}");
        await ExpectSettledAsync("notch clock");

        _settings.Style = IslandStyle.Pill;
        ApplySettings();
        Expect("Pill style: it floats below the edge", Math.Abs(_y.Target - FloatOffset) < 0.01 && _t.Target == 1,
            $"y {_y.Target} t {_t.Target}");

        _settings.SleepWhenIdle = false;
        ApplySettings();
        // The cursor stays off the island past SleepDelay in both cases, by one second and then by
        // half a second, so only SleepWhenIdle decides whether it rests.
        CursorFor(OffIsland, SleepDelay.TotalSeconds + 1, hold: false);
        ExpectMode("resting off: it stays awake", Mode.Idle);
        _settings.SleepWhenIdle = true;
        ApplySettings();
        CursorFor(OffIsland, SleepDelay.TotalSeconds + 0.5, hold: false);
        ExpectMode("resting on: it rests", Mode.Dot);

        _settings.HoverToOpen = false;
        CursorFor(OnIsland, 2, hold: false);
        ExpectMode("'rest to open' off: resting on the dot does nothing", Mode.Dot);
        _settings.HoverToOpen = true;
        CursorFor(OffIsland, 0.1, hold: false);

        // A song is loaded first, so ShowMusicActivity alone decides between Idle and Music.
        _vm.ApplyMedia(song);
        _settings.ShowMusicActivity = false;
        ApplySettings();
        _asleep = false;
        UpdateMode();
        ExpectMode("music activity off: the clock even while music plays", Mode.Idle);
        _settings.ShowMusicActivity = true;
        ApplySettings();
        ExpectMode("music activity on: the slim player", Mode.Music);

        // Clearing the media and sleeping returns the island to the dot that the final settled
        // check expects.
        _vm.ApplyMedia(null);
        Sleep();

        _settings.Glow = false;
        ApplySettings();
        Expect("glow off: no light", GlowHost.Visibility == Visibility.Collapsed);
        _settings.Glow = true;
        ApplySettings();
        Expect("glow on: the light is back", GlowHost.Visibility == Visibility.Visible);

        await ExpectSettledAsync("dot");
        await ExpectQuietAsync("at the end");
    }
}
