using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melrizo.Services;

namespace Melrizo.Views
{
    /// <summary>
    /// Keyboard focus tracking for HomeView.
    /// </summary>
    public partial class HomeView
    {
        /// <summary>
        /// Registered in the constructor. It runs only for focus moves that OnPreviewGotFocus did
        /// not cancel, so redirected moves center the tile they were redirected to.
        /// </summary>
        private void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // A tile gaining keyboard focus becomes the centered one.
            if (e.NewFocus is Button b && IsTile(b))
                SetCurrent(b, animate: true);
        }
    }
}
