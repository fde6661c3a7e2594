using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.Views;

/// <summary>
/// An in-app web sign-in window: a WebView2 pointed at a service's official login page. The page
/// posts its result to an address Melrizo recognises, which is read here so the flow finishes
/// inside the app - nothing for the user to paste, and nothing that might be their password.
/// </summary>
public sealed class WebSignInWindow : Window
{
    private readonly Func<Uri, string?> _codeFromAddress;
    private readonly Func<string, string?>? _codeFromPageText;
    private readonly Uri _start;
    private readonly WebView2 _web = new();
    private readonly TextBlock _status = new();

    public string? Code { get; private set; }

    /// <summary>The Evergreen runtime ships with Windows 10/11, so this is rarely false.</summary>
    public static bool IsAvailable
    {
        get
        {
            // Any failure while querying the runtime counts as unavailable, so Run returns null
            // instead of throwing.
            try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Private: windows are only created through Run, which checks the runtime and the start
    /// address first.
    /// </summary>
    private WebSignInWindow(string title, Uri start, Func<Uri, string?> codeFromAddress,
        Func<string, string?>? codeFromPageText)
    {
        _start = start;
        _codeFromAddress = codeFromAddress;
        _codeFromPageText = codeFromPageText;

        Title = title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Each themed resource falls back to a plain brush, so the window still draws without the
        // app's theme dictionary.
        Background = (Brush?)TryFindResource("Surface1Brush") ?? Brushes.Black;

        // The WebView is a plain Win32 window: styling applies around it, never inside it.
        var bar = new DockPanel { Margin = new Thickness(20, 14, 14, 14), LastChildFill = true };
        var close = new Button { Content = Loc.T("Cancel"), MinWidth = 130, IsCancel = true };
        if (TryFindResource("SecondaryButton") is Style secondary) close.Style = secondary;
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush?)TryFindResource("TextBrush") ?? Brushes.White
        });
        _status.Text = Loc.T("Sign in on the official page. Melrizo never sees your password.");
        _status.Foreground = (Brush?)TryFindResource("TextMutedBrush") ?? Brushes.Gray;
        _status.FontSize = 13;
        stack.Children.Add(_status);
        bar.Children.Add(stack);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_web);
        Content = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush?)TryFindResource("BorderSubtleBrush") ?? Brushes.Gray,
            Child = root
        };

        PreviewKeyDown += (_, e) =>
        {
            // Escape closes the window whatever has focus, and marking it handled keeps the key
            // from reaching the focused control.
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        Loaded += async (_, _) => await StartAsync();
        // Each Run builds a new window, so its WebView is released when that window closes.
        Closed += (_, _) => _web.Dispose();
    }

    /// <summary>
    /// Shows the page and waits for the user to finish. <paramref name="codeFromAddress"/> returns
    /// the code when a navigation's address carries it; the optional <paramref name="codeFromPageText"/>
    /// covers services that print a code on their own page instead (Anthropic). Returns null when
    /// the window was closed first.
    /// </summary>
    public static string? Run(string title, string startUrl, Func<Uri, string?> codeFromAddress,
        Func<string, string?>? codeFromPageText = null)
    {
        // A missing runtime or a start address that isn't absolute returns null, the same result
        // as the user cancelling.
        if (!IsAvailable || !Uri.TryCreate(startUrl, UriKind.Absolute, out var start)) return null;
        var owner = Application.Current?.MainWindow;
        var window = new WebSignInWindow(title, start, codeFromAddress, codeFromPageText) { Owner = owner };
        if (owner is not null)
        {
            // The window takes 86% of the owner's width and 90% of its height, never less than 640
            // by 560. A 1000 by 700 owner gives 860 by 630. Without an owner it keeps the default
            // size.
            window.Width = Math.Max(640, owner.ActualWidth * 0.86);
            window.Height = Math.Max(560, owner.ActualHeight * 0.9);
        }
        window.ShowDialog();
        // Stays null unless Finish ran before the window closed.
        return window.Code;
    }

    private async Task StartAsync()
    {
        try
        {
            // Its own data folder per purpose, so the login cookies stay apart from the store.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Melrizo", "SignIn");
            // A null browser folder uses the installed runtime. The user data folder is the one
            // named above.
            var env = await CoreWebView2Environment.CreateAsync(null, folder);
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;

            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Login pages sometimes open helper windows; keep them in the same window.
            core.NewWindowRequested += (_, e) => { e.Handled = true; core.Navigate(e.Uri); };

            // Each sign-in starts on a clean login page. WebView2 keeps cookies, the cache and the
            // session across a process restart, so re-entering the app would otherwise reopen an
            // already-logged-in page; some of these pages then sit on a "continue" step that no
            // callback ever completes.
            await Task.WhenAny(core.Profile.ClearBrowsingDataAsync(), Task.Delay(3000));

            core.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
                // Only the host and path are logged. The query, where the code can travel, is left
                // out.
                Log.Info($"Sign-in page: {uri.Host}{uri.AbsolutePath}");
                var code = _codeFromAddress(uri);
                // Cancelling keeps the callback address from loading.
                if (code is not null) { e.Cancel = true; Finish(code); }
            };
            core.NavigationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess) Log.Info($"Sign-in page didn't load ({e.WebErrorStatus})");
                // This second check reads the address the page settled on, for a code the starting
                // check didn't catch.
                if (Code is null && Uri.TryCreate(core.Source, UriKind.Absolute, out var at))
                {
                    var code = _codeFromAddress(at);
                    if (code is not null) { Finish(code); return; }
                }
                // Some services print the code on their own page (Anthropic). The page is read
                // only after it has finished loading, and nothing else from it is read.
                if (_codeFromPageText is null || Code is not null) return;
                try
                {
                    // ExecuteScriptAsync returns JSON, so a string result comes back quoted and
                    // escaped. Deserializing unwraps it, and a null result becomes empty text.
                    var text = System.Text.Json.JsonSerializer.Deserialize<string>(
                        await core.ExecuteScriptAsync("document.body ? document.body.innerText : ''")) ?? "";
                    var code = _codeFromPageText(text);
                    if (code is not null) Finish(code);
                }
                catch (System.Text.Json.JsonException) { /* not ours to handle */ }
                catch (InvalidOperationException) { }
                catch (COMException) { }
            };

            // Navigation starts only after both handlers are attached, so even the first address
            // is checked.
            core.Navigate(_start.AbsoluteUri);
        }
        catch (Exception ex)
        {
            Log.Error("The sign-in page couldn't open", ex);
            // The window stays open and Code stays null. The user closes it with Cancel or Escape.
            _status.Text = Loc.T("The sign-in page couldn’t open. Close this window and use the browser instead.");
        }
    }

    private void Finish(string code)
    {
        // The first code wins, and later calls from either handler are ignored.
        if (Code is not null) return;
        Code = code;
        Log.Info("Sign-in code received");
        _status.Text = Loc.T("Signed in. Linking your account…");
        // Closing is deferred through the dispatcher, so it doesn't run inside the WebView2 event
        // that called Finish.
        Dispatcher.BeginInvoke(Close);
    }
}
