/*
 * Presents link state for Steam, Epic and GOG and wires buttons that open sign-in pages, link,
 * sync and unlink each account through the controller or the settings view model. Steam's link
 * state is the settings' stored key, while Epic and GOG state is read from the controller. The
 * computed status properties have no backing fields, so Refresh announces all of them whenever a
 * Steam command finishes or the controller raises AccountsChanged. The handler is detached when
 * the dialog closes.
 */
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Services;
using Melrizo.Services.Stores;

namespace Melrizo.ViewModels;

/// <summary>The Steam/Epic "link an account" sheet, as a small view model over the controller's account state.</summary>
public sealed class AccountsViewModel : DialogViewModel
{
    private readonly GameController _controller;

    public AccountsViewModel(SettingsViewModel settings, GameController controller)
    {
        Settings = settings;
        _controller = controller;

        OpenSteamKeyPageCommand = new RelayCommand(() => controller.OpenWebPage("https://steamcommunity.com/dev/apikey"));
        LinkSteamCommand = new RelayCommand(async () =>
        {
            // Save the key, then Refresh so the status line updates before the sync starts; the
            // sync runs only if a key is actually present after saving.
            settings.SaveSteamKeyCommand.Execute(null);
            Refresh();
            if (settings.HasSteamKey) await controller.SyncSteamOwnedAsync();
        });
        SyncSteamCommand = new RelayCommand(() => controller.SyncSteamOwnedAsync());
        UnlinkSteamCommand = new RelayCommand(() => { settings.RemoveSteamKeyCommand.Execute(null); Refresh(); });

        OpenEpicLoginCommand = new RelayCommand(() =>
            controller.OpenWebPage("https://www.epicgames.com/id/login?redirectUrl=https%3A%2F%2Fwww.epicgames.com%2Fid%2Fapi%2Fredirect%3FclientId%3DYOUR_EPIC_CLIENT_ID%26responseType%3Dcode"));
        // A failed automatic sign-in reveals the manual code entry instead.
        SignInEpicCommand = new RelayCommand(async () => { if (!await controller.SignInEpicAsync()) ShowEpicManual = true; });
        SignInGogCommand = new RelayCommand(async () => { if (!await controller.SignInGogAsync()) ShowGogManual = true; });
        ShowEpicManualCommand = new RelayCommand(() => ShowEpicManual = true);
        ShowGogManualCommand = new RelayCommand(() => ShowGogManual = true);
        OpenGogLoginCommand = new RelayCommand(() => controller.OpenWebPage(GogAccount.LoginUrl));
        // The code is copied and the field cleared before the await, so the box empties at once
        // and a second click sends an empty string rather than the same code again.
        LinkGogCommand = new RelayCommand(async () => { string code = GogCode; GogCode = ""; await controller.LinkGogAsync(code); });
        SyncGogCommand = new RelayCommand(() => controller.SyncGogOwnedAsync());
        UnlinkGogCommand = new RelayCommand(() => controller.UnlinkGog());
        LinkEpicCommand = new RelayCommand(async () => { string code = EpicCode; EpicCode = ""; await controller.LinkEpicAsync(code); });
        SyncEpicCommand = new RelayCommand(() => controller.SyncEpicOwnedAsync());
        UnlinkEpicCommand = new RelayCommand(() => controller.UnlinkEpic());

        CloseCommand = new RelayCommand(Close);

        // Account success arrives after the request returns, so refresh the status lines on it.
        EventHandler onChanged = (_, _) => Refresh();
        controller.AccountsChanged += onChanged;
        // Detaching on close drops the controller's delegate, which references this view model, so
        // a closed sheet stops refreshing.
        CloseRequested += (_, _) => controller.AccountsChanged -= onChanged;
    }

    public SettingsViewModel Settings { get; }

    public string SteamSteps => Loc.T("1. Open Steam’s key page and sign in (for the domain name, anything works, for example “localhost”).\n2. Copy the key and paste it below.\nYour Steam profile’s “Game details” must be set to Public.");

    public string EpicSteps => Loc.T("1. Open Epic’s sign-in page and sign in.\n2. Epic then shows a short text that contains “authorizationCode”. Copy the code (or the whole text) and paste it below. Codes expire after a few minutes.");

    /// <summary>
    /// Steam state comes from settings, not the controller, so only the Steam commands' own Refresh
    /// calls report its changes.
    /// </summary>
    public bool SteamLinked => Settings.HasSteamKey;

    public string SteamStatusText => SteamLinked
        ? Loc.T("Linked. Melrizo can list every game your Steam account owns.")
        : Loc.T("Not linked. Installed Steam games are still detected automatically.");

    public bool EpicLinked => _controller.IsEpicLinked;

    /// <summary>
    /// Three cases: not linked; linked with an empty name gives "Linked."; linked with a name gives
    /// "Linked as" that name.
    /// </summary>
    public string EpicStatusText => EpicLinked
        ? (string.IsNullOrEmpty(_controller.EpicAccountName)
            ? Loc.T("Linked.")
            : Loc.F("Linked as {0}.", _controller.EpicAccountName))
        : Loc.T("Not linked. Installed Epic games are still detected automatically.");

    private string _epicCode = "";
    /// <summary>
    /// Null is stored as "", so the link command never hands the controller a null code.
    /// </summary>
    public string EpicCode { get => _epicCode; set => SetProperty(ref _epicCode, value ?? ""); }

    private string _gogCode = "";
    public string GogCode { get => _gogCode; set => SetProperty(ref _gogCode, value ?? ""); }

    private bool _showEpicManual;
    /// <summary>
    /// Within this class it is only ever set to true, by a failed sign-in or the manual command.
    /// </summary>
    public bool ShowEpicManual { get => _showEpicManual; set => SetProperty(ref _showEpicManual, value); }

    private bool _showGogManual;
    public bool ShowGogManual { get => _showGogManual; set => SetProperty(ref _showGogManual, value); }

    public string GogSteps => Loc.T("1. Open GOG’s sign-in page in your browser and sign in.\n2. When it shows a blank page, copy that page’s whole address and paste it below.");

    public bool GogLinked => _controller.IsGogLinked;

    public string GogStatusText => GogLinked
        ? (string.IsNullOrEmpty(_controller.GogAccountName)
            ? Loc.T("Linked.")
            : Loc.F("Linked as {0}.", _controller.GogAccountName))
        : Loc.T("Not linked. Installed GOG games are still detected automatically.");

    public ICommand OpenSteamKeyPageCommand { get; }
    public ICommand LinkSteamCommand { get; }
    public ICommand SyncSteamCommand { get; }
    public ICommand UnlinkSteamCommand { get; }
    public ICommand OpenEpicLoginCommand { get; }
    public ICommand LinkEpicCommand { get; }
    public ICommand SyncEpicCommand { get; }
    public ICommand UnlinkEpicCommand { get; }
    public ICommand SignInEpicCommand { get; }
    public ICommand SignInGogCommand { get; }
    public ICommand ShowEpicManualCommand { get; }
    public ICommand ShowGogManualCommand { get; }
    public ICommand OpenGogLoginCommand { get; }
    public ICommand LinkGogCommand { get; }
    public ICommand SyncGogCommand { get; }
    public ICommand UnlinkGogCommand { get; }
    public ICommand CloseCommand { get; }

    /// <summary>
    /// Raises change notices for all six derived link and status properties, since nothing else
    /// announces them.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(SteamLinked));
        OnPropertyChanged(nameof(SteamStatusText));
        OnPropertyChanged(nameof(EpicLinked));
        OnPropertyChanged(nameof(EpicStatusText));
        OnPropertyChanged(nameof(GogLinked));
        OnPropertyChanged(nameof(GogStatusText));
    }
}
