/*
 * Builds the privacy dialog from its markup and adds no behavior.
 */
using System.Windows.Controls;

namespace Melrizo.Views;

public partial class SaveSyncPrivacyDialogView : UserControl
{
    public SaveSyncPrivacyDialogView()
    {
        InitializeComponent();
    }
}
