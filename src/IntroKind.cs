namespace WindowsNotch;

/// <summary>Which intro the island plays: at start, after an install, on a second launch, or one of the posed forms.</summary>
public enum IntroKind { FirstRun, AfterInstall, Again, Hello, Notification, Track, Welcome = AfterInstall }

/// <summary>How an intro ended: cut short, or played to its end.</summary>
public enum IntroEnd { Skipped, Finished }
