using System.Windows.Controls;

namespace Melrizo.Views
{
    /// <summary>
    /// Uses the shared save-sync dialog focus rules for its waiting, done and asking states.
    /// </summary>
    public partial class IncomingPairDialogView : UserControl
    {
        public IncomingPairDialogView()
        {
            InitializeComponent();
            // Called after InitializeComponent, so the rules attach to the fully built view.
            SaveSyncDialogFocus.Attach(this, "Waiting", "Done", "IsAsking");
        }
    }
}
