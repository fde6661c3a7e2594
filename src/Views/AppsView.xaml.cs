using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>The Apps page; AppsViewModel reaches it through its template in Themes/Pages.xaml.</summary>
public partial class AppsView : UserControl
{
    public AppsView() => InitializeComponent();
}
