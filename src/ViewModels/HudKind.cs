namespace WindowsNotch.ViewModels;

/// <summary>Which pop-up the HUD layer shows.</summary>
public enum HudKind { None, Volume, Brightness, AppVolume, Device, Power, Timer, TimerBreak, LockIn, Focus }
