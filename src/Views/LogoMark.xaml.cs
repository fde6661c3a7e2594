/*
 * A user control whose only code loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Melrizo.Views;

public partial class LogoMark : UserControl
{
    public LogoMark()
    {
        InitializeComponent();
    }
}
