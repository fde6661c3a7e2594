namespace Melrizo.Core;

/// <summary>
/// Writes that an interruption can't leave half done, and reads that fall back to the copy
/// kept before the last write.
/// </summary>
public static class SafeFile
{
    public static string BackupOf(string path) => path + ".bak";

    /// <summary>
    /// Writes beside the file and swaps the new text in; the copy it replaces stays as the backup.
    /// </summary>
    public static void WriteAllText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, text);
        if (File.Exists(path)) File.Replace(temp, path, BackupOf(path), ignoreMetadataErrors: true);
        else File.Move(temp, path);
    }

    /// <summary>
    /// Parses the file, or its backup when the file is unreadable or parses to nothing.
    /// A missing file gives (default, false); when the backup fails too, the file's error is thrown.
    /// </summary>
    public static (T? Value, bool FromBackup) ReadWithFallback<T>(string path, Func<string, T?> parse)
    {
        if (!File.Exists(path) && !File.Exists(BackupOf(path))) return (default, false);
        Exception? failure = null;
        try
        {
            if (File.Exists(path) && parse(File.ReadAllText(path)) is { } value) return (value, false);
        }
        catch (Exception ex) { failure = ex; }
        try
        {
            if (File.Exists(BackupOf(path)) && parse(File.ReadAllText(BackupOf(path))) is { } saved)
            {
                Log.Info($"{Path.GetFileName(path)} was unreadable; its backup was used");
                return (saved, true);
            }
        }
        catch (Exception ex) { failure ??= ex; }
        if (failure is not null) throw new InvalidDataException($"{Path.GetFileName(path)} and its backup are unreadable", failure);
        return (default, false);
    }
}
