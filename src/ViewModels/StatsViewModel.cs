using System.Collections.ObjectModel;
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

// One row of a small stats list: a name and its value, side by side.
public sealed record StatRow(string Title, string Value);

// The "Your stats" dialog: your own library, totted up. It reads off GameViewModel values
// that are already on screen, so it has no service of its own to ask for anything.
public sealed class StatsViewModel : DialogViewModel
{
    public StatsViewModel(IEnumerable<GameViewModel> games)
    {
        List<GameViewModel> all = games.ToList();

        // Each value is widened to long before summing.
        long minutes = all.Sum(g => (long)g.TotalPlayMinutes);
        TotalPlaytime   = FormatHours(minutes);
        GameCount       = Loc.Count(all.Count, "{0} game", "{0} games");
        InstalledCount  = Loc.Count(all.Count(g => g.IsInstalled), "{0} installed", "{0} installed");
        // One cutoff for every game; a game counts if its last play, in UTC, is within the past
        // seven days. Never-played games (null) don't count.
        DateTime weekAgo = DateTime.UtcNow.AddDays(-7);
        PlayedThisWeek  = Loc.Count(all.Count(g => g.Game.LastPlayedUtc is { } t && t >= weekAgo),
                                    "{0} game played this week", "{0} games played this week");
        FavoriteCount   = Loc.Count(all.Count(g => g.IsFavorite), "{0} favorite", "{0} favorites");

        // Unplayed games are left out, so this can hold fewer than five rows or none;
        // HasMostPlayed hides the empty list.
        foreach (GameViewModel g in all.Where(g => g.TotalPlayMinutes > 0)
                                       .OrderByDescending(g => g.TotalPlayMinutes).Take(5))
            MostPlayed.Add(new StatRow(g.Title, FormatHours(g.TotalPlayMinutes)));

        // Grouped by store over the whole library, biggest group first.
        foreach (IGrouping<Melrizo.Models.GameSource, GameViewModel> group in all
            .GroupBy(g => g.Game.Source).OrderByDescending(gr => gr.Count()))
        {
            string store = GameViewModel.StoreLabel(group.Key);
            // A store with an empty label is shown as added by you.
            ByStore.Add(new StatRow(store.Length > 0 ? store : Loc.T("Added by you"), group.Count().ToString()));
        }

        CloseCommand = new RelayCommand(() => Close());
    }

    public ObservableCollection<StatRow> MostPlayed { get; } = new();

    public ObservableCollection<StatRow> ByStore { get; } = new();

    public string TotalPlaytime    { get; }
    public string GameCount        { get; }
    public string InstalledCount   { get; }
    public string PlayedThisWeek   { get; }
    public string FavoriteCount    { get; }

    public bool HasMostPlayed => MostPlayed.Count > 0;

    public ICommand CloseCommand { get; }

    /// <summary>
    /// The confirm button just closes this dialog.
    /// </summary>
    public override bool AcceptsConfirmButton => true;

    public override void Accept() => Close();

    // Minutes as they'd be read aloud: hours and minutes once it's over an hour, and the
    // number alone under it.
    private static string FormatHours(long minutes) =>
        minutes >= 60 ? Loc.F("{0} h {1} min", minutes / 60, minutes % 60)
                      : Loc.F("{0} min", minutes);
}
