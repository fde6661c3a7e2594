/*
 * Lets the user pick a game, an app, a cover image or a working folder through the Windows
 * dialogs, returning the chosen path or null on cancel. Each call builds a fresh modal dialog,
 * with nothing shared between calls.
 */
using Microsoft.Win32;

namespace Melrizo.Services;

public sealed class FileDialogService
{
    public string? PickExecutable()
    {
        // The whole filter string goes through Loc.T, so a translation must keep its
        // pipe-separated description|pattern pairs, or setting Filter throws.
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose the game"),
            Filter = Loc.T("Games, shortcuts and scripts (*.exe;*.lnk;*.url;*.bat;*.cmd)|*.exe;*.lnk;*.url;*.bat;*.cmd|All files (*.*)|*.*"),
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickApp()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose the app"),
            Filter = Loc.T("Programs, shortcuts and scripts (*.exe;*.lnk;*.bat;*.cmd)|*.exe;*.lnk;*.bat;*.cmd|All files (*.*)|*.*"),
            CheckFileExists = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose a cover image"),
            Filter = Loc.T("Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"),
            CheckFileExists = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.T("Choose the working folder")
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
