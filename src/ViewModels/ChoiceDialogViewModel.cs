using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Melrizo.Core;

namespace Melrizo.ViewModels;

/// <summary>One labelled action inside a <see cref="ChoiceDialogViewModel"/>.</summary>
public sealed class ChoiceItem
{
    /// <param name="header">Optional caption shown with <paramref name="text"/>.</param>
    /// <param name="glyph">Optional leading mark for the item.</param>
    public ChoiceItem(string text, ICommand command, bool isSelected,
                      string header, string glyph)
    {
        Text = text;
        Command = command;
        IsSelected = isSelected;
        Header = header;
        Glyph = glyph;
    }

    public string Text { get; }
    public ICommand Command { get; }
    public bool IsSelected { get; }
    public string Header { get; }
    /// <summary>
    /// Null and empty headers both count as no header; Glyph follows the same rule.
    /// </summary>
    public bool HasHeader => !string.IsNullOrEmpty(Header);
    public string Glyph { get; }
    public bool HasGlyph => !string.IsNullOrEmpty(Glyph);
}

/// <summary>
/// A dialog asking the user to pick one of several options. Choosing an option closes
/// the dialog and runs it.
/// </summary>
public sealed class ChoiceDialogViewModel : DialogViewModel
{
    public ObservableCollection<ChoiceItem> Items { get; } = new();

    public ChoiceDialogViewModel(string heading, string message = null)
    {
        Heading = heading;
        // A null message is stored as empty, so HasMessage can read Length without a null test.
        Message = message ?? "";
        CancelCommand = new RelayCommand(() => Close());
    }

    public string Heading { get; }
    public string Message { get; }
    public bool HasMessage => Message.Length > 0;
    public ICommand CancelCommand { get; }

    public void Add(string text, Action action, bool selected = false,
                    string header = null, string glyph = null)
        => Items.Add(new ChoiceItem(text, new RelayCommand(() =>
        {
            // The dialog closes before the action runs, so it is already closed even if the action
            // throws or opens another dialog.
            Close();
            action();
        }), selected, header, glyph));
}
