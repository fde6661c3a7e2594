using System.Windows;
using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>
/// The vault intro page.
/// </summary>
public partial class VaultIntroView : UserControl
{
    public VaultIntroView()
    {
        // The view holds no logic here; this only loads its markup.
        InitializeComponent();
    }
}
