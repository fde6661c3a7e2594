using System;
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>
/// The "Add an app" / "Edit app" dialog: a name, a target (program path, shortcut or
/// web address), optional launch arguments and an optional cover picture.
/// </summary>
public sealed class AddEditAppViewModel : DialogViewModel
{
    private readonly AppsViewModel _owner;
    private readonly CustomApp _editing;   // non-null when editing
    private string _error;

    private string _name = "";
    private string _target = "";
    private string _arguments = "";
    private string _cover = "";

    public AddEditAppViewModel(AppsViewModel owner, FileDialogService files, CustomApp editing)
    {
        _owner = owner;
        _editing = editing;
        if (editing != null)
        {
            _name = editing.Name;
            _target = editing.Target;
            // Missing arguments or cover on the app being edited start out as empty text.
            _arguments = editing.Arguments ?? "";
            _cover = editing.CoverPath ?? "";
        }

        BrowseCommand = new RelayCommand(() =>
        {
            string picked = files.PickApp();
            if (picked == null) return;
            Target = picked;
            // A name is suggested only while the field is blank, so a name the user typed is never
            // overwritten.
            if (string.IsNullOrWhiteSpace(Name))
                Name = SuggestName(picked);
        });
        BrowseCoverCommand = new RelayCommand(() =>
        {
            string picked = files.PickImage();
            if (picked != null) CoverImagePath = picked;
        });
        ClearCoverCommand = new RelayCommand(() => CoverImagePath = "");
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() => Close());
    }

    public string Heading => _editing == null ? Loc.T("Add an app") : Loc.T("Edit app");

    /// <summary>Optional picture for the app's Apps tile.</summary>
    public string CoverImagePath
    {
        get => _cover;
        // Null becomes empty, and the error is cleared only when the value actually changed.
        set { if (SetProperty(ref _cover, value ?? "")) Error = null; }
    }
    public ICommand BrowseCoverCommand { get; }
    public ICommand ClearCoverCommand { get; }

    public string SaveText => _editing == null ? Loc.T("Add app") : Loc.T("Save changes");

    public string Name { get => _name; set { if (SetProperty(ref _name, value ?? "")) Error = null; } }

    public string Target
    {
        get => _target;
        set
        {
            if (!SetProperty(ref _target, value ?? "")) return;
            Error = null;
            // ShowArguments is derived from the target, so it must be re-raised here. Hidden
            // arguments are still kept and passed to Validate and Commit.
            OnPropertyChanged(nameof(ShowArguments));
        }
    }

    public string Arguments { get => _arguments; set => SetProperty(ref _arguments, value ?? ""); }

    /// <summary>Launch arguments only apply to programs, not web addresses.</summary>
    public bool ShowArguments => CustomApps.AsWebAddress(_target) == null;

    public string Error
    {
        get => _error;
        // HasError is derived from Error, so it is re-raised whenever Error changes.
        private set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => _error != null;

    public ICommand BrowseCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    private void Save()
    {
        string problem = _owner.Validate(_editing, Name, Target, Arguments, CoverImagePath);
        // Validate returns null when the input is acceptable; otherwise the message is shown and
        // the dialog stays open with the user's input.
        if (problem != null) { Error = problem; return; }
        // Closing comes before Commit, so the dialog is already closed even if committing fails.
        Close();
        _owner.Commit(_editing, Name, Target, Arguments, CoverImagePath);
    }

    /// <summary>
    /// A first guess at a name from a picked file: a shortcut keeps its own name; a
    /// program gets a suggested title. Long names are cut to 40 characters.
    /// </summary>
    private static string SuggestName(string path)
    {
        string name = string.Equals(System.IO.Path.GetExtension(path), ".lnk",
            StringComparison.OrdinalIgnoreCase)
            ? System.IO.Path.GetFileNameWithoutExtension(path)
            : GameController.SuggestTitle(path);
        // A 50-character name becomes its first 40 characters minus any trailing spaces, so the
        // result can be shorter than 40.
        return name.Length > 40 ? name[..40].TrimEnd() : name;
    }
}

/// <summary>One little app on the Apps tab's strip.</summary>
public sealed class AppTileViewModel : ObservableObject
{
    private System.Windows.Media.ImageSource _icon;
    private System.Windows.Media.ImageSource _cover;

    public AppTileViewModel(string name, string description, string glyph,
                            System.Windows.Media.ImageSource icon, ICommand open,
                            CustomApp custom = null, ICommand manage = null)
    {
        Name = name;
        Description = description;
        Glyph = glyph;
        _icon = icon;
        OpenCommand = open;
        Custom = custom;
        ManageCommand = manage;
    }

    public string Name { get; }
    public string Description { get; }
    public string Glyph { get; }
    public System.Windows.Media.ImageSource Icon
    {
        get => _icon;
        // HasIcon depends on the icon, so it is raised together with it; Cover does the same for
        // HasCover.
        set { if (SetProperty(ref _icon, value)) OnPropertyChanged(nameof(HasIcon)); }
    }
    public bool HasIcon => _icon != null;

    /// <summary>The user's own picture for this app's tile.</summary>
    public System.Windows.Media.ImageSource Cover
    {
        get => _cover;
        set { if (SetProperty(ref _cover, value)) OnPropertyChanged(nameof(HasCover)); }
    }
    public bool HasCover => _cover != null;

    public ICommand OpenCommand { get; }

    /// <summary>Non-null for apps the user added.</summary>
    public CustomApp Custom { get; }
    public bool IsCustom => Custom != null;
    public ICommand ManageCommand { get; }
}
