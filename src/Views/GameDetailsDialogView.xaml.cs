/*
 * Builds the control from its markup; InitializeComponent is its only behaviour.
 */
using System.Windows.Controls;

namespace Melrizo.Views
{
    public partial class GameDetailsDialogView : UserControl
    {
        public GameDetailsDialogView()
        {
            InitializeComponent();
        }
    }
}
