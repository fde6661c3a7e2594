namespace Melrizo.Services.SaveSync;

/// <summary>
/// The real folders Ludusavi's placeholders stand for on this machine.
/// The other operating systems use variables that only exist on those operating
/// systems, so they are not expanded — a path that cannot be resolved is skipped
/// rather than guessed at, and Windows is what Melrizo runs on.
/// </summary>
public sealed class PathContext
{
    public PathContext(string? gameDirectory, string? steamDirectory)
    {
        GameDirectory = Clean(gameDirectory);
        SteamDirectory = Clean(steamDirectory);
    }

    public string? GameDirectory { get; }
    public string? SteamDirectory { get; }

    private static string? Clean(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // Trailing separators are removed so "D:\Games\" and "D:\Games" give the same value.
            var full = Path.GetFullPath(folder).TrimEnd('\\', '/');
            // A bare drive root becomes null: "C:\" trims to "C:", which equals its own root, so a
            // whole drive is never taken as a game's folder.
            return Path.GetPathRoot(full)?.TrimEnd('\\') == full ? null : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
