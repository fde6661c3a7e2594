using System.Windows.Input;
using Melrizo.Core;

namespace Melrizo.ViewModels;

/// <summary>
/// A yes-or-no question. Either button closes the dialog before its action runs; B, Esc or a
/// replacing dialog only close it, so a stray B never runs OnCancel.
/// </summary>
public sealed class ConfirmViewModel : DialogViewModel
{
    public ConfirmViewModel(string title, string message, string confirmText, string cancelText,
                            Action onConfirm, bool destructive)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        CancelText = cancelText;
        IsDestructive = destructive;
        ConfirmCommand = new RelayCommand(() => { Close(); onConfirm(); });
        CancelCommand = new RelayCommand(() => { Close(); OnCancel?.Invoke(); });
    }

    public string Title { get; }
    public string Message { get; }
    public string ConfirmText { get; }
    public string CancelText { get; }
    /// <summary>The confirm button is styled as dangerous; focus starts on the cancel button.</summary>
    public bool IsDestructive { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>Runs when the cancel button itself is pressed.</summary>
    public Action? OnCancel { get; set; }
}
