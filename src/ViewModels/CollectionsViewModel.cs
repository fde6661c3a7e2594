using System.Collections.ObjectModel;
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Services;
using Melrizo.Services.Stores;

namespace Melrizo.ViewModels;

// One row of the collections checklist.
public sealed class CollectionChoice : ObservableObject
{
    private readonly Action<CollectionChoice> _changed;
    private bool _isChecked;

    public CollectionChoice(string name, bool isChecked, Action<CollectionChoice> changed)
    {
        Name = name;
        // The starting state goes into the field directly, so building the list never calls back
        // and re-saves membership that's already stored.
        _isChecked = isChecked;
        _changed = changed;
    }

    public string Name { get; }

    public bool IsChecked
    {
        get => _isChecked;
        // The callback fires only when the value really changes, so setting a box to what it
        // already shows saves nothing.
        set { if (SetProperty(ref _isChecked, value)) _changed(this); }
    }
}

// The "Collections…" dialog. Lists every collection with a checkbox per game, and lets you
// make another one. Membership is saved the instant a box is ticked, so closing the dialog
// is always the right thing - there's no second step to forget.
public sealed class CollectionsViewModel : DialogViewModel
{
    private const int MaxNameLength = 30;

    private readonly GameController _controller;
    private string _newName = "";
    private string? _error;

    public CollectionsViewModel(GameViewModel game, GameController controller)
    {
        Game        = game;
        _controller = controller;

        foreach (string name in controller.CollectionNames)
        {
            Choices.Add(new CollectionChoice(
                name,
                isChecked: game.Game.Collections.Contains(name, StringComparer.OrdinalIgnoreCase),
                changed: OnChoiceChanged));
        }

        CreateCommand = new RelayCommand(Create);
        CloseCommand  = new RelayCommand(() => Close());

        // Throw away any collection left with nothing in it as soon as the dialog closes.
        CloseRequested += (_, _) => _controller.DropEmptyCollections();
    }

    public GameViewModel Game { get; }

    public ObservableCollection<CollectionChoice> Choices { get; } = new();

    public bool HasChoices => Choices.Count > 0;

    public string Heading => Loc.F("Collections for {0}", Game.Title);

    public string NewName
    {
        get => _newName;
        // A null from the binding is stored as an empty string, and any edit to the name clears a
        // shown error.
        set { if (SetProperty(ref _newName, value ?? "")) Error = null; }
    }

    public string? Error
    {
        get => _error;
        // HasError is read off Error, so it is raised alongside it.
        private set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => _error is not null;

    public ICommand CreateCommand { get; }
    public ICommand CloseCommand  { get; }

    private void OnChoiceChanged(CollectionChoice choice) =>
        _controller.SetInCollection(Game, choice.Name, choice.IsChecked);

    private void Create()
    {
        string name = StoreText.CleanTitle(NewName);
        // A name that is blank once trimmed is refused before the length and reserved-name checks.
        if (NewName.Trim().Length == 0)
        { Error = Loc.T("Type a name for the collection."); return; }
        // Length is measured on the cleaned name, so with a limit of 30 a 31-character cleaned
        // name is refused.
        if (name.Length > MaxNameLength)
        { Error = Loc.F("Use {0} characters or fewer.", MaxNameLength); return; }

        // The names of Melrizo's own collections are shown in the current language, so check
        // both spellings: a collection with that name would otherwise clash with the real
        // thing in the sidebar.
        string[] reserved =
        {
            "All games", "Installed", "Favorites",
            Loc.T("All games"), Loc.T("Installed"), Loc.T("Favorites"),
        };
        if (reserved.Contains(name, StringComparer.OrdinalIgnoreCase))
        { Error = Loc.T("That name is already used by the Library. Choose another one."); return; }

        // Matched case-insensitively like the reserved names and the starting ticks, so typing
        // "rpg" ticks an existing "RPG" instead of making a second one.
        CollectionChoice? existing = Choices.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.IsChecked = true;      // ticking it files the open game straight away
            NewName = "";
            return;
        }

        _controller.CreateCollection(name);

        // Added unticked and then ticked, so the game is filed through the same callback a user's
        // tick goes through.
        var choice = new CollectionChoice(name, false, OnChoiceChanged);
        Choices.Add(choice);
        choice.IsChecked = true;
        NewName = "";
        // HasChoices is computed, so the view only hears about it when it is raised here.
        OnPropertyChanged(nameof(HasChoices));
    }
}
