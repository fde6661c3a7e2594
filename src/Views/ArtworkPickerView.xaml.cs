using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>The cover chooser: a tile per picture found, and a way back to the user's own image.</summary>
public sealed partial class ArtworkPickerView : UserControl
{
    public ArtworkPickerView() => InitializeComponent();
}
