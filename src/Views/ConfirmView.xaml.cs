using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>A yes-or-no question; when the answer is destructive, the cancel button comes first so focus starts on it.</summary>
public sealed partial class ConfirmView : UserControl
{
    public ConfirmView() => InitializeComponent();
}
