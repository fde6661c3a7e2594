namespace Melrizo.Services;

/// <summary>
/// The two size settings as factors (100 % is 1.0): Interface scales the whole window on top of
/// the fit to the screen, Covers the covers on Home. The views read them when Changed fires.
/// </summary>
public static class UiSizing
{
    /// <summary>Raised only when a factor really changes.</summary>
    public static event Action? Changed;

    public static double Interface { get; private set; } = 1.0;
    public static double Covers { get; private set; } = 1.0;

    /// <summary>In rising order, which Next relies on.</summary>
    public static IReadOnlyList<int> InterfaceChoices { get; } = [90, 100, 115, 130, 150];
    public static IReadOnlyList<int> CoverChoices { get; } = [80, 100, 120, 140, 160];

    public static void Set(int uiScalePercent, int coverScalePercent)
    {
        double ui = uiScalePercent / 100.0, covers = coverScalePercent / 100.0;
        if (ui == Interface && covers == Covers) return;
        Interface = ui;
        Covers = covers;
        Changed?.Invoke();
    }

    /// <summary>
    /// The next larger choice, wrapping from the largest to the smallest. A value that is no
    /// choice (an edited file, an older build's steps) lands on the next larger one.
    /// </summary>
    public static int Next(IReadOnlyList<int> choices, int current) =>
        choices.FirstOrDefault(c => c > current, choices[0]);

    /// <summary>English names, translated by the caller; a value that is no choice reads as its percentage.</summary>
    public static string InterfaceName(int percent) => NameOf(InterfaceChoices, percent, ["Small", "Normal", "Large", "Larger", "Largest"]);

    public static string CoverName(int percent) => NameOf(CoverChoices, percent, ["Small", "Normal", "Large", "Extra large", "Huge"]);

    private static string NameOf(IReadOnlyList<int> choices, int percent, string[] names)
    {
        int index = choices.ToList().IndexOf(percent);
        return index >= 0 ? names[index] : $"{percent} %";
    }
}
