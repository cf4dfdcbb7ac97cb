namespace WindowsNotch.Services;

/// <summary>The island's shape: a notch hanging from the top edge, or a floating pill.</summary>
public enum IslandStyle { Notch, Pill }
