using Melrizo.Core;

namespace Melrizo.Services;

public static partial class EmulatedPlatforms
{
    /// <summary>
    /// A .bat or .cmd script's text as one argument line, so Detect finds the game file or
    /// emulator named inside it; empty when the script can't be read. The text is kept and read
    /// again only when the file's last write time changes.
    /// </summary>
    internal static string ScriptText(string scriptPath)
    {
        try
        {
            var file = new FileInfo(scriptPath);
            // A launch script is a few lines; a large file is not read.
            if (file.Length > 64 * 1024) return "";
            var modified = file.LastWriteTimeUtc;
            lock (ScriptCache)
                if (ScriptCache.TryGetValue(scriptPath, out var kept) && kept.Modified == modified) return kept.Text;
            var text = string.Join(" ", File.ReadLines(scriptPath).Select(l => l.Trim()).Where(l => l.Length > 0));
            lock (ScriptCache) ScriptCache[scriptPath] = (modified, text);
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Error("Could not read the script " + Path.GetFileName(scriptPath), ex);
            return "";
        }
    }
}
