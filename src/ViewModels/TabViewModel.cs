using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>
/// A tab. Only the "home" key is renamed in Ps5Title; every other tab keeps its Title there. Only
/// IsSelected changes after construction.
/// </summary>
public sealed class TabViewModel : ObservableObject
{
    public TabViewModel(string key, string title, object page)
    {
        Key = key;
        Title = title;
        Page = page;
    }

    public string Key { get; }

    public string Title { get; }

    /// <summary>The name when the tabs go away and a game is focused (the way PS5 puts
    /// "Games" there instead of Library).</summary>
    public string Ps5Title => Key == "home" ? Loc.T("Games") : Title;
    public object Page { get; }

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
