/*
 * Backs a control panel of system tiles: Wi-Fi and Bluetooth radios, output volume and mute,
 * microphone mute, screen brightness, theme, keep-awake, do-not-disturb, Night Light and airplane
 * mode, plus commands that open settings pages. The constructor wires the commands and the audio
 * and network handlers, and it reads the initial audio and toggle states. InitializeAsync must
 * then run to find the radios and brightness support, and RefreshAsync re-reads outside state
 * after that. Radio state and network status callbacks are posted through the dispatcher before
 * they touch bound properties. A shared _syncing flag lets Volume and Brightness take values read
 * from the system without writing them back.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

using Windows.Networking.Connectivity;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace WindowsNotch.ViewModels;

/// <summary>
/// The Control Center surface. Wi-Fi and Bluetooth are real toggleable
/// radios; the rest are launchers or one-shot actions. macOS's Focus,
/// Now Playing, and Screen Mirroring have no honest programmatic surface
/// on Windows, so they are not faked here.
/// </summary>
public sealed class ControlCenterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Used with BeginInvoke so that radio StateChanged and NetworkStatusChanged callbacks update
    /// properties on the dispatcher's thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly AudioService _audio;
    /// <summary>
    /// The first radio of each kind that InitializeCoreAsync finds. It stays null if access is
    /// refused, no such radio exists or the lookup throws, and then the toggle command does nothing
    /// and the tile reports unavailable.
    /// </summary>
    private Radio? _wifiRadio;
    private Radio? _bluetoothRadio;
    /// <summary>
    /// While true, the Volume and Brightness setters update the bound value but do not push it back
    /// to the audio service or the brightness controller. It is set only around the reads in
    /// SyncAudio and InitializeBrightnessAsync.
    /// </summary>
    private bool _syncing;

    // One shared task, so the View's creation-time call and any other caller
    // observe the same initialization exactly once.
    private Task? _initTask;

    private bool _hasWifi;
    private bool _wifiOn;
    private string _wifiTitle = "Wi-Fi";
    private string _wifiDetail = "…";
    private bool _hasBluetooth;
    private bool _bluetoothOn;
    private string _bluetoothDetail = "…";
    private readonly AppSettings _settings;
    private double _volume;
    private bool _isMuted;
    private bool _hasMic;
    private bool _micMuted;
    private readonly BrightnessController _brightness = new();
    private bool _hasBrightness;
    /// <summary>
    /// Fraction from 0 to 1 shown until InitializeBrightnessAsync replaces it with the controller's
    /// percentage divided by 100.
    /// </summary>
    private double _brightnessValue = 0.5;
    private bool _mixerOpen;
    private bool _darkMode;
    private bool _keepAwake;
    private bool _doNotDisturb;
    private bool _nightLight;
    private bool _airplane;
    /// <summary>
    /// Automation ids of quick-setting flips in progress. FlipQuickSettingAsync adds and removes
    /// them so that overlapping flips of the same setting are dropped.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _flipping = new();

    public ControlCenterViewModel(System.Windows.Threading.Dispatcher dispatcher, AudioService audio, AppSettings settings)
    {
        _dispatcher = dispatcher;
        _audio = audio;
        _settings = settings;

        // The lambda reads _wifiRadio when invoked, not when constructed, so the command starts
        // working once initialization assigns the radio. The returned task is discarded because
        // ToggleRadioAsync catches the state-change failure itself.
        ToggleWifiCommand = new RelayCommand(() => _ = ToggleRadioAsync(_wifiRadio));
        ToggleBluetoothCommand = new RelayCommand(() => _ = ToggleRadioAsync(_bluetoothRadio));
        // The available-networks URI is used only when a Wi-Fi radio was found; otherwise the
        // network settings page opens.
        WifiOptionsCommand = new RelayCommand(() => SystemToggles.Open(HasWifi ? "ms-availablenetworks:" : "ms-settings:network"));
        BluetoothOptionsCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:bluetooth"));

        ToggleMuteCommand = new RelayCommand(() => _audio.ToggleMute());
        SoundOptionsCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:sound"));

        ToggleMicCommand = new RelayCommand(() => _audio.ToggleMicMute());

        DisplayOptionsCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:display"));

        ToggleDarkModeCommand = new RelayCommand(ToggleDarkMode);
        ToggleKeepAwakeCommand = new RelayCommand(() => KeepAwake = !KeepAwake);
        ToggleDndCommand = new RelayCommand(() => DoNotDisturb = !DoNotDisturb);
        NightLightCommand = new RelayCommand(ToggleNightLight);
        NightLightSettingsCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:nightlight"));
        AirplaneCommand = new RelayCommand(ToggleAirplane);
        AirplaneSettingsCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:network-airplanemode"));
        ScreenshotCommand = new RelayCommand(() => SystemToggles.Open("ms-screenclip:"));
        LockCommand = new RelayCommand(SystemToggles.Lock);
        SettingsCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:"));
        NotificationSettingsCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:notifications"));

        // The mixer only goes live once it is disclosed.
        Mixer = new AppMixer(dispatcher);
        OpenMixerCommand = new RelayCommand(() => IsMixerOpen = true);
        CloseMixerCommand = new RelayCommand(() => IsMixerOpen = false);

        // Every audio event re-reads volume, mute and microphone state. A device change also
        // re-announces OutputName and refreshes the mixer, but only while the mixer is live.
        _audio.VolumeChanged += (_, _) => SyncAudio();
        _audio.DeviceChanged += (_, _) =>
        {
            SyncAudio();
            OnPropertyChanged(nameof(OutputName));
            if (Mixer.IsLive)
            {
                Mixer.Refresh();
            }
        };
        _audio.MicChanged += (_, _) => SyncAudio();

        // This is a static event, so the subscription keeps this instance reachable until Dispose
        // removes it.
        NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;

        // The initial state is written to backing fields, so no change notifications fire during
        // construction. The == true comparisons turn a null reading into off. Do-not-disturb comes
        // from the persisted settings, not from the system.
        SyncAudio();
        _darkMode = SafeIsDarkMode();
        _nightLight = SystemToggles.IsNightLightOn == true;
        _airplane = SystemToggles.IsAirplaneModeOn == true;
        _doNotDisturb = settings.DoNotDisturb;
    }

    /// <summary>
    /// Runs radio, brightness, and device discovery once. A still-running
    /// task is returned to a repeat caller, including the View's own call,
    /// rather than starting the sequence twice; a failed task is also
    /// retained rather than retried.
    /// </summary>
    public Task InitializeAsync() => _initTask ??= InitializeCoreAsync();

    /// <summary>
    /// Requests radio access, keeps the first Wi-Fi and first Bluetooth radio, and subscribes to
    /// their state changes. If access is not Allowed or any step throws, both radios may stay null,
    /// yet the tile refresh and brightness setup below still run.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        try
        {
            var access = await Radio.RequestAccessAsync();
            if (access == RadioAccessStatus.Allowed)
            {
                var radios = await Radio.GetRadiosAsync();
                foreach (var radio in radios)
                {
                    // The null checks keep the first radio of each kind when several are reported.
                    if (radio.Kind == RadioKind.WiFi && _wifiRadio == null)
                    {
                        _wifiRadio = radio;
                    }
                    else if (radio.Kind == RadioKind.Bluetooth && _bluetoothRadio == null)
                    {
                        _bluetoothRadio = radio;
                    }
                }

                if (_wifiRadio != null)
                {
                    _wifiRadio.StateChanged += (_, _) => _dispatcher.BeginInvoke(async () => await RefreshRadiosAsync());
                }
                if (_bluetoothRadio != null)
                {
                    _bluetoothRadio.StateChanged += (_, _) => _dispatcher.BeginInvoke(async () => await RefreshRadiosAsync());
                }
            }
        }
        catch (Exception)
        {
            // Radios are unavailable on this device; the tiles render as off.
        }

        // This runs even after the catch, so the tiles move from their placeholder text to the
        // "Network" or "Not available" texts.
        await RefreshRadiosAsync();
        await InitializeBrightnessAsync();
    }

    /// <summary>
    /// The controller's Current is treated as a percentage, so 70 becomes 0.7. Raising _syncing
    /// around the assignment keeps the Brightness setter from calling Set on the controller with
    /// the value it just read.
    /// </summary>
    public async Task InitializeBrightnessAsync()
    {
        await _brightness.InitializeAsync();
        HasBrightness = _brightness.IsSupported;
        _syncing = true;
        Brightness = _brightness.Current / 100.0;
        _syncing = false;
    }

    /// <summary>
    /// Re-reads everything whose truth can change outside the app: radio
    /// state, the system theme, the Night Light policy, and airplane mode.
    /// </summary>
    public async Task RefreshAsync()
    {
        DarkMode = SafeIsDarkMode();
        NightLightOn = SystemToggles.IsNightLightOn == true;
        AirplaneOn = SystemToggles.IsAirplaneModeOn == true;
        await RefreshRadiosAsync();
    }

    public ICommand ToggleWifiCommand { get; }
    public ICommand WifiOptionsCommand { get; }
    public ICommand ToggleBluetoothCommand { get; }
    public ICommand BluetoothOptionsCommand { get; }
    public ICommand ToggleMuteCommand { get; }
    public ICommand SoundOptionsCommand { get; }
    public ICommand ToggleMicCommand { get; }
    public ICommand DisplayOptionsCommand { get; }
    public ICommand ToggleDarkModeCommand { get; }
    public ICommand ToggleKeepAwakeCommand { get; }
    public ICommand ToggleDndCommand { get; }
    public ICommand NightLightCommand { get; }
    public ICommand NightLightSettingsCommand { get; }
    public ICommand AirplaneCommand { get; }
    public ICommand AirplaneSettingsCommand { get; }
    public ICommand ScreenshotCommand { get; }
    public ICommand LockCommand { get; }
    public ICommand SettingsCommand { get; }
    public ICommand NotificationSettingsCommand { get; }

    public bool HasWifi { get => _hasWifi; private set => Set(ref _hasWifi, value); }
    public bool WifiOn { get => _wifiOn; private set => Set(ref _wifiOn, value); }
    public string WifiTitle { get => _wifiTitle; private set => Set(ref _wifiTitle, value); }
    public string WifiDetail { get => _wifiDetail; private set => Set(ref _wifiDetail, value); }

    public bool HasBluetooth { get => _hasBluetooth; private set => Set(ref _hasBluetooth, value); }
    public bool BluetoothOn { get => _bluetoothOn; private set => Set(ref _bluetoothOn, value); }
    public string BluetoothDetail { get => _bluetoothDetail; private set => Set(ref _bluetoothDetail, value); }

    /// <summary>
    /// A radio that is On is asked to turn Off, and any other state asks for On. Whether the
    /// request succeeds or fails, the tiles are then re-read from the radio rather than assumed.
    /// </summary>
    private async Task ToggleRadioAsync(Radio? radio)
    {
        if (radio == null)
        {
            return;
        }

        try
        {
            await radio.SetStateAsync(radio.State == RadioState.On ? RadioState.Off : RadioState.On);
        }
        catch (Exception)
        {
            // The policy may forbid the change; refreshing restores the truth.
        }

        await RefreshRadiosAsync();
    }

    /// <summary>
    /// Network changes update only the Wi-Fi texts; radio power is handled by the StateChanged
    /// handlers.
    /// </summary>
    private void OnNetworkStatusChanged(object? sender) =>
        _dispatcher.BeginInvoke(UpdateNetworkText);

    /// <summary>
    /// The four flags are set first because UpdateNetworkText reads HasWifi and WifiOn.
    /// </summary>
    private async Task RefreshRadiosAsync()
    {
        HasWifi = _wifiRadio != null;
        WifiOn = _wifiRadio?.State == RadioState.On;
        HasBluetooth = _bluetoothRadio != null;
        BluetoothOn = _bluetoothRadio?.State == RadioState.On;

        UpdateNetworkText();

        if (!HasBluetooth)
        {
            BluetoothDetail = "Not available";
        }
        else if (!BluetoothOn)
        {
            BluetoothDetail = "Off";
        }
        else
        {
            try
            {
                // Connected devices are reduced to their distinct non-blank names. For example,
                // two devices named "Headset" plus one with an empty name give one name, so the
                // detail reads "Headset"; three distinct names give "3 devices". Any failure in
                // the query falls back to "On".
                var selector = BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected);
                var devices = await DeviceInformation.FindAllAsync(selector);
                var names = devices.Select(d => d.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
                BluetoothDetail = names.Count switch
                {
                    0 => "On",
                    1 => names[0]!,
                    _ => $"{names.Count} devices",
                };
            }
            catch
            {
                BluetoothDetail = "On";
            }
        }
    }

    private void UpdateNetworkText()
    {
        // The radio reports power, not association: an out-of-range network
        // is still "On", and the adapter stays on under an Ethernet-only
        // connection. The connection profile is what can actually speak.
        ConnectionProfile? profile = null;
        try
        {
            profile = NetworkInformation.GetInternetConnectionProfile();
        }
        catch
        {
        }

        // The property pattern fails on null, so wired is true only when a profile exists and is
        // neither WLAN nor WWAN.
        bool wired = profile is { IsWlanConnectionProfile: false, IsWwanConnectionProfile: false };

        // Without a Wi-Fi radio, the tile becomes a generic network status: a null profile reads
        // "Not connected", a wired one "Ethernet", and any other profile "Connected".
        if (!HasWifi)
        {
            WifiTitle = "Network";
            WifiDetail = profile == null ? "Not connected" : wired ? "Ethernet" : "Connected";
            return;
        }

        WifiTitle = "Wi-Fi";
        if (!WifiOn)
        {
            WifiDetail = wired ? "Off · on Ethernet" : "Off";
            return;
        }

        // For a WLAN profile, the SSID is preferred, then the profile name, then "Connected". With
        // Wi-Fi on but only a cellular profile, the else branch shows "Not connected", because
        // that profile is neither WLAN nor wired.
        if (profile is { IsWlanConnectionProfile: true })
        {
            string? ssid = null;
            try
            {
                ssid = profile.WlanConnectionProfileDetails?.GetConnectedSsid();
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(ssid))
            {
                ssid = profile.ProfileName;
            }

            WifiDetail = string.IsNullOrWhiteSpace(ssid) ? "Connected" : ssid;
        }
        else
        {
            WifiDetail = wired ? "On · using Ethernet" : "Not connected";
        }
    }

    public double Volume
    {
        get => _volume;
        set
        {
            // The value is clamped, so 1.2 is stored as 1. When Set returns false, neither the
            // percent notification nor the write to the audio service happens.
            if (!Set(ref _volume, Math.Clamp(value, 0, 1)))
            {
                return;
            }

            OnPropertyChanged(nameof(VolumePercent));
            if (!_syncing)
            {
                _audio.SetVolume((float)_volume);
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest whole percent, so 0.456 shows as 46.
    /// </summary>
    public int VolumePercent => (int)Math.Round(_volume * 100);

    public AppMixer Mixer { get; }

    public bool IsMixerOpen
    {
        get => _mixerOpen;
        set
        {
            if (!Set(ref _mixerOpen, value))
            {
                return;
            }

            // The mixer runs only while the panel is disclosed, and the device-change handler
            // checks IsLive before refreshing it.
            Mixer.IsLive = value;
        }
    }

    public ICommand OpenMixerCommand { get; }
    public ICommand CloseMixerCommand { get; }

    /// <summary>
    /// A null or blank device name falls back to "Speakers".
    /// </summary>
    public string OutputName => string.IsNullOrWhiteSpace(_audio.DeviceName) ? "Speakers" : _audio.DeviceName;

    public bool IsMuted { get => _isMuted; private set => Set(ref _isMuted, value); }
    public bool HasMic { get => _hasMic; private set => Set(ref _hasMic, value); }
    public bool MicMuted { get => _micMuted; private set => Set(ref _micMuted, value); }

    public bool HasBrightness { get => _hasBrightness; private set => Set(ref _hasBrightness, value); }

    public double Brightness
    {
        get => _brightnessValue;
        set
        {
            if (!Set(ref _brightnessValue, Math.Clamp(value, 0, 1)))
            {
                return;
            }

            OnPropertyChanged(nameof(BrightnessPercent));
            if (!_syncing)
            {
                // The controller receives a rounded whole percent, so 0.734 is sent as 73.
                _brightness.Set((int)Math.Round(_brightnessValue * 100));
            }
        }
    }

    public int BrightnessPercent => (int)Math.Round(_brightnessValue * 100);

    /// <summary>
    /// The flag wraps only the Volume assignment, because the other properties here have no side
    /// effect on the audio service.
    /// </summary>
    private void SyncAudio()
    {
        _syncing = true;
        Volume = _audio.Volume;
        _syncing = false;
        IsMuted = _audio.IsMuted;
        HasMic = _audio.HasMic;
        MicMuted = _audio.IsMicMuted;
    }

    public bool DarkMode { get => _darkMode; private set => Set(ref _darkMode, value); }

    public bool KeepAwake
    {
        get => _keepAwake;
        set
        {
            if (!Set(ref _keepAwake, value))
            {
                return;
            }

            // The system call happens only on an actual change; Dispose releases keep-awake if it
            // is still on.
            SystemToggles.SetKeepAwake(value);
        }
    }

    public bool DoNotDisturb
    {
        get => _doNotDisturb;
        set
        {
            if (!Set(ref _doNotDisturb, value))
            {
                return;
            }

            // Each change is persisted at once; nothing here applies it to the system.
            _settings.DoNotDisturb = value;
            SettingsStore.Save(_settings);
        }
    }

    /// <summary>
    /// Dark mode is re-read after the write, so the tile shows what the system actually reports
    /// rather than what was requested. If the call throws, DarkMode is left unchanged.
    /// </summary>
    private void ToggleDarkMode()
    {
        try
        {
            SystemToggles.SetDarkMode(!DarkMode);
            DarkMode = SafeIsDarkMode();
        }
        catch (Exception)
        {
            // A policy can forbid the change; the tile keeps its last state.
        }
    }

    public bool NightLightOn { get => _nightLight; private set => Set(ref _nightLight, value); }
    public bool AirplaneOn { get => _airplane; private set => Set(ref _airplane, value); }

    /// <summary>
    /// Declared async void so it can serve as a RelayCommand action.
    /// </summary>
    private async void ToggleNightLight() =>
        await FlipQuickSettingAsync(
            "Microsoft.QuickAction.BlueLightReduction",
            () => NightLightOn,
            on => NightLightOn = on,
            "ms-settings:nightlight");

    /// <summary>
    /// The radios are refreshed after the flip completes, and also when the flip was dropped as a
    /// duplicate.
    /// </summary>
    private async void ToggleAirplane()
    {
        await FlipQuickSettingAsync(
            "Microsoft.QuickAction.AirplaneMode",
            () => AirplaneOn,
            on => AirplaneOn = on,
            "ms-settings:network-airplanemode");

        // The flip turns the radios off (or back on), so their tiles are
        // refreshed as well.
        await RefreshRadiosAsync();
    }

    /// <summary>
    /// Flips a system quick setting through Windows's own flyout. No settings
    /// page is opened first, so there is nothing to flash behind the flyout.
    /// When the control cannot be driven this way, the settings page is the
    /// fallback.
    /// </summary>
    private async Task FlipQuickSettingAsync(
        string automationId,
        Func<bool> read,
        Action<bool> show,
        string settingsPage)
    {
        // Two views run these toggles (the panel tile and the menu item), so
        // a second flip of the same setting is ignored while one is running.
        if (!_flipping.Add(automationId))
        {
            return;
        }

        // The tile flips right away and is then corrected. For example, with Night Light off the
        // tile shows on immediately; if ToggleAsync returns a bool, that value wins, and if it
        // returns a non-bool, the tile goes back to off and the Night Light settings page opens.
        var before = read();
        show(!before);

        try
        {
            var after = await QuickSettings.ToggleAsync(automationId, WindowsFlyout.QuickSettings);
            if (after is bool on)
            {
                show(on);
            }
            else
            {
                show(before);
                SystemToggles.Open(settingsPage);
            }
        }
        finally
        {
            // Runs even if ToggleAsync throws, so a failed flip does not block later flips of the
            // same setting.
            _flipping.Remove(automationId);
        }
    }

    /// <summary>
    /// Any exception while reading the theme is reported as light mode.
    /// </summary>
    private static bool SafeIsDarkMode()
    {
        try
        {
            return SystemToggles.IsDarkMode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keep-awake is switched off only if it is still on, and the brightness controller and mixer
    /// are disposed last.
    /// </summary>
    public void Dispose()
    {
        NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        if (KeepAwake)
        {
            SystemToggles.SetKeepAwake(false);
        }
        _brightness.Dispose();
        Mixer.Dispose();
    }
}
