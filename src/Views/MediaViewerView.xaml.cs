using System.Windows;
using System.Windows.Controls;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// The screenshot and trailer viewer. Paging is a method of the view model, not a command, so a
/// tile's click calls it here.
/// </summary>
public sealed partial class MediaViewerView : UserControl
{
    public MediaViewerView() => InitializeComponent();

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MediaViewerViewModel viewer && sender is FrameworkElement { DataContext: MediaTileViewModel tile })
            viewer.Show(tile);
    }
}
