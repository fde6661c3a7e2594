using System.Windows.Input;
using Melrizo.Core;

namespace Melrizo.ViewModels;

/// <summary>
/// A sidebar entry. Everything but IsSelected is fixed at construction. Command is optional:
/// without one, the entry reaches the section named in Target.
/// </summary>
public sealed class SideNavItem : ObservableObject
{
    private bool _isSelected;

    public SideNavItem(string key, string title, string glyph, string target, ICommand? command)
    {
        Key = key;
        Title = title;
        Glyph = glyph;
        Target = target;
        Command = command;
    }

    public string Key { get; }

    public string Title { get; }

    public string Glyph { get; }

    /// <summary>The section this entry opens.</summary>
    public string Target { get; }

    /// <summary>Set it to open a page of its own instead of reaching one section: Add a
    /// game, for instance.</summary>
    public ICommand? Command { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
