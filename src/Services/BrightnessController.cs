using System.Management;

namespace WindowsNotch.Services;

/// <summary>
/// Brightness of the built-in display through WMI (WmiMonitorBrightness to read,
/// WmiMonitorBrightnessMethods to set). External monitors do not take part in it, so on a
/// desktop IsSupported stays false and the slider is hidden.
/// </summary>
public sealed class BrightnessController : IDisposable
{
    private const string Scope = @"root\WMI";

    private readonly object _gate = new();
    private ManagementObject? _methods;
    private int _pending = -1;
    private bool _writing;

    public bool IsSupported { get; private set; }

    /// <summary>The brightness in percent, 0-100: as read at start, then as last set.</summary>
    public int Current { get; private set; } = 50;

    /// <summary>Reads the current level and finds the setter; WMI is slow, so off the UI thread.</summary>
    public Task InitializeAsync() => Task.Run(() =>
    {
        try
        {
            using (var reader = new ManagementObjectSearcher(Scope, "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active = TRUE"))
            using (var found = reader.Get())
            {
                foreach (ManagementObject monitor in found)
                {
                    using (monitor) Current = Convert.ToInt32(monitor["CurrentBrightness"]);
                    break;
                }
            }

            using var setters = new ManagementObjectSearcher(Scope, "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active = TRUE");
            using var methods = setters.Get();
            _methods = methods.Cast<ManagementObject>().FirstOrDefault();
            IsSupported = _methods != null;
        }
        catch (Exception)
        {
            // No monitor exposes the class ("Not supported"): brightness stays unavailable.
            IsSupported = false;
        }
    });

    /// <summary>
    /// Sets the brightness in percent. Each WMI call takes tens of milliseconds, so the level is
    /// written on a worker, and while one write runs only the newest level waits for the next.
    /// </summary>
    public void Set(int percent)
    {
        Current = Math.Clamp(percent, 0, 100);
        if (!IsSupported) return;
        lock (_gate)
        {
            _pending = Current;
            if (_writing) return;
            _writing = true;
        }
        Task.Run(WriteLoop);
    }

    private void WriteLoop()
    {
        while (true)
        {
            int level;
            ManagementObject? methods;
            lock (_gate)
            {
                methods = _methods;
                if (_pending < 0 || methods == null)
                {
                    _writing = false;
                    return;
                }
                level = _pending;
                _pending = -1;
            }

            try
            {
                // WmiSetBrightness(Timeout, Brightness); no timeout is needed for a plain set.
                methods.InvokeMethod("WmiSetBrightness", [0u, (byte)level]);
            }
            catch (Exception)
            {
                // The display went away (lid closed, driver reset); the next Set tries again.
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _methods?.Dispose();
            _methods = null;
            IsSupported = false;
        }
    }
}
