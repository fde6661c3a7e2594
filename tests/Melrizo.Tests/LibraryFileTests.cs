/*
 * Tests of how GameStore saves and loads games.json through SafeFile's backup. A save keeps the
 * previous file as the backup. A load falls back to that backup when the main file cannot be
 * parsed, and keeps a ".bad" copy when neither file can be read. Loading also drops entries that
 * cannot be launched, and saving ignores any snapshot with a lower sequence number. All of these
 * tests share the one AppPaths.GamesFile.
 */
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using Xunit;

namespace Melrizo.Tests;

/// <summary>games.json survives a damaged write through its backup.</summary>
public class LibraryFileTests
{
    private static Game Named(string title) => new() { Title = title, Source = GameSource.Steam, SourceId = "10" };

    [Fact]
    public void Damaged_library_file_falls_back_to_its_backup()
    {
        // Removed first so that a file left by another test does not become the backup.
        File.Delete(AppPaths.GamesFile);
        var store = new GameStore();
        Assert.True(store.Save([Named("First")]));
        Assert.True(store.Save([Named("Second")]));
        // After two saves the backup holds "First", and the main file holds broken text.
        File.WriteAllText(AppPaths.GamesFile, "{ not json");

        var loaded = new GameStore();
        var games = loaded.Load();

        Assert.Equal("First", Assert.Single(games).Title);
        Assert.True(loaded.RestoredFromBackup);
    }

    [Fact]
    public void Unreadable_file_and_backup_give_an_empty_library_and_keep_a_bad_copy()
    {
        File.WriteAllText(AppPaths.GamesFile, "{ broken");
        File.WriteAllText(SafeFile.BackupOf(AppPaths.GamesFile), "also broken");

        Assert.Empty(new GameStore().Load());
        // The unreadable main file is kept as it was under ".bad", so nothing is lost when the
        // library starts empty.
        Assert.Equal("{ broken", File.ReadAllText(AppPaths.GamesFile + ".bad"));
    }

    [Fact]
    public void Load_drops_unlaunchable_entries_and_repairs_duplicate_ids()
    {
        var a = Named("A"); a.Id = "same";
        var b = Named("B"); b.Id = "same";
        var noExe = new Game { Title = "Hand added", Source = GameSource.Manual, ExecutablePath = "" };
        var noId = new Game { Title = "Store game", Source = GameSource.Epic, SourceId = "" };
        Assert.True(new GameStore().Save([a, b, noExe, noId]));

        var games = new GameStore().Load();

        // A hand-added entry with no program and a store entry with no id are both dropped. Of the
        // two "same" ids, the first is kept and the second is given a new id.
        Assert.Equal(["A", "B"], games.Select(g => g.Title));
        Assert.NotEqual(games[0].Id, games[1].Id);
        Assert.Equal("same", games[0].Id);
    }

    [Fact]
    public void An_older_snapshot_never_replaces_a_newer_one()
    {
        var store = new GameStore();
        Assert.True(store.Save([Named("Newer")], sequence: 5));
        // Save still returns true for the older snapshot, yet the file keeps the newer one.
        Assert.True(store.Save([Named("Older")], sequence: 4));

        Assert.Equal("Newer", Assert.Single(new GameStore().Load()).Title);
    }
}
