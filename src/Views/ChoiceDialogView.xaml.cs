using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>A short list of options, each one a button; the chosen option carries a check mark.</summary>
public sealed partial class ChoiceDialogView : UserControl
{
    public ChoiceDialogView() => InitializeComponent();
}
