using System.Windows;
using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>
/// The stats dialog body.
/// </summary>
public partial class StatsDialogView : UserControl
{
    public StatsDialogView()
    {
        // The view holds no logic here; this only loads its markup.
        InitializeComponent();
    }
}
