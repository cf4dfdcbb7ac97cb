namespace WindowsNotch.Services;

/// <summary>What PowerService reports: a plug change, a low-battery threshold crossed, or a new level.</summary>
public enum PowerEvent { PluggedIn, Unplugged, LowBattery, LevelChanged }
