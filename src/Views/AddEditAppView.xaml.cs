using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>The form that adds an app (a program, shortcut or web address) or edits one.</summary>
public sealed partial class AddEditAppView : UserControl
{
    public AddEditAppView() => InitializeComponent();
}
