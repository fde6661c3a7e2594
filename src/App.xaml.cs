using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using Melrizo.Services.Stores;
using Melrizo.ViewModels;

namespace Melrizo;

/// <summary>
/// The start: builds the program's parts in the order they need each other, and on exit books
/// the running game's last minutes and writes the library and settings.
/// </summary>
public partial class App : Application
{
    private const string InstanceName = "Melrizo.SingleInstance";
    // Set by a second start so the first one comes to the front; the second then exits.
    private const string WakeName = "Melrizo.BringToFront";

    /// <summary>The primary display's refresh rate in Hz, read at start (60 when unknown).</summary>
    public static int RefreshRate { get; private set; } = 60;

    private Mutex? _instance;
    private EventWaitHandle? _wake;
    private readonly SettingsService _settingsService = new();
    private AppSettings? _settings;
    private GameCatalog? _catalog;
    private MainViewModel? _vm;
    private MainWindow? _window;
    private System.Windows.Forms.NotifyIcon? _tray;
    private bool _exitConfirmed;
    private bool _showingError;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!ClaimSingleInstance()) { Shutdown(); return; }

        Directory.CreateDirectory(AppPaths.DataDirectory);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error("Unhandled exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };
        Log.Info($"{AppVersion.Display} starting");

        var settings = _settings = _settingsService.Load();
        Loc.Init(settings.Language);

        // Settings: "Restart Melrizo to apply this change."
        if (settings.ForceSoftwareRendering) System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        RefreshRate = ReadRefreshRate();

        Motion.ReduceMotion = settings.ReduceMotion;
        // Apply also sets Motion.Profile from the theme.
        UiThemes.Apply(UiThemes.Migrate(settings.Theme), settings.ActiveBackground);
        var theme = new ThemeService();
        theme.Apply(settings.PrimaryColor, settings.SecondaryColor);
        UiSizing.Set(settings.UiScalePercent, settings.ActiveCoverScalePercent);
        // The scroll bars' first look (ScrollBarOpacity, ScrollBarHit) is in Themes/Base.xaml.
        Resources["LumenChromeVisibility"] = settings.CleanLook ? Visibility.Collapsed : Visibility.Visible;

        var device = DeviceProfile.Detect();
        var window = _window = new MainWindow();
        var windowService = new WindowService(window);
        var catalog = _catalog = new GameCatalog(settings, new GameStore(), new ArtworkService(settings),
            () => _settingsService.Save(settings));
        var vm = _vm = new MainViewModel(catalog, new GameLauncher(), new FileDialogService(), new StoreScanService(),
            new RunningGameMonitor(), settings, _settingsService, theme, windowService, device);

        // "Minimize to tray" is offered while save sync keeps running in the background; the icon
        // stays next to the clock for as long as that is on.
        vm.Controller.CanMinimizeToTray = () => KeepsSyncing(settings);
        vm.Controller.MinimizeToTray = () =>
        {
            UpdateTray();
            window.Hide();
            _tray?.ShowBalloonTip(5000, Loc.T("Melrizo keeps running"),
                Loc.T("Your other PCs can still check your saves. Click the icon to open Melrizo, or right-click it to exit."),
                System.Windows.Forms.ToolTipIcon.Info);
        };
        vm.Settings.SaveSync.BackgroundChanged += (_, _) => UpdateTray();
        // Closing the window asks first, then always closes Melrizo; exits through the power menu
        // or an update shut the application down without asking.
        window.Closing += (_, args) =>
        {
            if (_exitConfirmed) return;
            args.Cancel = true;
            vm.Controller.ShowExitConfirm(() => { _exitConfirmed = true; Shutdown(); });
        };
        MainWindow = window;

        window.Attach(vm, windowService);
        windowService.SetFullscreen(settings.StartFullscreen);
        UpdateTray();
        // Started by Windows at sign-in with background syncing on: it starts in the tray.
        if (e.Args.Contains(StartupRegistration.StartupArgument) && KeepsSyncing(settings))
        {
            window.ShowActivated = false;
            window.WindowState = WindowState.Minimized;
            window.Loaded += (_, _) => window.Hide();
        }
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_vm is not null && _settings is not null)
        {
            _vm.Controller.CommitPlaytime(final: true);
            _catalog?.FlushNow();
            _settingsService.Save(_settings);
            Log.Info("Melrizo closed");
        }
        RemoveTray();
        _wake?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    private static bool KeepsSyncing(AppSettings settings) => settings.SaveSyncEnabled && settings.SaveSyncBackground;

    /// <summary>
    /// The first start owns the instance and waits for a second one's call; a second start wakes
    /// the first, which comes to the front, and then ends.
    /// </summary>
    private bool ClaimSingleInstance()
    {
        _instance = new Mutex(true, InstanceName, out bool first);
        _wake = new EventWaitHandle(false, EventResetMode.AutoReset, WakeName);
        if (!first)
        {
            _wake.Set();
            return false;
        }
        var wake = _wake;
        new Thread(() =>
        {
            while (wake.WaitOne())
                Dispatcher.BeginInvoke(() => _window?.BringToFront());
        }) { IsBackground = true, Name = "Second start" }.Start();
        return true;
    }

    private void UpdateTray()
    {
        if (_settings is null || !KeepsSyncing(_settings))
        {
            RemoveTray();
            return;
        }
        if (_tray is not null) return;
        // Exit leaves as the power menu's Exit does, without asking.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("Open Melrizo"), null, (_, _) => _window?.BringToFront());
        menu.Items.Add(Loc.T("Exit Melrizo"), null, (_, _) => _vm?.Controller.ExitMelrizo?.Invoke());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = Loc.T("Melrizo Launcher · save sync is on"),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // The right button opens the menu; only a left click opens Melrizo.
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left) _window?.BringToFront();
        };
    }

    /// <summary>The icon leaves the notification area at once; the menu is not the icon's to dispose.</summary>
    private void RemoveTray()
    {
        _tray?.ContextMenuStrip?.Dispose();
        _tray?.Dispose();
        _tray = null;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled exception on the UI thread", e.Exception);
        e.Handled = true;
        // The message box runs its own loop, where the same fault can strike again: one box at a time.
        if (_showingError) return;
        _showingError = true;
        try
        {
            MessageBox.Show(Loc.F("Melrizo Launcher hit an unexpected error and will try to keep running.\n\nDetails were written to:\n{0}", AppPaths.LogFile),
                Loc.T("Melrizo Launcher"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _showingError = false; }
    }

    private static int ReadRefreshRate()
    {
        const int VRefresh = 116;
        nint dc = GetDC(0);
        try { return GetDeviceCaps(dc, VRefresh) is int hz and > 1 ? hz : 60; }
        finally { ReleaseDC(0, dc); }
    }

    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(nint dc, int index);
}
