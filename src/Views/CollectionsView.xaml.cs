using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>Ticks that file the game in collections at once, and a field that makes a new one.</summary>
public sealed partial class CollectionsView : UserControl
{
    public CollectionsView() => InitializeComponent();
}
