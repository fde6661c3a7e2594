using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>The Device page; DeviceViewModel reaches it through its template in Themes/Pages.xaml.</summary>
public partial class DeviceView : UserControl
{
    public DeviceView() => InitializeComponent();
}
