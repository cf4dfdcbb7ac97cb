using System.Runtime.InteropServices;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// System master volume: read, set, and change notifications, all through the endpoint
/// volume interface, plus the mute state of the default microphone. Changes made anywhere
/// else (volume keys, another app's mixer, the tray) arrive through the registered callbacks
/// and are marshalled onto the dispatcher before the island is told.
/// </summary>
public sealed class AudioService : IDisposable
{
    public static AudioService? Current { get; private set; }

    public float Volume { get; private set; }
    public bool IsMuted { get; private set; }
    public string DeviceName { get; private set; } = string.Empty;

    /// <summary>Whether a capture endpoint (microphone) exists at all.</summary>
    public bool HasMic => _captureVolume != null;
    public bool IsMicMuted { get; private set; }

    public event EventHandler? MicChanged;
    public event EventHandler? VolumeChanged;
    /// <summary>Fired after the service has rebound to a new default render device.</summary>
    public event EventHandler? DeviceChanged;

    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>One strong reference per COM callback for its whole lifetime — unregister passes this
    /// same object.</summary>
    private readonly VolumeCallback _volumeCallback;
    private readonly DeviceCallback _deviceCallback;
    private readonly MicCallback _micCallback;
    private IMMDeviceEnumerator? _enumerator;
    private IMMDevice? _device;
    private IAudioEndpointVolume? _volume;
    private IAudioMeterInformation? _meter;
    private IMMDevice? _captureDevice;
    private IAudioEndpointVolume? _captureVolume;
    private string _deviceId = string.Empty;

    public AudioService(System.Windows.Threading.Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _volumeCallback = new VolumeCallback(this);
        _deviceCallback = new DeviceCallback(this);
        _micCallback = new MicCallback(this);
        try
        {
            _enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
            _enumerator.RegisterEndpointNotificationCallback(_deviceCallback);
            Bind();
            BindCapture();
        }
        catch (Exception) { }
        Current = this;
    }

    /// <summary>Current signal peak of the default render endpoint, 0..1, pulled live — callers sample it on a timer.</summary>
    public float PeakLevel
    {
        get
        {
            var meter = _meter;
            if (meter == null) return 0;
            try { return meter.GetPeakValue(out var p) == 0 ? p : 0f; }
            catch { return 0; }
        }
    }

    public void SetVolume(float level)
    {
        if (_volume == null) return;
        level = Math.Clamp(level, 0f, 1f);
        try
        {
            // Passing our own context GUID tags the change as coming from the island.
            _volume.SetMasterVolumeLevelScalar(level, ref s_eventContext);
            // Raising volume from zero while muted also unmutes, matching the behavior of the
            // volume keys.
            if (IsMuted && level > 0f) _volume.SetMute(false, ref s_eventContext);
            Volume = level;
        }
        catch (Exception) { }
    }

    /// <summary>Adjust by a step, clamped to the audible range.</summary>
    public void Nudge(float delta) => SetVolume(Volume + delta);

    public void ToggleMute()
    {
        if (_volume == null) return;
        try { _volume.SetMute(!IsMuted, ref s_eventContext); }
        catch (Exception) { }
    }

    private void Bind()
    {
        // Unbinding first drops the old callback registration, so a rebind never leaves two active
        // notifications.
        Unbind();
        if (_enumerator == null) return;
        if (_enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out var device) != 0 || device == null)
            return;
        _device = device;
        device.GetId(out _deviceId);

        var iid = CoreAudioConstants.IID_IAudioEndpointVolume;
        if (device.Activate(ref iid, CoreAudioConstants.CLSCTX_ALL, IntPtr.Zero, out var volumeRaw) == 0)
        {
            _volume = (IAudioEndpointVolume)volumeRaw!;
            // Registered before reading the initial values, so a change made in between still
            // arrives as a notification.
            _volume.RegisterControlChangeNotify(_volumeCallback);
            if (_volume.GetMasterVolumeLevelScalar(out var level) == 0) Volume = level;
            if (_volume.GetMute(out var muted) == 0) IsMuted = muted;
        }

        iid = CoreAudioConstants.IID_IAudioMeterInformation;
        if (device.Activate(ref iid, CoreAudioConstants.CLSCTX_ALL, IntPtr.Zero, out var meterRaw) == 0)
            _meter = (IAudioMeterInformation)meterRaw!;

        DeviceName = ReadFriendlyName(device);
    }

    private void Unbind()
    {
        if (_volume != null)
        {
            try { _volume.UnregisterControlChangeNotify(_volumeCallback); }
            catch { }
            Marshal.ReleaseComObject(_volume);
            _volume = null;
        }
        if (_meter != null)
        {
            Marshal.ReleaseComObject(_meter);
            _meter = null;
        }
        if (_device != null)
        {
            Marshal.ReleaseComObject(_device);
            _device = null;
        }
        _deviceId = string.Empty;
    }

    // ------------------------------------------------------------------
    // Microphone: the capture endpoint, gated the same way as output.
    // ------------------------------------------------------------------

    public void ToggleMicMute()
    {
        if (_captureVolume == null) return;
        try { _captureVolume.SetMute(!IsMicMuted, ref s_eventContext); }
        catch (Exception) { }
    }

    private void BindCapture()
    {
        UnbindCapture();
        if (_enumerator == null) return;
        if (_enumerator.GetDefaultAudioEndpoint(EDataFlow.eCapture, ERole.eConsole, out var device) != 0 || device == null)
            return; // no microphone present

        _captureDevice = device;
        var iid = CoreAudioConstants.IID_IAudioEndpointVolume;
        if (device.Activate(ref iid, CoreAudioConstants.CLSCTX_ALL, IntPtr.Zero, out var raw) == 0)
        {
            _captureVolume = (IAudioEndpointVolume)raw!;
            _captureVolume.RegisterControlChangeNotify(_micCallback);
            if (_captureVolume.GetMute(out var muted) == 0) IsMicMuted = muted;
        }
    }

    private void UnbindCapture()
    {
        if (_captureVolume != null)
        {
            try { _captureVolume.UnregisterControlChangeNotify(_micCallback); }
            catch { }
            Marshal.ReleaseComObject(_captureVolume);
            _captureVolume = null;
        }
        if (_captureDevice != null)
        {
            Marshal.ReleaseComObject(_captureDevice);
            _captureDevice = null;
        }
    }

    private void OnMicNotify(IntPtr data)
    {
        // bMuted sits after the 16-byte context GUID, the same layout as the render notification.
        bool muted = Marshal.ReadInt32(data, 16) != 0;
        // Notifications arrive on COM threads; state is changed only on the dispatcher so UI
        // readers see consistent values.
        _dispatcher.BeginInvoke(() =>
        {
            IsMicMuted = muted;
            MicChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>Friendly name (PKEY_Device_FriendlyName) of the bound endpoint, so the island names the real device.</summary>
    private static string ReadFriendlyName(IMMDevice device)
    {
        try
        {
            if (device.OpenPropertyStore(CoreAudioConstants.STGM_READ, out var storeRaw) != 0 || storeRaw == null)
                return string.Empty;
            var store = (IPropertyStore)storeRaw;
            try
            {
                var key = CoreAudioConstants.PKEY_Device_FriendlyName;
                if (store.GetValue(ref key, out var value) != 0) return string.Empty;
                string name = value.vt == CoreAudioConstants.VT_LPWSTR ? Marshal.PtrToStringUni(value.p) ?? string.Empty : string.Empty;
                CoreAudioConstants.PropVariantClear(ref value);
                return name;
            }
            finally { Marshal.ReleaseComObject(storeRaw); }
        }
        catch
        {
            return string.Empty;
        }
    }

    // ------------------------------------------------------------------
    // Change notifications — may arrive on arbitrary COM threads, so the
    // body is marshalled back to the island dispatcher before any state
    // changes or events are raised.
    // ------------------------------------------------------------------

    /// <summary>The OnNotify body itself — the outer callback may not throw.</summary>
    private void OnVolumeNotify(IntPtr data)
    {
        // Struct layout: guidEventContext(16) bMuted(4) fMasterVolume(4) nChannels(4) afChannelVolumes[] — endpointvolume.h.
        bool muted = Marshal.ReadInt32(data, 16) != 0;
        // fMasterVolume is a float; it is read as raw bits because Marshal has no float reader.
        float master = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(data, 20));
        _dispatcher.BeginInvoke(() =>
        {
            Volume = master;
            IsMuted = muted;
            VolumeChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    private void OnDefaultDeviceChanged(EDataFlow flow, ERole role, string deviceId)
    {
        // Capture follows the console endpoint; render follows the multimedia one.
        if (flow == EDataFlow.eCapture && role == ERole.eConsole)
        {
            _dispatcher.BeginInvoke(() =>
            {
                BindCapture();
                MicChanged?.Invoke(this, EventArgs.Empty);
            });
            return;
        }
        if (flow != EDataFlow.eRender || role != ERole.eMultimedia) return;
        _dispatcher.BeginInvoke(() =>
        {
            // Runs on the dispatcher so it compares against _deviceId as it stands after earlier
            // queued rebinds; a repeat notice for the bound device is ignored.
            if (deviceId != null && deviceId == _deviceId) return;
            Bind();
            DeviceChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    public void Dispose()
    {
        // Unregistered first so no default-device change can trigger Bind against objects being
        // released.
        try { _enumerator?.UnregisterEndpointNotificationCallback(_deviceCallback); }
        catch { }
        Unbind();
        UnbindCapture();
        if (_enumerator != null)
        {
            Marshal.ReleaseComObject(_enumerator);
            _enumerator = null;
        }
        if (ReferenceEquals(Current, this)) Current = null;
    }

    // Event context passed with every change the island makes itself.
    private static Guid s_eventContext = Guid.NewGuid();

    /// <summary>IAudioEndpointVolumeCallback for the render endpoint. The notification arrives on a
    /// COM thread, so the shell only hands the data on and never lets an exception escape.</summary>
    [ComVisible(true)]
    internal sealed class VolumeCallback(AudioService owner) : IAudioEndpointVolumeCallback
    {
        public int OnNotify(IntPtr pNotify)
        {
            try { owner.OnVolumeNotify(pNotify); }
            catch { }
            // Always returns S_OK; an exception must not cross back into the COM caller.
            return 0;
        }
    }

    [ComVisible(true)]
    internal sealed class MicCallback(AudioService owner) : IAudioEndpointVolumeCallback
    {
        public int OnNotify(IntPtr pNotify)
        {
            try { owner.OnMicNotify(pNotify); }
            catch { }
            return 0;
        }
    }

    /// <summary>IMMNotificationClient: only default-device changes matter here; every other
    /// notification is acknowledged and ignored.</summary>
    [ComVisible(true)]
    internal sealed class DeviceCallback(AudioService owner) : IMMNotificationClient
    {
        /// <summary>
        /// Other notifications are deliberately ignored; a removed default device is followed by
        /// its own default-change notification, which is handled.
        /// </summary>
        public int OnDeviceStateChanged(string pwstrDeviceId, uint dwNewState) => 0;
        public int OnDeviceAdded(string pwstrDeviceId) => 0;
        public int OnDeviceRemoved(string pwstrDeviceId) => 0;
        public int OnPropertyValueChanged(string pwstrDeviceId, PROPERTYKEY key) => 0;
        public int OnDefaultDeviceChanged(EDataFlow flow, ERole role, string pwstrDefaultDeviceId)
        {
            try { owner.OnDefaultDeviceChanged(flow, role, pwstrDefaultDeviceId); }
            catch { }
            return 0;
        }
    }
}
