/*
 * Shows a game's launch splash and its tile media. VaultLaunchView lays out a fixed-size overlay
 * around a 3D viewport. Start builds a VaultConsoleScene and hooks CompositionTarget.Rendering,
 * and each frame feeds the scene a 0–1 progress value until the animation ends; Stop undoes all of
 * it. VaultLogos loads PNG assets from the application package and caches each result by path.
 * VaultMedia tears down and rebuilds its content whenever its properties, load state or visibility
 * change: PC profiles get a framed cover with an optional badge, and other profiles get an image
 * drawn by VaultTileArt.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Melrizo.Services;
using Melrizo.ViewModels;
using Loc = Melrizo.Services.Loc;

namespace Melrizo.Controls
{
    public sealed class VaultLaunchView : UserControl
    {
        /// <summary>
        /// Fixed at 760x350, so the aspect ratio given to FrameCamera is always about 2.17.
        /// </summary>
        private readonly Viewport3D _viewport;
        private readonly TextBlock _platform;
        private readonly TextBlock _title;
        /// <summary>
        /// Rendering time of the first frame in a run; null means the next Render call restarts the
        /// clock from zero.
        /// </summary>
        private TimeSpan? _firstFrame;
        private VaultConsoleScene? _scene;
        private GameViewModel? _game;
        private bool _rendering;
        /// <summary>
        /// Last 60 fps slot that was drawn; starting at -1 means slot 0 of a new run is never
        /// skipped.
        /// </summary>
        private long _lastFrameSlot = -1;
        private readonly Image _platformLogo;
        public VaultLaunchView()
        {
            _viewport = new Viewport3D { Height = 350, Width = 760, ClipToBounds = false };
            _platform = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(127, 174, 249)), TextAlignment = TextAlignment.Center };
            _title = new TextBlock { FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 760, Margin = new Thickness(12, 5, 12, 8) };
            _platformLogo = new Image { Width = 110, Height = 30, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 6) };
            IsHitTestVisible = false;
            _platform.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(_platformLogo);
            stack.Children.Add(_platform);
            stack.Children.Add(_viewport);
            stack.Children.Add(_title);
            stack.Children.Add(new TextBlock { Text = Loc.T("Starting…"), Foreground = new SolidColorBrush(Color.FromRgb(173, 188, 212)), FontSize = 16, TextAlignment = TextAlignment.Center });
            var hint = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
            var backGlyph = new ContentControl();
            backGlyph.SetResourceReference(StyleProperty, "HintCap");
            // The path is resolved against the DataContext this control inherits, since no source
            // is set.
            backGlyph.SetBinding(ContentControl.ContentProperty, new Binding("Glyphs.Back"));
            hint.Children.Add(backGlyph);
            hint.Children.Add(new TextBlock { Text = Loc.T("Hide this screen"), Foreground = new SolidColorBrush(Color.FromRgb(173, 188, 212)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) });
            stack.Children.Add(hint);
            // The Viewbox scales the whole fixed-size stack uniformly to whatever space the host
            // gives it.
            Content = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Child = stack };
            // Unhooking on unload matters because AppActivity.Changed is static and would
            // otherwise keep this control referenced.
            Unloaded += (_, _) => Stop();
        }
        /// <summary>
        /// Returns false and shows nothing for PC or handheld profiles, or when motion is off or
        /// the app is resting. Calling Stop first removes any previous scene and handlers, so
        /// repeated calls never subscribe twice.
        /// </summary>
        public bool Start(GameViewModel game)
        {
            Stop();
            VaultPlatform profile = game.PlatformProfile;
            if (profile.IsPc || profile.IsHandheld || !Motion.Enabled || AppActivity.IsResting) return false;
            _game = game;
            _platform.Text = profile.Name;
            _platformLogo.Source = VaultLogos.Get(profile.Key);
            _title.Text = game.Title;
            game.RestoreCover();
            _scene = new VaultConsoleScene(profile, game);
            _viewport.Camera = _scene.FrameCamera(_viewport.Width / _viewport.Height);
            _viewport.Children.Add(new ModelVisual3D { Content = _scene.Root });
            _viewport.Visibility = Visibility.Visible;
            game.PropertyChanged += ArtChanged;
            AppActivity.Changed += ActivityChanged;
            // Resetting the clock and slot makes the animation start from progress 0 on the next
            // frame.
            _firstFrame = null;
            _lastFrameSlot = -1;
            _rendering = true;
            CompositionTarget.Rendering += Render;
            return true;
        }
        private void Render(object? sender, EventArgs e)
        {
            // Other event argument types are ignored because only RenderingEventArgs carries the
            // frame time.
            if (e is not RenderingEventArgs frame) return;
            _firstFrame ??= frame.RenderingTime;
            double elapsed = (frame.RenderingTime - _firstFrame.Value).TotalMilliseconds;
            // Progress runs from 0 to 1 over 1450 ms; for example, 725 ms gives 0.5.
            double progress = Math.Clamp(elapsed / 1450, 0, 1);
            // Resampled to a 60 fps step clock and never faster: a high-refresh monitor must not double the motion.
            long frameSlot = (long)Math.Floor(elapsed * 60d / 1000d + 0.001);
            // At 144 Hz a frame at 10 ms computes 0.6, which floors to slot 0 again and is
            // skipped; one at 17 ms lands in slot 1 and draws. The +0.001 stops a frame at exactly
            // 1000/60 ms from flooring to 0 through rounding error. A frame with progress 1 always
            // passes, so the scene reaches its end pose.
            if (frameSlot == _lastFrameSlot && progress < 1) return;
            _lastFrameSlot = frameSlot;
            // If motion is switched off or the app starts resting mid-animation, the scene jumps
            // to its final pose and frames end.
            if (!Motion.Enabled || AppActivity.IsResting) progress = 1;
            _scene?.Update(progress);
            // After the final pose nothing changes, so the per-frame handler is removed.
            if (progress >= 1) EndFrames();
        }
        private void ActivityChanged()
        {
            // Resting removes the whole scene, not just the frame handler.
            if (AppActivity.IsResting) Stop();
        }
        private void ArtChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_game == null || _scene == null) return;
            // Only a cover change refreshes the label. Both cover and hero changes refresh the
            // screen art, which prefers the hero image.
            if (e.PropertyName == nameof(GameViewModel.CoverImage)) _scene.UpdateLabel(_game.CoverImage, _game.Title, _game.Game.CoverIsCustom);
            if (e.PropertyName is nameof(GameViewModel.CoverImage) or nameof(GameViewModel.HeroImage))
                _scene.UpdateScreenArt(_game.HeroImage ?? _game.CoverImage);
        }
        private void EndFrames()
        {
            // The flag records whether Render is attached, so both Render and Stop can call this.
            if (_rendering) CompositionTarget.Rendering -= Render;
            _rendering = false;
            _firstFrame = null;
        }
        /// <summary>
        /// Can be called repeatedly: each step tolerates the already-stopped state.
        /// </summary>
        public void Stop()
        {
            EndFrames();
            AppActivity.Changed -= ActivityChanged;
            if (_game != null) _game.PropertyChanged -= ArtChanged;
            _game = null;
            _scene = null;
            _viewport.Children.Clear();
            _viewport.Visibility = Visibility.Collapsed;
            _platformLogo.Source = null;
        }
    }
    internal static class VaultLogos
    {
        /// <summary>
        /// Keyed by asset path with ordinal comparison. Missing or unreadable assets are stored as
        /// null so they are not looked up again.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage?> Images = new(StringComparer.Ordinal);
        public static ImageSource? Get(string key) => Load("VaultLogos/" + key);
        /// <summary>
        /// The listed keys try the navigation artwork first and fall back to the regular logo; for
        /// example, "ps2" tries VaultNavigation/ps2 and then VaultLogos/ps2. All other keys go
        /// straight to the logo.
        /// </summary>
        public static ImageSource? Navigation(string key) => key switch
        {
            "all" or "ps1" or "ps2" or "n64" or "gba" or "wii" or "pc" or "gb" or "gc" or "switch" => Load("VaultNavigation/" + key) ?? Get(key),
            _ => Get(key),
        };
        private static BitmapImage? Load(string path)
        {
            if (Images.TryGetValue(path, out BitmapImage? cached)) return cached;
            try
            {
                // Builds a pack URI into the Assets folder with ".png" appended to the path.
                var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Melrizo;component/Assets/" + path + ".png"));
                if (resource == null) return Images[path] = null;
                using var stream = resource.Stream;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the using-disposed stream is
                // no longer needed. Freeze makes the bitmap immutable so one cached instance can
                // be shared.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return Images[path] = bitmap;
            }
            catch (Exception ex) when (ex is System.IO.IOException or FormatException or NotSupportedException or InvalidOperationException)
            {
                return Images[path] = null;
            }
        }
    }
    public sealed class VaultMedia : UserControl
    {
        /// <summary>
        /// All three properties share the Changed callback, so any change triggers a full rebuild.
        /// </summary>
        public static readonly DependencyProperty GameProperty = DependencyProperty.Register(nameof(Game), typeof(GameViewModel), typeof(VaultMedia), new PropertyMetadata(null, Changed));
        public static readonly DependencyProperty IsRenderingEnabledProperty = DependencyProperty.Register(nameof(IsRenderingEnabled), typeof(bool), typeof(VaultMedia), new PropertyMetadata(false, Changed));
        public static readonly DependencyProperty ShowPcBadgeProperty = DependencyProperty.Register(nameof(ShowPcBadge), typeof(bool), typeof(VaultMedia), new PropertyMetadata(false, Changed));
        public GameViewModel? Game { get => (GameViewModel?)GetValue(GameProperty); set => SetValue(GameProperty, value); }
        public bool IsRenderingEnabled { get => (bool)GetValue(IsRenderingEnabledProperty); set => SetValue(IsRenderingEnabledProperty, value); }
        public bool ShowPcBadge { get => (bool)GetValue(ShowPcBadgeProperty); set => SetValue(ShowPcBadgeProperty, value); }
        private GameViewModel? _subscribed;
        private Image? _physicalImage;
        private VaultPlatform? _profile;
        private Border? _pcFrame;
        private TextBlock? _pcInitial;
        public VaultMedia()
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            IsHitTestVisible = false;
            Focusable = false;
            Loaded += (_, _) => Rebuild();
            Unloaded += (_, _) => Clear();
            // Hiding clears the content and the subscription, and showing again rebuilds it.
            IsVisibleChanged += (_, _) => Rebuild();
        }
        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((VaultMedia)d).Rebuild();
        }
        /// <summary>
        /// Drops the built elements and the view-model subscription. Whether _pcFrame is null later
        /// tells ArtChanged which layout exists.
        /// </summary>
        private void Clear()
        {
            if (_subscribed != null) _subscribed.PropertyChanged -= ArtChanged;
            _subscribed = null;
            _physicalImage = null;
            _pcFrame = null;
            _pcInitial = null;
            _profile = null;
            Content = null;
        }
        private void Rebuild()
        {
            Clear();
            // Content exists only while the control is loaded, visible, enabled and has a Game;
            // otherwise it stays cleared.
            if (!IsLoaded || !IsVisible || !IsRenderingEnabled || Game is not { } game) return;
            _subscribed = game;
            game.PropertyChanged += ArtChanged;
            _profile = game.PlatformProfile;
            if (_profile.IsPc)
            {
                _pcInitial = new TextBlock { Text = game.Initials, Foreground = Brushes.White, FontSize = 70, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // A 400x600 portrait frame that the Viewbox below scales to fit.
                _pcFrame = new Border { Width = 400, Height = 600, CornerRadius = new CornerRadius(20), Child = _pcInitial };
                UpdatePcCover(game);
                UIElement media = _pcFrame;
                if (ShowPcBadge)
                {
                    var badge = new StackPanel { Orientation = Orientation.Horizontal };
                    ImageSource? icon = VaultLogos.Navigation("pc");
                    if (icon != null) badge.Children.Add(new Image { Source = icon, Width = 30, Height = 24, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0) });
                    badge.Children.Add(new TextBlock { Text = "PC", Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
                    // The banner sits at the top left, with only its bottom-right corner rounded.
                    var banner = new Border { Background = new SolidColorBrush(Color.FromArgb(224, 5, 7, 13)), CornerRadius = new CornerRadius(0, 0, 12, 0), Padding = new Thickness(14, 6, 16, 6), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = badge };
                    var composite = new Grid { Width = 400, Height = 600, ClipToBounds = true };
                    // With a badge, the grid's clip does the rounding instead of the border, so
                    // the banner's corner is cut by the same 20-unit radius.
                    _pcFrame.CornerRadius = new CornerRadius(0);
                    composite.Clip = new RectangleGeometry(new Rect(0, 0, 400, 600), 20, 20);
                    composite.Children.Add(_pcFrame);
                    composite.Children.Add(banner);
                    media = composite;
                }
                Content = new Viewbox { Stretch = Stretch.Uniform, Child = media, Margin = new Thickness(4) };
            }
            else
            {
                // Non-PC profiles show a bitmap rendered by VaultTileArt from the profile, cover,
                // title and custom-cover flag.
                _physicalImage = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(4, 0, 4, 0) };
                Content = _physicalImage;
                UpdatePhysicalCover(game);
            }
        }
        private void UpdatePhysicalCover(GameViewModel game)
        {
            if (_physicalImage != null && _profile != null)
                _physicalImage.Source = VaultTileArt.Draw(_profile, game.CoverImage, game.Title, game.Game.CoverIsCustom);
        }
        private void UpdatePcCover(GameViewModel game)
        {
            if (_pcFrame == null || _pcInitial == null) return;
            ImageSource? cover = game.CoverImage;
            // A cover fills the frame and is cropped by UniformToFill. Without a cover, CoverBrush
            // is used and the initials show through.
            _pcFrame.Background = cover != null ? new ImageBrush(cover) { Stretch = Stretch.UniformToFill } : game.CoverBrush;
            _pcInitial.Visibility = cover == null ? Visibility.Visible : Visibility.Collapsed;
        }
        private void ArtChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (Game is not { } game) return;
            // An empty or null property name signals that every property changed. A title change
            // also rebuilds, because the initials and tile art are read during Rebuild.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(GameViewModel.Title))
            {
                Rebuild();
            }
            else if (e.PropertyName == nameof(GameViewModel.CoverImage))
            {
                // A non-null _pcFrame means the PC layout is built. Otherwise the tile is redrawn,
                // which does nothing if no image was created.
                if (_pcFrame != null) UpdatePcCover(game);
                else UpdatePhysicalCover(game);
            }
        }
    }
}
