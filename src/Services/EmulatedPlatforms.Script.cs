using Melrizo.Core;

namespace Melrizo.Services;

public static partial class EmulatedPlatforms
{
    /// <summary>
    /// A .bat or .cmd script's text as one argument line, so Detect finds the game file or
    /// emulator named inside it; empty when the script can't be read.
    /// </summary>
    internal static string ScriptText(string scriptPath)
    {
        try
        {
            // A launch script is a few lines; a large file is not read.
            if (new FileInfo(scriptPath).Length > 64 * 1024) return "";
            return string.Join(" ", File.ReadLines(scriptPath).Select(l => l.Trim()).Where(l => l.Length > 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Error("Could not read the script " + Path.GetFileName(scriptPath), ex);
            return "";
        }
    }
}
