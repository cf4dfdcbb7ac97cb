namespace WindowsNotch.ViewModels;

/// <summary>The panel's tabs, in the order they stand: a later tab slides in from the right.</summary>
public enum IslandTab { Home, Shelf, Notes, Controls, Focus, Usage, Alerts, Settings }
