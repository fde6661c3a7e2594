/*
 * Draws a full-screen menu: a horizontal row of category icons slides so the current category sits
 * at AnchorX, and that category's items are stacked vertically in a separate layer under it.
 * BuildCategories turns the home and main view models into six categories in a fixed order, each
 * keeping its own Selected index. Render then keeps only the items within WindowSize of that index
 * as ItemVisual elements in _items, creating, moving or removing them as needed. Keys, the wheel
 * and mouse clicks change _current or Selected and call Render, and NotifySelection passes the
 * selected game to the main view model. Any list change event rebuilds the categories, discards
 * every item visual and renders again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// Interface a categories horizontales, en plein ecran : aucun cadre, juste les
/// icones flottant dans le noir. La categorie courante est placee a 25% de la
/// largeur ; ses items s'empilent verticalement en dessous, en vignettes 16:9.
/// Le sous-titre n'apparait que sur l'item selectionne.
///
/// Memoire : seules les cases DEJA affichees + les voisines immediates (window
/// d'environ 13 items) sont maintenues dans le canvas. Quand l'utilisateur
/// va plus loin, les cases anciennes sont retirees et leur image liberee
/// (ReleaseCover), pour qu'une bibliotheque de 250 jeux ne produise pas
/// 250 cases avec 250 images.
/// </summary>
public sealed class XmbView : UserControl, IDirectionalNavigation
{
    /// <summary>
    /// Horizontal distance between category centres; it is also the smallest possible AnchorX and
    /// the upward jump from the category row to the first item above the selection in TargetY.
    /// </summary>
    private const double CategorySpacing = 150;
    /// <summary>
    /// Vertical pitch between neighbouring items in TargetY.
    /// </summary>
    private const double ItemStep = 86;
    /// <summary>
    /// Cover width; Render places every item root at AnchorX - 64, half this width, so covers are
    /// centred on the anchor.
    /// </summary>
    private const double IconWidth = 128;
    private const double IconHeight = 72;
    /// <summary>
    /// Items kept on each side of the selection: with 6, at most 13 visuals exist at once (6 above,
    /// the selected one, 6 below).
    /// </summary>
    private const int WindowSize = 6;

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private static readonly Brush ShadowBrush = CreateShadowBrush();
    private static readonly Brush SubtitleBrush = CreateFrozen(Color.FromArgb(224, 255, 255, 255));

    /// <summary>
    /// Root content, clipped so rows shifted past the edges are not drawn outside the control.
    /// </summary>
    private readonly Canvas _canvas;
    /// <summary>
    /// Holds one stack per category; _rowShift slides the whole row so the current category lands
    /// at AnchorX.
    /// </summary>
    private readonly Canvas _row;
    private readonly TranslateTransform _rowShift;
    /// <summary>
    /// Holds the item roots; _layerShift is used only for the sideways slide when the category
    /// changes.
    /// </summary>
    private readonly Canvas _itemsLayer;
    private readonly TranslateTransform _layerShift;

    private readonly List<Category> _categories = [];
    /// <summary>
    /// Parallel to _categories by index (icon stack, label, scale); it is filled from _categories
    /// in BuildCategoryVisuals.
    /// </summary>
    private readonly List<(FrameworkElement Icon, FrameworkElement Label, ScaleTransform Scale)> _categoryVisuals = [];
    /// <summary>
    /// Keyed by Item reference, because Item does not override equality. Since every build creates
    /// new Item objects, visuals from an earlier build can never be matched again.
    /// </summary>
    private readonly Dictionary<Item, ItemVisual> _items = [];

    /// <summary>
    /// Index into _categories, whose order is fixed in BuildCategories: 2 is the installed-games
    /// category.
    /// </summary>
    private int _current = 2;     // on demarre sur les jeux installes
    private HomeViewModel? _home;
    private MainViewModel? _main;

    public XmbView()
    {
        // _row is added before _itemsLayer, so items draw over the category icons where they
        // overlap.
        _canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
        _row = new Canvas();
        _rowShift = new TranslateTransform();
        _itemsLayer = new Canvas();
        _layerShift = new TranslateTransform();

        // Focusable so keyboard and controller navigation reach this control, with no focus
        // rectangle drawn around the whole view.
        Focusable = true;
        IsTabStop = true;
        FocusVisualStyle = null;
        Content = _canvas;

        _row.RenderTransform = _rowShift;
        _canvas.Children.Add(_row);
        _itemsLayer.RenderTransform = _layerShift;
        _canvas.Children.Add(_itemsLayer);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // AnchorX and RowY depend on the actual size, so both rows are placed again without
        // animation on every resize.
        SizeChanged += (_, _) =>
        {
            PlaceCategories(animate: false);
            Render(animate: false);
        };
    }

    public GameViewModel? CurrentGame => CurrentItem?.Game;

    /// <summary>
    /// Null before the first build or for an empty category; the index is clamped in case Selected
    /// lies outside the list.
    /// </summary>
    private Item? CurrentItem =>
        _current < _categories.Count && _categories[_current].Items.Count > 0
            ? _categories[_current].Items[Math.Clamp(_categories[_current].Selected, 0, _categories[_current].Items.Count - 1)]
            : null;

    /// <summary>
    /// A quarter of the width, never less than 150. For example, a width of 1280 gives 320 and a
    /// width of 400 gives 150.
    /// </summary>
    private double AnchorX => Math.Max(CategorySpacing, ActualWidth * 0.25);
    /// <summary>
    /// 24% of the height, at least 90. For example, a height of 800 gives 192.
    /// </summary>
    private double RowY => Math.Max(90, ActualHeight * 0.24);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The home model comes from this control's DataContext and the main model from its
        // window's DataContext; either may be null, and the code below checks for that.
        _home = DataContext as HomeViewModel;
        _main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (_home is not null)
        {
            _home.ListsChanged += OnListsChanged;
        }
        if (_main is not null)
        {
            _main.Apps.AppsChanged += OnListsChanged;
            _main.DeviceTabChanged += OnListsChanged;
            _main.Apps.LoadAsync();
        }
        // Queued at Input priority, so it runs after higher-priority dispatcher work such as
        // layout. It takes focus only if the view is still visible and no visible element already
        // holds keyboard focus.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                if (!IsVisible)
                {
                    return;
                }
                if (Keyboard.FocusedElement is not UIElement focused || !focused.IsVisible)
                {
                    Focus();
                }
            }));
        // The categories must exist before indexes 2 (installed) and 4 (library) are read below;
        // BuildCategories always produces six.
        BuildCategories();
        // Aucun jeu installe mais une bibliotheque non vide : on ouvre la Bibliotheque.
        if (_categories[2].Items.All(i => i.Game is null) &&
            _categories[4].Items.Any(i => i.Game is not null))
        {
            _current = 4;
        }
        // The order matters: PlaceCategories reads _categoryVisuals, and Render needs the
        // categories and a non-zero ActualWidth, otherwise it returns early and waits for
        // SizeChanged.
        BuildCategoryVisuals();
        PlaceCategories(animate: false);
        Render(animate: false);
        // Reports the starting game, if the first selection is one, to the main model.
        NotifySelection();
    }

    /// <summary>
    /// Unsubscribes from both view models so they no longer call into this control. Item visuals
    /// are then dropped without releasing covers.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_home is not null)
        {
            _home.ListsChanged -= OnListsChanged;
        }
        if (_main is not null)
        {
            _main.Apps.AppsChanged -= OnListsChanged;
            _main.DeviceTabChanged -= OnListsChanged;
        }
        ClearItems(releaseCovers: false);
    }

    /// <summary>
    /// Rebuilds with the current game kept selected. Old visuals are keyed by the old Item objects
    /// and cannot be reused, so they are all cleared, with covers released, and rendered again. The
    /// category icon row is not rebuilt here.
    /// </summary>
    private void OnListsChanged(object? sender, EventArgs e)
    {
        BuildCategories(CurrentGame);
        ClearItems();
        Render(animate: false);
    }

    /// <summary>
    /// keepSelected: when given, the current category's Selected follows that game to its new
    /// index, if it is still listed.
    /// </summary>
    private void BuildCategories(GameViewModel? keepSelected = null)
    {
        // On se souvient de ou chaque ligne est, pour ne pas la remettre en
        // haut a chaque rafraichissement.
        var positions = _categories.Select(c => c.Selected).ToList();
        // The saved positions are read back by index, so they land on the right categories only
        // because the categories are always added in the same order below.
        _categories.Clear();

        var settings = new Category(Loc.T("Settings"), "\uE713");

        var settingsItems = settings.Items;
        settingsItems.Add(new Item(Loc.T("Settings"), Loc.T("All of Melrizo’s settings"), "\uE713", null,
            () => _main?.SelectTab("settings")));
        // The device entry exists only while the main model reports a device tab; DeviceTabChanged
        // is subscribed to OnListsChanged, so it appears or disappears on the next rebuild.
        if (_main?.HasDeviceTab == true)
        {
            settingsItems.Add(new Item(Loc.T("Device"), Loc.T("Battery, memory and storage of your ROG Xbox Ally X"), "\uE7FC", null,
                () => _main?.SelectTab("device")));
        }
        // The label includes the current theme name, so it refreshes when Activate rebuilds the
        // lists after the theme changes.
        settingsItems.Add(new Item(Loc.F("Theme: {0}", UiThemes.DisplayName(UiThemes.Current)),
            Loc.T("Switch between Melrizo, Lumen, Waves, Xbox Ally, Nebula, Hybrid, Modern and Vault Collection"), "\uE790", null,
            () => _main?.Settings.CycleTheme()));
        // Falls back to a generic label when there is no main model.
        settingsItems.Add(new Item(_main?.Settings.BackgroundModeText ?? Loc.T("Background"), Loc.T("Each theme has its own backgrounds"), "\uE91B", null,
            () => _main?.Settings.CycleBackgroundCommand.Execute(null)));
        settingsItems.Add(new Item(Loc.T("Accounts"), Loc.T("Link Steam and Epic to see every game you own"), "\uE77B", null,
            () => _main?.Controller.ShowAccounts()));
        settingsItems.Add(new Item(Loc.T("Setup assistant"), Loc.T("Connect your accounts and choose your theme, step by step"), "", null,
            () => _main?.Controller.ShowSetup()));
        settingsItems.Add(new Item(Loc.T("Scan for games"), Loc.T("Look for newly installed games"), "\uE72C", null,
            () => _home?.ScanCommand.Execute(null)));
        settingsItems.Add(new Item(Loc.T("Add a game"), Loc.T("Add any game by its .exe or shortcut"), "\uE710", null,
            () => _home?.AddGameCommand.Execute(null)));
        settingsItems.Add(new Item(Loc.T("Fullscreen"), Loc.T("Turn fullscreen on or off"), "\uE740", null,
            () => _main?.Settings.ToggleFullscreenCommand.Execute(null)));
        settingsItems.Add(new Item(Loc.T("Your stats"), Loc.T("Play time and your library in numbers"), "\uE9D2", null,
            () => _main?.Controller.ShowStats()));
        settingsItems.Add(new Item(Loc.T("Power"), Loc.T("Sleep, restart, shut down or close Melrizo"), "\uE7E8", null,
            () => _main?.Controller.ShowPowerMenu()));

        var recent = new Category(Loc.T("Recent"), "\uE81C");
        var installed = new Category(Loc.T("Game"), "\uE7FC");
        var favorites = new Category(Loc.T("Favorites"), "\uE734");
        var library = new Category(Loc.T("Library"), "\uE8F1");
        var libraryItems = library.Items;
        libraryItems.Add(new Item(Loc.T("Open Library"), Loc.T("Search, sort and filter every game"), "\uE8F1", null,
            () => _main?.SelectTab("library")));
        // With no home model, the game categories get only the placeholder below, and the library
        // keeps only its opener.
        if (_home is not null)
        {
            foreach (var game in _home.Recent)
            {
                recent.Items.Add(GameItem(game));
            }
            foreach (var game in _home.AllInstalled())
            {
                installed.Items.Add(GameItem(game));
            }
            foreach (var game in _home.AllFavorites())
            {
                favorites.Items.Add(GameItem(game));
            }
            foreach (var game in _home.AllGames())
            {
                libraryItems.Add(GameItem(game));
            }
        }

        // Une ligne vide garde une case d'explication, pour ne jamais rester sans item.
        foreach (var category in new[] { recent, installed, favorites })
        {
            // Library and Apps are not in this loop because they always start with at least one
            // action item.
            if (category.Items.Count == 0)
            {
                category.Items.Add(new Item(Loc.T("Nothing here yet"), Loc.T("Games appear here once Melrizo finds them"), "\uE946", null, null));
            }
        }
        // The Favorites opener is added only after real games, so a row that has only the
        // placeholder stays at a single item.
        if (favorites.Items.Any(item => item.Game is not null))
        {
            favorites.Items.Add(new Item(Loc.T("Open Favorites"), Loc.T("Search, sort and filter your favorite games"), "", null,
                () => _main?.SelectTab("favorites")));
        }

        var app = new Category(Loc.T("Apps"), "\uE71D");
        var appItems = app.Items;
        appItems.Add(new Item(Loc.T("Open Apps"), Loc.T("Your game stores, your web browser and the apps you add"), "\uE71D", null,
            () => _main?.SelectTab("apps")));
        appItems.Add(new Item(Loc.T("Add an app"), Loc.T("Add a program, a shortcut or a web address"), "\uE710", null,
            () => _main?.Apps.AddAppCommand.Execute(null)));
        if (_main is not null)
        {
            foreach (var tile in _main.Apps.Apps)
            {
                // Each app tile becomes an action item; each lambda captures the tile from its own
                // iteration.
                appItems.Add(new Item(tile.Name, tile.Description, tile.Glyph, null, () => tile.OpenCommand.Execute(null)));
            }
        }

        // The fixed order gives 0 Settings, 1 Recent, 2 Installed, 3 Favorites, 4 Library, 5 Apps,
        // which OnLoaded and _current rely on.
        _categories.AddRange([settings, recent, installed, favorites, library, app]);
        for (var i = 0; i < _categories.Count; i++)
        {
            var c = _categories[i];
            // On the first build, positions is empty, so every row starts at its first item.
            var saved = i < positions.Count ? positions[i] : 0;
            if (keepSelected is not null && i == _current)
            {
                // ReferenceEquals requires the same view model instance. If the game is no longer
                // in the row, the saved position is kept.
                var found = c.Items.FindIndex(x => ReferenceEquals(x.Game, keepSelected));
                if (found >= 0)
                {
                    saved = found;
                }
            }
            // Clamping keeps Selected valid when a row has shrunk. For example, a saved 9 in a row
            // now holding 5 items gives 4. Every row has at least one item, so the upper bound is
            // never below 0.
            c.Selected = Math.Clamp(saved, 0, c.Items.Count - 1);
        }
    }

    // Un jeu installe montre sa derniere partie ; sinon son etat.
    private static Item GameItem(GameViewModel game) =>
        new(game.Title, game.IsInstalled ? game.LastPlayedText : game.StatusText, "", game, null);

    // ============================================================
    //  Cases categories (onglets)
    // ============================================================

    private void BuildCategoryVisuals()
    {
        // Both lists are cleared together so that _categoryVisuals[i] keeps matching
        // _categories[i].
        _row.Children.Clear();
        _categoryVisuals.Clear();
        for (var index = 0; index < _categories.Count; index++)
        {
            // A per-iteration copy, so each click handler selects its own category and not the
            // final loop value.
            var captured = index;

            var icon = Shadowed(new TextBlock
            {
                Text = _categories[index].Glyph,
                FontFamily = IconFont,
                FontSize = 44,
                Foreground = Brushes.White,
            });
            icon.HorizontalAlignment = HorizontalAlignment.Center;

            var label = Shadowed(new TextBlock
            {
                Text = _categories[index].Name,
                FontSize = 16,
                Foreground = Brushes.White,
            });
            label.Margin = new Thickness(0, 8, 0, 0);
            label.HorizontalAlignment = HorizontalAlignment.Center;

            var scale = new ScaleTransform(1, 1);
            // A transparent background makes the whole 140-wide area clickable, not just the glyph
            // pixels. An origin of (0.5, 0.3) makes the enlarged state grow around the icon.
            var stack = new StackPanel
            {
                Width = 140,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                RenderTransform = scale,
                RenderTransformOrigin = new Point(0.5, 0.3),
            };
            stack.Children.Add(icon);
            stack.Children.Add(label);
            stack.MouseLeftButtonUp += (_, args) =>
            {
                Focus();
                SelectCategory(captured);
                args.Handled = true;
            };
            // Width 140 and left index*150 - 70 centre each stack on index*CategorySpacing. For
            // example, index 2 gives left 230 and centre 300.
            Canvas.SetLeft(stack, index * CategorySpacing - 70);
            _row.Children.Add(stack);
            _categoryVisuals.Add((stack, label, scale));
        }
    }

    private void PlaceCategories(bool animate)
    {
        // Places the row 34 px above RowY, then shifts it so the current category's centre lands
        // on AnchorX. For example, AnchorX 320 and _current 2 give a shift of 20, moving centre
        // 300 to 320. Animate with animate false passes a duration of 0.
        Canvas.SetTop(_row, RowY - 34);
        Animate(_rowShift, TranslateTransform.XProperty, AnchorX - _current * CategorySpacing, animate);
        for (var i = 0; i < _categoryVisuals.Count; i++)
        {
            var (icon, label, scale) = _categoryVisuals[i];
            var selected = i == _current;
            // Only the current category shows its label, full-opacity icon and 1.12 scale; the
            // others fade to 0.6 and hide their labels.
            Animate(icon, UIElement.OpacityProperty, selected ? 1.0 : 0.6, animate);
            Animate(label, UIElement.OpacityProperty, selected ? 1.0 : 0.0, animate);
            Animate(scale, ScaleTransform.ScaleXProperty, selected ? 1.12 : 1.0, animate);
            Animate(scale, ScaleTransform.ScaleYProperty, selected ? 1.12 : 1.0, animate);
        }
    }

    private void SelectCategory(int index)
    {
        // Moving Left from 0 or Right from the last index does nothing.
        if (index < 0 || index >= _categories.Count || index == _current)
        {
            return;
        }
        // direction pour la slide-anim : si l'on va a droite, les items
        // entrent depuis la droite ; sinon depuis la gauche.
        var direction = Math.Sign(index - _current);
        _current = index;
        PlaceCategories(animate: true);
        // The existing visuals belong to the previous category, so they are all removed; covers
        // are not released here.
        ClearItems(releaseCovers: false);
        // The new row is built directly at its final positions; the motion comes from animating
        // the whole layer below.
        Render(animate: false);

        // La nouvelle rangee entre de côté dans le sens du clic : elle apparait
        // en fondu et glisse en place.
        if (Motion.Enabled)
        {
            Motion.Animate(_itemsLayer, UIElement.OpacityProperty, 1.0, Motion.Profile.FocusMs, from: 0.0);
            // For example, moving right gives direction 1, so the layer starts 40 px to the right,
            // then slides to 0 while fading in.
            Motion.Animate(_layerShift, TranslateTransform.XProperty, 0.0, Motion.Profile.FocusMs, from: 40.0 * direction);
        }
        // Reports the new category's selected game, if it is one.
        NotifySelection();
    }

    // ============================================================
    //  Cases items + windowing
    // ============================================================

    private double TargetY(int offset)
    {
        // Les onglets sont de grandes icones au-dessus des items.
        if (offset < 0)
        {
            // An item above the selection sits above the category row, one ItemStep per step.
            // Below the row, the selection is at RowY + 90 and each later item is one ItemStep
            // lower plus a 26 px gap. For example, with RowY 192: offset -1 gives 42, -2 gives -44
            // (above the top edge), 0 gives 282 and 1 gives 394.
            return RowY - CategorySpacing + (offset + 1) * ItemStep;
        }
        // Un petit espace apres l'item du milieu, juste sous l'onglet central.
        return RowY + 90 + offset * ItemStep + (offset > 0 ? 26 : 0);
    }

    /// <summary>
    /// Brings _items in line with the window around Selected: removes visuals outside it, creates
    /// missing ones, then sets each one's position, opacity, scale and subtitle. entering makes new
    /// visuals fade in and slide from the given direction.
    /// </summary>
    private void Render(bool animate, bool entering = false, int direction = 1)
    {
        // Returns before the first layout, when ActualWidth is 0; SizeChanged calls Render again
        // once there is a size.
        if (_current >= _categories.Count || ActualWidth <= 0)
        {
            return;
        }
        var category = _categories[_current];
        var selected = category.Selected;

        // Fenetre : 6 au-dessus, 6 en dessous.
        var first = Math.Max(0, selected - WindowSize);
        // For example, Selected 3 in 20 items keeps 0 to 9, and Selected 15 keeps 9 to 19.
        var last = Math.Min(category.Items.Count - 1, selected + WindowSize);

        var wanted = new HashSet<Item>();
        for (var i = first; i <= last; i++)
        {
            wanted.Add(category.Items[i]);
        }

        // ToList takes a snapshot of the keys, because RemoveItem changes _items during the loop.
        foreach (var existing in _items.Keys.Where(k => !wanted.Contains(k)).ToList())
        {
            RemoveItem(existing);
        }

        for (var i = first; i <= last; i++)
        {
            var item = category.Items[i];
            var isNew = !_items.TryGetValue(item, out var visual);
            if (visual is null)
            {
                visual = CreateVisual(item);
                _items[item] = visual;
            }

            var offset = i - selected;
            var isSelected = offset == 0;
            var targetY = TargetY(offset);

            // Every item shares one left edge, so all covers are centred under the current
            // category.
            Canvas.SetLeft(visual.Root, AnchorX - 64);
            visual.Subtitle.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            if (visual.Gray is not null && item.Game is not null)
            {
                // Grisee hors selection pour les non-installes ; en cours de
                // telechargement, la grisee apparait progressivement en masque.
                visual.Gray.Visibility = (!item.Game.IsInstalled && (!isSelected || item.Game.IsDownloading))
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            // The selected item is opaque and full size; the others are at 0.6 opacity and 0.82
            // scale.
            var targetOpacity = isSelected ? 1.0 : 0.6;
            var targetScale = isSelected ? 1.0 : 0.82;

            if (isNew)
            {
                // A new visual is placed directly at its Y, so it does not slide in from the top
                // of the layer.
                visual.Shift.Y = targetY;
                visual.Scale.ScaleX = visual.Scale.ScaleY = targetScale;
                if (entering && Motion.Enabled)
                {
                    // Les cases neuves entrent dans le sens de navigation.
                    visual.Root.Opacity = 0;
                    Animate(visual.Root, UIElement.OpacityProperty, targetOpacity, animate: true);
                    visual.Shift.X = 40.0 * direction;
                    Animate(visual.Shift, TranslateTransform.XProperty, 0, animate: true);
                }
                else if (animate && Motion.Enabled)
                {
                    // Les cases neuves arrivent du fond : elles partent transparentes
                    // et remontent, pour que le changement de rangee se voie sans
                    // faire clignoter le decor entier.
                    visual.Root.Opacity = 0;
                    Animate(visual.Root, UIElement.OpacityProperty, targetOpacity, animate: true);
                }
                else
                {
                    // Motion coupee : une case neuve apparait telle quelle, sans
                    // rester invisible en attendant une animation qui ne viendra pas.
                    visual.Root.Opacity = targetOpacity;
                }
            }
            else
            {
                // An existing visual moves from where it was, which gives the scrolling effect on
                // Up and Down.
                Animate(visual.Shift, TranslateTransform.YProperty, targetY, animate);
                Animate(visual.Root, UIElement.OpacityProperty, targetOpacity, animate);
                Animate(visual.Scale, ScaleTransform.ScaleXProperty, targetScale, animate);
                Animate(visual.Scale, ScaleTransform.ScaleYProperty, targetScale, animate);
            }
        }
    }

    /// <summary>
    /// Builds one horizontal stack of a 128x72 cover grid and a title/subtitle column. In the
    /// transform group, scale comes before the translate, so Shift moves by exact pixels whatever
    /// the scale. The returned brushes are bound to the game so that RemoveItem can clear those
    /// bindings.
    /// </summary>
    private ItemVisual CreateVisual(Item item)
    {
        var shift = new TranslateTransform();
        var scale = new ScaleTransform(1, 1);
        var transform = new TransformGroup();
        transform.Children.Add(scale);
        transform.Children.Add(shift);

        var cover = new Grid { Width = IconWidth, Height = IconHeight };
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            RenderTransform = transform,
            RenderTransformOrigin = new Point(0, 0.3),
        };

        Border? gray = null;
        var brushes = new List<ImageBrush>();
        var game = item.Game;
        if (game is not null)
        {
            // Fond, jaquette en couleur, jaquette grisee (masquee selon le
            // telechargement) puis un liseré clair.
            cover.Children.Add(new Border { CornerRadius = new CornerRadius(6), Background = game.CoverBrush });

            // UniformToFill fills the 16:9 cover; top alignment keeps the top of an image and
            // crops its bottom.
            var coloredBrush = new ImageBrush { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top };
            // A OneWay binding, not a copied value, so the brush follows the game's CoverImage
            // property.
            BindingOperations.SetBinding(coloredBrush, ImageBrush.ImageSourceProperty,
                new Binding(nameof(GameViewModel.CoverImage)) { Source = game, Mode = BindingMode.OneWay });
            cover.Children.Add(new Border { CornerRadius = new CornerRadius(6), Background = coloredBrush });
            brushes.Add(coloredBrush);

            var grayBrush = new ImageBrush { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top };
            BindingOperations.SetBinding(grayBrush, ImageBrush.ImageSourceProperty,
                new Binding(nameof(GameViewModel.CoverImageGray)) { Source = game, Mode = BindingMode.OneWay });
            // Starts collapsed; Render decides whether it shows. Its opacity mask follows
            // DownloadMask.
            gray = new Border { CornerRadius = new CornerRadius(6), Background = grayBrush, Visibility = Visibility.Collapsed };
            BindingOperations.SetBinding(gray, OpacityMaskProperty,
                new Binding(nameof(GameViewModel.DownloadMask)) { Source = game, Mode = BindingMode.OneWay });
            cover.Children.Add(gray);
            brushes.Add(grayBrush);

            cover.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            });
        }
        else
        {
            // Items without a game show their glyph in place of a cover.
            var placeholder = Shadowed(new TextBlock
            {
                Text = item.Glyph,
                FontFamily = IconFont,
                FontSize = 40,
                Foreground = Brushes.White,
            });
            placeholder.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            cover.Children.Add(placeholder);
        }

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0) };
        // The title is trimmed to the space right of the cover, at least 240 wide, computed when
        // the visual is created. For example, a width of 1280 with AnchorX 320 gives 800.
        info.Children.Add(Shadowed(new TextBlock
        {
            Text = item.Title,
            FontSize = 22,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = Math.Max(240, ActualWidth - AnchorX - 160),
        }));
        var subtitle = Shadowed(new TextBlock
        {
            Text = item.Subtitle,
            FontSize = 14,
            Foreground = SubtitleBrush,
        });
        subtitle.Margin = new Thickness(0, 4, 0, 0);
        // Hidden here; Render shows it only on the selected item.
        subtitle.Visibility = Visibility.Collapsed;
        info.Children.Add(subtitle);

        stack.Children.Add(cover);
        stack.Children.Add(info);
        stack.MouseLeftButtonUp += (_, args) =>
        {
            Focus();
            OnItemClicked(item);
            args.Handled = true;
        };

        // Top stays 0, because vertical placement is done entirely through Shift.Y.
        Canvas.SetTop(stack, 0);
        _itemsLayer.Children.Add(stack);

        var visual = new ItemVisual
        {
            Root = stack,
            Shift = shift,
            Scale = scale,
            Subtitle = subtitle,
            Gray = gray,
        };
        visual.Brushes.AddRange(brushes);
        return visual;
    }

    private void RemoveItem(Item item, bool releaseCover = true)
    {
        // Removing an item that has no visual does nothing.
        if (!_items.Remove(item, out var visual))
        {
            return;
        }
        foreach (var brush in visual.Brushes)
        {
            // Clears the bindings so the removed brushes no longer follow the game view model.
            BindingOperations.ClearAllBindings(brush);
        }
        _itemsLayer.Children.Remove(visual.Root);
        // La case quitte l'ecran : on libere la jaquette de ce jeu pour
        // economiser la memoire.
        if (releaseCover && IsLoaded && item.Game is { } game)
        {
            game.ReleaseCover();
            game.ClearCoverSuppression();
        }
    }

    private void ClearItems(bool releaseCovers = true)
    {
        // A snapshot, because RemoveItem changes the dictionary.
        foreach (var item in _items.Keys.ToList())
        {
            RemoveItem(item, releaseCovers);
        }
    }

    /// <summary>
    /// A click on the selected item activates it; a click on any other item only selects it. An
    /// index below 0 means the item is not in the current category, and the click is ignored.
    /// </summary>
    private void OnItemClicked(Item item)
    {
        var category = _categories[_current];
        var index = category.Items.IndexOf(item);
        if (index < 0)
        {
            return;
        }
        if (index == category.Selected)
        {
            Activate();
            return;
        }
        category.Selected = index;
        Render(animate: true);
        NotifySelection();
    }

    // ============================================================
    //  Navigation / activation
    // ============================================================

    private void NotifySelection()
    {
        // A non-game selection leaves the main model's selected game unchanged.
        if (CurrentGame is { } game)
        {
            _main?.SetSelectedGame(game);
        }
    }

    /// <summary>
    /// All four arrows return true even at an edge, so the key counts as handled; other directions
    /// return false. Up and Down stop at the ends instead of wrapping.
    /// </summary>
    public bool Navigate(FocusNavigationDirection direction)
    {
        if (_categories.Count == 0)
        {
            return false;
        }
        var category = _categories[_current];
        switch (direction)
        {
            case FocusNavigationDirection.Left:
                SelectCategory(_current - 1);
                return true;
            case FocusNavigationDirection.Right:
                SelectCategory(_current + 1);
                return true;
            case FocusNavigationDirection.Up:
                if (category.Selected > 0)
                {
                    category.Selected--;
                    Render(animate: true);
                    NotifySelection();
                }
                return true;
            case FocusNavigationDirection.Down:
                if (category.Selected < category.Items.Count - 1)
                {
                    category.Selected++;
                    Render(animate: true);
                    NotifySelection();
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns false only when there is no current item. Games open through the home model's
    /// OpenCommand; other items run their action, and a placeholder has none to run.
    /// </summary>
    public bool Activate()
    {
        var item = CurrentItem;
        if (item is null)
        {
            return false;
        }
        if (item.Game is not null)
        {
            _home?.OpenCommand.Execute(item.Game);
        }
        else
        {
            item.Run?.Invoke();
            // Les actions peuvent changer le catalogue (lancer un jeu, changer
            // de theme...) : on resynchronise quand meme.
            if (IsLoaded)
            {
                OnListsChanged(this, EventArgs.Empty);
            }
        }
        return true;
    }


    /// <summary>
    /// A positive delta moves up; each event moves exactly one item, whatever the size of the
    /// delta.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        Navigate(e.Delta > 0 ? FocusNavigationDirection.Up : FocusNavigationDirection.Down);
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Takes keyboard focus on any click inside the view, so navigation keys work afterwards.
        Focus();
        base.OnMouseLeftButtonDown(e);
    }

    // ============================================================
    //  Helpers
    // ============================================================

    private static void Animate(System.Windows.Media.Animation.IAnimatable target, DependencyProperty property, double to, bool animate) =>
        Motion.Animate(target, property, to, animate ? Motion.Profile.FocusMs : 0);

    /// <summary>
    /// Half-transparent black, used for the fake shadow behind text.
    /// </summary>
    private static Brush CreateShadowBrush() => CreateFrozen(Color.FromArgb(128, 0, 0, 0));

    /// <summary>
    /// Frozen brushes are read-only, which lets the static ones be shared by every element that
    /// uses them.
    /// </summary>
    private static Brush CreateFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Imitates a drop shadow: a copy of the text in the shadow brush, offset by (1, 1.5), sits
    /// under the original in a one-cell grid. The copy is taken at call time and ignores hit
    /// testing. Callers set alignment and margin on the returned grid.
    /// </summary>
    private static FrameworkElement Shadowed(TextBlock text)
    {
        var shadow = new TextBlock
        {
            Text = text.Text,
            FontFamily = text.FontFamily,
            FontSize = text.FontSize,
            FontWeight = text.FontWeight,
            TextTrimming = text.TextTrimming,
            MaxWidth = text.MaxWidth,
            Foreground = ShadowBrush,
            RenderTransform = new TranslateTransform(1, 1.5),
            IsHitTestVisible = false,
        };
        return new Grid { Children = { shadow, text } };
    }

    // ============================================================
    //  Types internes
    // ============================================================

    private sealed class Item
    {
        /// <summary>
        /// Immutable. Game is null for action and placeholder items, and Run is null for games and
        /// placeholders.
        /// </summary>
        public Item(string title, string subtitle, string glyph, GameViewModel? game, Action? run)
        {
            Title = title;
            Subtitle = subtitle;
            Glyph = glyph;
            Game = game;
            Run = run;
        }

        public string Title { get; }
        public string Subtitle { get; }
        public string Glyph { get; }
        public GameViewModel? Game { get; }
        public Action? Run { get; }
    }

    private sealed class Category
    {
        /// <summary>
        /// BuildCategories always keeps Selected within 0 to Items.Count - 1.
        /// </summary>
        public Category(string name, string glyph)
        {
            Name = name;
            Glyph = glyph;
        }

        public string Name { get; }
        public string Glyph { get; }
        public List<Item> Items { get; } = [];
        public int Selected { get; set; }
    }

    private sealed class ItemVisual
    {
        /// <summary>
        /// Gray is set only for game items; Brushes holds the bound brushes whose bindings
        /// RemoveItem clears.
        /// </summary>
        public required FrameworkElement Root { get; init; }
        public required TranslateTransform Shift { get; init; }
        public required ScaleTransform Scale { get; init; }
        public required FrameworkElement Subtitle { get; init; }
        public Border? Gray { get; init; }
        public List<ImageBrush> Brushes { get; } = [];
    }
}
