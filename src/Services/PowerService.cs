/*
 * Keeps a snapshot of battery level and power-supply state from PowerManager and classifies each
 * change as a PowerEvent. The constructor reads once and subscribes three PowerManager events to
 * one handler. That handler queues work on the dispatcher, which rereads the state and compares it
 * with the previous plug state and percentage.
 */
using System.Windows.Threading;
using Windows.System.Power;

namespace WindowsNotch.Services;

/// <summary>
/// Battery state. Windows raises charging/level events inconsistently, so we re-read the snapshot on
/// every signal and emit the transitions we care about — a plug-in, an unplug, falling under 20 / 10%.
/// </summary>
public sealed class PowerService : IDisposable
{
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// True only once all three subscriptions succeeded; Dispose unsubscribes only in that case.
    /// </summary>
    private bool _subscribed;

    public bool HasBattery { get; private set; }
    public int Percent { get; private set; }
    public bool IsPluggedIn { get; private set; }
    public bool IsCharging { get; private set; }

    public event EventHandler<PowerEvent>? Changed;

    public PowerService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        try
        {
            Read();
            PowerManager.PowerSupplyStatusChanged += OnPowerEvent;
            PowerManager.BatteryStatusChanged += OnPowerEvent;
            PowerManager.RemainingChargePercentChanged += OnPowerEvent;
            _subscribed = true;
        }
        catch (Exception)
        {
            // If reading or subscribing throws, the service reports no battery.
            HasBattery = false;
        }
    }

    private void Read()
    {
        HasBattery = PowerManager.BatteryStatus != BatteryStatus.NotPresent;
        Percent = Math.Clamp(PowerManager.RemainingChargePercent, 0, 100);
        // Counts as plugged in whenever any power supply is present, whether or not the battery is
        // charging.
        IsPluggedIn = PowerManager.PowerSupplyStatus != PowerSupplyStatus.NotPresent;
        IsCharging = PowerManager.BatteryStatus == BatteryStatus.Charging;
    }

    private void OnPowerEvent(object? sender, object e)
    {
        // BeginInvoke queues the comparison onto the dispatcher thread, so state updates and
        // Changed handlers run there.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // Captured before Read overwrites them.
            var wasPluggedIn = IsPluggedIn;
            var before = Percent;
            try
            {
                Read();
            }
            catch
            {
                return;
            }

            if (!HasBattery)
            {
                return;
            }

            PowerEvent? kind = null;
            // Plug changes take priority over level warnings within a single signal.
            if (IsPluggedIn && !wasPluggedIn)
            {
                kind = PowerEvent.PluggedIn;
            }
            else if (!IsPluggedIn && wasPluggedIn)
            {
                kind = PowerEvent.Unplugged;
            }
            // Only while draining: charging back up through 20% isn't a warning.
            else if ((!IsPluggedIn && Crossed(before, Percent, 20)) || (!IsPluggedIn && Crossed(before, Percent, 10)))
            {
                // For example, unplugged at 21% then 20% gives Crossed(21, 20, 20) true, so
                // LowBattery; 20% then 19% crosses nothing, so LevelChanged; 11% then 10% gives
                // LowBattery again.
                kind = PowerEvent.LowBattery;
            }
            else
            {
                // Any other signal is reported as LevelChanged, including one where nothing
                // actually changed.
                kind = PowerEvent.LevelChanged;
            }

            Changed?.Invoke(this, kind.Value);
        }));
    }

    /// <summary>
    /// Landing exactly on the threshold counts as crossing it: before must be strictly above, and
    /// after at or below.
    /// </summary>
    private static bool Crossed(int before, int after, int threshold) =>
        before > threshold && after <= threshold;

    public void Dispose()
    {
        if (!_subscribed)
        {
            return;
        }

        PowerManager.PowerSupplyStatusChanged -= OnPowerEvent;
        PowerManager.BatteryStatusChanged -= OnPowerEvent;
        PowerManager.RemainingChargePercentChanged -= OnPowerEvent;
        _subscribed = false;
    }
}
