using System.Reflection;

namespace Melrizo.Core;

/// <summary>The program's version, as the build file sets it.</summary>
public static class AppVersion
{
    private static readonly Version Current = typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Major.Minor.Build: release notes, User-Agent headers and update checks compare this.</summary>
    public static string Short { get; } = $"{Current.Major}.{Current.Minor}.{Math.Max(0, Current.Build)}";

    /// <summary>The text shown in Settings.</summary>
    public static string Display { get; } = "Melrizo " +
        (typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Short);
}
