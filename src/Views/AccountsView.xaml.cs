using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// The store accounts sheet. The setup wizard shows the same view on its store pages, where the
/// wizard's own heading and buttons lead: there each page shows only its store, and Close is
/// hidden, since closing this part alone would only stop its status lines from updating.
/// </summary>
public sealed partial class AccountsView : UserControl
{
    public AccountsView()
    {
        InitializeComponent();
        Loaded += (_, _) => FitIntoSetup();
    }

    private void FitIntoSetup()
    {
        for (var d = VisualTreeHelper.GetParent(this); d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is not FrameworkElement { DataContext: SetupViewModel setup }) continue;
            Card.Style = null;
            Card.ClearValue(WidthProperty);
            Card.ClearValue(MaxWidthProperty);
            Heading.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
            ShowOn(SteamSection, nameof(SetupViewModel.IsSteam), setup);
            ShowOn(EpicSection, nameof(SetupViewModel.IsEpic), setup);
            ShowOn(GogSection, nameof(SetupViewModel.IsGog), setup);
            return;
        }
    }

    private static void ShowOn(UIElement section, string page, SetupViewModel setup) =>
        BindingOperations.SetBinding(section, VisibilityProperty,
            new Binding(page) { Source = setup, Converter = new BooleanToVisibilityConverter() });
}
