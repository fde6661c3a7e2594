using System.Text;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// Reads a Windows shortcut (.lnk) file itself: the target's local path and the arguments
/// the shortcut passes. Null target when the file can't be read or names no local path.
/// </summary>
public static class ShortcutResolver
{
    private const uint HasIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8,
        HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;

    public static string? TargetOf(string? lnkPath) =>
        string.IsNullOrWhiteSpace(lnkPath) ? null : Read(lnkPath).Target;

    public static (string? Target, string Arguments) Read(string lnkPath)
    {
        try
        {
            var info = new FileInfo(lnkPath);
            // A shortcut is a few kilobytes; anything far larger is not one.
            if (!info.Exists || info.Length > 1_000_000) return (null, "");
            return Parse(File.ReadAllBytes(lnkPath), Path.GetDirectoryName(info.FullName) ?? "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Error("Could not read the shortcut " + Path.GetFileName(lnkPath), ex);
            return (null, "");
        }
    }

    private static (string? Target, string Arguments) Parse(byte[] data, string folder)
    {
        // The header is 0x4C bytes and starts with its own size.
        if (data.Length < 0x4C || BitConverter.ToUInt32(data, 0) != 0x4C) return (null, "");
        uint flags = BitConverter.ToUInt32(data, 0x14);
        int pos = 0x4C;
        if ((flags & HasIdList) != 0) pos += 2 + BitConverter.ToUInt16(data, pos);

        string? target = null;
        if ((flags & HasLinkInfo) != 0)
        {
            int start = pos;
            int size = (int)BitConverter.ToUInt32(data, start);
            int headerSize = (int)BitConverter.ToUInt32(data, start + 4);
            // VolumeIDAndLocalBasePath: the target is on a local drive.
            if ((BitConverter.ToUInt32(data, start + 8) & 0x1) != 0)
            {
                target = headerSize >= 0x24
                    ? UnicodeZ(data, start + (int)BitConverter.ToUInt32(data, start + 0x1C))
                      + UnicodeZ(data, start + (int)BitConverter.ToUInt32(data, start + 0x20))
                    : AnsiZ(data, start + (int)BitConverter.ToUInt32(data, start + 0x10))
                      + AnsiZ(data, start + (int)BitConverter.ToUInt32(data, start + 0x18));
            }
            pos = start + size;
        }

        bool unicode = (flags & IsUnicode) != 0;
        string? Next(uint flag)
        {
            if ((flags & flag) == 0) return null;
            int count = BitConverter.ToUInt16(data, pos);
            int bytes = unicode ? count * 2 : count;
            var text = (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(data, pos + 2, bytes);
            pos += 2 + bytes;
            return text;
        }
        Next(HasName);
        var relative = Next(HasRelativePath);
        Next(HasWorkingDir);
        var arguments = Next(HasArguments) ?? "";

        // Without a local base path, a path relative to the shortcut's own folder still names it.
        if (string.IsNullOrEmpty(target) && !string.IsNullOrEmpty(relative))
            target = Path.GetFullPath(Path.Combine(folder, relative));
        return (string.IsNullOrEmpty(target) ? null : target, arguments);
    }

    private static string AnsiZ(byte[] data, int offset)
    {
        int end = Array.IndexOf(data, (byte)0, offset);
        return Encoding.Latin1.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
    }

    private static string UnicodeZ(byte[] data, int offset)
    {
        int end = offset;
        while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0)) end += 2;
        return Encoding.Unicode.GetString(data, offset, end - offset);
    }
}
