namespace Melrizo.Services;

/// <summary>
/// An app the Apps page offers. <paramref name="Target"/> is what launching reads, by
/// <paramref name="Kind"/>: a program's path, one of the fixed addresses, or a packaged app's
/// AppUserModelID. <paramref name="IconSource"/> is the program whose icon stands for it (null
/// keeps <paramref name="Glyph"/>).
/// </summary>
public sealed record AppInfo(string Name, string Description, AppKind Kind, string Target, string? IconSource, string Glyph);
