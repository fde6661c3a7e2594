using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>The form that adds a game by its file or edits one already in the library.</summary>
public sealed partial class AddEditGameView : UserControl
{
    public AddEditGameView() => InitializeComponent();
}
