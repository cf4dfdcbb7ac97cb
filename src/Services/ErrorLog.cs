namespace WindowsNotch.Services;

/// <summary>
/// Appends failures, dated, to errors.log in Islet's folder (%AppData%\Islet, the same folder as
/// SettingsStore.Folder, worked out here so that logging needs nothing else to work). Never throws.
/// </summary>
public static class ErrorLog
{
    static readonly string s_path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Islet", "errors.log");
    static readonly object s_lock = new();

    /// <summary>While set nothing is written, e.g. while the folder holding the log is deleted.</summary>
    public static bool Muted { get; set; }

    public static void Write(Exception ex) => Write("", ex);

    /// <param name="doing">What was under way, as in "saving settings".</param>
    public static void Write(string doing, Exception ex)
    {
        if (Muted) return;
        try
        {
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {(doing.Length > 0 ? "While " + doing + ": " : "")}{ex}{Environment.NewLine}";
            lock (s_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s_path)!);
                File.AppendAllText(s_path, entry);
            }
        }
        catch
        {
            // Nowhere left to report a logging failure.
        }
    }
}
