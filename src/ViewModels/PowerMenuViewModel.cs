using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

// The power menu a gamepad brings up: sleep, restart, shut down, exit Melrizo, and
// minimize to the tray when that is available.
public sealed class PowerMenuViewModel : DialogViewModel
{
    // minimizeToTray is handed over only when the tray icon is actually on, so the row appears
    // and disappears with the setting instead of being there doing nothing.
    public PowerMenuViewModel(GameController controller, Action exitMelrizo, Action? minimizeToTray = null)
    {
        // The tray row's visibility follows from whether an action was handed in.
        HasTray            = minimizeToTray is not null;
        // Without a tray action the command does nothing, not even closing the menu; HasTray keeps
        // the row hidden in that case.
        MinimizeToTrayCommand = minimizeToTray is null ? new RelayCommand(() => { }) : Run(minimizeToTray);
        SleepCommand   = Run(controller.Sleep);
        RestartCommand = Run(() => controller.ConfirmRestartOrShutdown(restart: true));
        ShutDownCommand= Run(() => controller.ConfirmRestartOrShutdown(restart: false));
        ExitCommand    = Run(exitMelrizo);
        CancelCommand  = new RelayCommand(() => Close());
    }

    public ICommand SleepCommand    { get; }
    public ICommand RestartCommand  { get; }
    public ICommand ShutDownCommand { get; }
    public ICommand ExitCommand     { get; }
    public ICommand CancelCommand   { get; }
    public ICommand MinimizeToTrayCommand { get; }

    // Whether the menu offers the tray row.
    public bool HasTray { get; }

    // Close the menu, then start whatever it asked for.
    private RelayCommand Run(Action action) => new(() =>
    {
        // The menu closes before the action starts, so it is already gone when a confirmation
        // opens or Melrizo exits.
        Close();
        action();
    });
}
