using System.Windows.Input;
using System.Windows.Media;
using Melrizo.Core;

namespace Melrizo.ViewModels;

/// <summary>One system available under the selected emulator.</summary>
public sealed class PlatformChoice : ObservableObject
{
    private bool _isSelected;

    public PlatformChoice(string value, string label, ImageSource? logo, Action<string> choose)
    {
        Value = value;
        Label = label;
        Logo = logo;
        // Choosing passes the captured value to choose and does not set IsSelected itself.
        ChooseCommand = new RelayCommand(() => choose(value));
    }

    public string Value { get; }

    public string Label { get; }

    /// <summary>The system's logo, or <see langword="null"/> when there is none for this system.</summary>
    public ImageSource? Logo { get; }

    /// <summary>Whether the system has a logo, that card text is hidden (the image replaces the text).</summary>
    public bool HasLogo => Logo is not null;

    /// <summary>
    /// Set from outside: nothing in this class changes it, ChooseCommand included.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public ICommand ChooseCommand { get; }
}
