/*
 * Contract a view model calls for toasts, dialogs, glyphs, controller state and showing or hiding
 * a launching game; four artwork update results follow it.
 */
using Melrizo.Services;

namespace Melrizo.ViewModels;

public interface IShell
{
    void ShowToast(string message);
    void ShowDialog(DialogViewModel dialog);
    GlyphSet Glyphs { get; }
    bool IsControllerConnected { get; }
    bool IsLaunching { get; }
    GameViewModel? LaunchingGame { get; }
    void ShowLaunching(GameViewModel game);
    void HideLaunching();
}

public enum ArtworkOutcome
{
    Updated,
    NotFound,
    NetworkError,
    Skipped,
}
