using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>The Bluetooth quick panel: on and off, paired and nearby devices.</summary>
public sealed partial class BluetoothPanelView : UserControl
{
    public BluetoothPanelView() => InitializeComponent();
}
