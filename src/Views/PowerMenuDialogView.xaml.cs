/*
 * Power menu dialog view whose code only loads its XAML content.
 */
namespace Melrizo.Views;

public partial class PowerMenuDialogView : System.Windows.Controls.UserControl
{
    public PowerMenuDialogView()
    {
        InitializeComponent();
    }
}
