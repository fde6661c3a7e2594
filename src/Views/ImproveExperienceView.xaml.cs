/*
 * Loads the control's XAML layout through InitializeComponent and adds no further behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melrizo.Views
{
    public partial class ImproveExperienceView : UserControl
    {
        public ImproveExperienceView()
        {
            InitializeComponent();
        }
    }
}
