/*
 * Hosts the PC pairing dialog and passes its focus handling to SaveSyncDialogFocus, keyed on Stage
 * and HasPeers.
 */
using System.Windows.Threading;
using Melrizo.ViewModels;

namespace Melrizo.Views;

public partial class PairPcDialogView : System.Windows.Controls.UserControl
{
    public PairPcDialogView()
    {
        InitializeComponent();
        SaveSyncDialogFocus.Attach(this, nameof(PairPcViewModel.Stage),
            nameof(PairPcViewModel.HasPeers));
    }
}
