namespace Melrizo.Services;

/// <summary>A named accent pair Settings offers in one press; Name is shown, already translated.</summary>
public sealed record ThemePreset(string Name, string Primary, string Secondary);
