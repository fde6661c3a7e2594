/*
 * Builds the dialog and puts focus back into it whenever IsBusy or HasError change.
 */
using System.Windows.Controls;

namespace Melrizo.Views;

public partial class SaveOfferDialogView : UserControl
{
    public SaveOfferDialogView()
    {
        InitializeComponent();
        SaveSyncDialogFocus.Attach(this, nameof(ViewModels.SaveOfferViewModel.IsBusy),
            nameof(ViewModels.SaveOfferViewModel.HasError));
    }
}
