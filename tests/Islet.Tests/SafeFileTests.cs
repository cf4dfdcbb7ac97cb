/*
 * Exercises SafeFile's write and read in a fresh temp folder per test, which Dispose deletes. A
 * write keeps the previous copy as .bak and leaves no .tmp behind. A read whose parse fails sets
 * the file aside as .unreadable-* and falls back to the backup, or gives null. ErrorLog is muted
 * for each test's lifetime.
 */
using System.Text.Json;
using WindowsNotch.Services;

namespace WindowsNotch.Tests;

public sealed class SafeFileTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own folder, so no test sees another's files.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "islet-safefile-" + Guid.NewGuid().ToString("N"));
    string FilePath => Path.Combine(_folder, "notes.json");

    static int[]? Parse(string text) => JsonSerializer.Deserialize<int[]>(text);

    public SafeFileTests() => ErrorLog.Muted = true;

    public void Dispose()
    {
        ErrorLog.Muted = false;
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void Saving_twice_keeps_the_first_copy_as_a_backup()
    {
        SafeFile.Write(FilePath, "[1,2,3]");
        SafeFile.Write(FilePath, "[1,2,3,4]");

        Assert.Equal([1, 2, 3, 4], SafeFile.Read(FilePath, Parse));
        Assert.Equal("[1,2,3]", File.ReadAllText(FilePath + ".bak"));
        Assert.False(File.Exists(FilePath + ".tmp"));
    }

    [Fact]
    public void A_damaged_file_reads_from_its_backup_and_is_set_aside()
    {
        SafeFile.Write(FilePath, "[1,2,3]");
        SafeFile.Write(FilePath, "[1,2,3,4]");
        // Zero bytes aren't valid JSON, so this file can't be parsed and the read has to use the
        // backup.
        File.WriteAllText(FilePath, "\0\0\0\0\0\0");

        Assert.Equal([1, 2, 3], SafeFile.Read(FilePath, Parse));
        Assert.False(File.Exists(FilePath));
        Assert.Single(Directory.GetFiles(_folder, "notes.json.unreadable-*"));
    }

    [Fact]
    public void Damaged_with_no_backup_or_no_file_at_all_gives_null()
    {
        Assert.Null(SafeFile.Read(FilePath, Parse));

        Directory.CreateDirectory(_folder);
        // "null" parses without error but to null, which also counts as damaged; with no backup
        // the read gives null.
        File.WriteAllText(FilePath, "null");
        Assert.Null(SafeFile.Read(FilePath, Parse));
        Assert.Single(Directory.GetFiles(_folder, "notes.json.unreadable-*"));
    }
}
