using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>
/// Asked when Play is pressed on one game while another runs: only one game plays at a time, and
/// the running one is asked to close (so it can save) before the next starts. GameController does
/// the closing and the starting; this only asks.
/// </summary>
public sealed class SwitchGameViewModel : DialogViewModel
{
    public SwitchGameViewModel(GameViewModel running, GameViewModel next, GameController controller, GlyphSet glyphs)
    {
        Running = running;
        Next = next;
        YesGlyph = glyphs.Confirm;
        BackGlyph = glyphs.Back;
        // The dialog closes before the switch starts, so the controller's own dialogs and toasts follow it.
        CloseAndPlayCommand = new RelayCommand(() => { Close(); controller.CloseAndPlay(running, next); });
        KeepPlayingCommand = new RelayCommand(Close);
    }

    /// <summary>The game that runs now.</summary>
    public GameViewModel Running { get; }

    /// <summary>The game that was pressed, which the dialog rests on.</summary>
    public GameViewModel Next { get; }

    public string Heading => Loc.F("Close {0} first?", Running.Title);

    public string Message => Loc.F("{0} is still running. Melrizo will ask it to close so it can save, then start {1}.", Running.Title, Next.Title);

    public string CloseAndPlayText => Loc.T("Close and play");

    public string KeepPlayingText => Loc.T("Keep playing");

    /// <summary>The pad or key label beside "Close and play".</summary>
    public string YesGlyph { get; }

    /// <summary>The pad or key label beside "Keep playing".</summary>
    public string BackGlyph { get; }

    public ICommand CloseAndPlayCommand { get; }

    public ICommand KeepPlayingCommand { get; }

    public override bool AcceptsConfirmButton => true;

    public override void Accept() => CloseAndPlayCommand.Execute(null);
}
