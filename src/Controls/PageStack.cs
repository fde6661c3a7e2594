using System.Windows;
using System.Windows.Controls;

namespace Melrizo.Controls;

/// <summary>
/// Hosts the current page through its DataTemplate and keeps the views of the pages that
/// <see cref="KeepPage"/> names alive, out of the tree, while another page shows, so returning to
/// one finds its pictures and scroll offset exactly as the player left them, while a kept page
/// unloads and stops reacting to what it no longer shows. Every other view is dropped when its
/// page leaves.
/// </summary>
public sealed class PageStack : Grid
{
    public static readonly DependencyProperty PageProperty =
        DependencyProperty.Register(nameof(Page), typeof(object), typeof(PageStack),
            new PropertyMetadata(null, (d, e) => ((PageStack)d).Show(e.OldValue, e.NewValue)));

    /// <summary>One host per page object: the Library and Favourites pages are two instances of
    /// one view model type, each with its own scroll offset.</summary>
    private readonly Dictionary<object, ContentControl> _views = new(ReferenceEqualityComparer.Instance);

    public object? Page
    {
        get => GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    /// <summary>Decides, when a page leaves, whether its view is kept for the way back.</summary>
    public Func<object, bool>? KeepPage { get; set; }

    /// <summary>Picks the theme's template for the pages whose layout follows the theme (the home
    /// page, the Vault's favourites); a null pick falls back to the implicit DataTemplate.</summary>
    public DataTemplateSelector? PageTemplateSelector { get; set; }

    /// <summary>Templates are chosen once, when a view is built, so after a theme change the views
    /// of the pages matching <paramref name="which"/> are dropped, and the current one is built
    /// again at once so it picks up the new theme's template.</summary>
    public void Rebuild(Func<object, bool> which)
    {
        foreach (var page in _views.Keys.Where(which).ToList())
        {
            Drop(page);
            if (ReferenceEquals(page, Page)) Host(page);
        }
    }

    private void Show(object? leaving, object? coming)
    {
        if (leaving != null && _views.TryGetValue(leaving, out var old))
        {
            if (KeepPage?.Invoke(leaving) == true) Children.Remove(old);
            else Drop(leaving);
        }
        if (coming == null) return;
        if (_views.TryGetValue(coming, out var kept)) Children.Add(kept);
        else Host(coming);
    }

    private void Host(object page)
    {
        // Not focusable itself, so focus moves straight into the page's own controls.
        var host = new ContentControl
        {
            Content = page,
            ContentTemplateSelector = PageTemplateSelector,
            Focusable = false,
            IsTabStop = false,
            // The page fills the stack rather than shrinking to its content.
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        _views[page] = host;
        Children.Add(host);
    }

    private void Drop(object page)
    {
        Children.Remove(_views[page]);
        _views.Remove(page);
    }
}
