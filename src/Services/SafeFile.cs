namespace WindowsNotch.Services;

/// <summary>
/// Saving that survives a crash or a damaged disk: every write goes through a temporary file and
/// keeps the previous copy as path.bak; a read that finds the file damaged falls back to that
/// backup and sets the damaged file aside as path.unreadable-&lt;stamp&gt;.
/// </summary>
public static class SafeFile
{
    /// <summary>Writes the text in full or not at all; throws when the disk refuses.</summary>
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        // The last good copy becomes the backup in the same step that puts the new one in place.
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
        else File.Move(temp, path);
    }

    /// <summary>
    /// The parsed file, else its backup; null when there is neither or both are damaged. A parse
    /// that throws or gives null counts as damage. Never throws.
    /// </summary>
    public static T? Read<T>(string path, Func<string, T?> parse) where T : class
    {
        if (TryParse(path, parse, out var value)) return value;
        bool damaged = File.Exists(path);
        TryParse(path + ".bak", parse, out var backup);
        // Set aside, so the next save doesn't turn the damaged copy into the backup.
        if (damaged)
        {
            try { File.Move(path, $"{path}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}"); }
            catch (Exception e) { ErrorLog.Write("setting aside a damaged " + Path.GetFileName(path), e); }
        }
        return backup;
    }

    static bool TryParse<T>(string path, Func<string, T?> parse, out T? value) where T : class
    {
        value = null;
        if (!File.Exists(path)) return false;
        try { value = parse(File.ReadAllText(path)); }
        catch (Exception e) { ErrorLog.Write("reading " + Path.GetFileName(path), e); }
        return value != null;
    }
}
