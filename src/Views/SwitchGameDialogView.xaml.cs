using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>
/// The switch game dialog.
/// </summary>
public partial class SwitchGameDialogView : UserControl
{
    public SwitchGameDialogView()
    {
        // The view holds no logic here; this only loads its markup.
        InitializeComponent();
    }
}
