/*
 * Code-behind for a user control whose only logic loads its XAML-declared content.
 */
namespace Melrizo.Views;

public partial class WifiPanelView : System.Windows.Controls.UserControl
{
    public WifiPanelView()
    {
        InitializeComponent();
    }
}
