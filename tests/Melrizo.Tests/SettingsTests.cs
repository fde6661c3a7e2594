/*
 * Checks that settings.json round trips and that older files migrate. Also covers the setup offer
 * decided from settings, accent-colour validation against every built-in colour, the static size
 * steps and their change event, and glyph sets per controller family. Tests that touch the file
 * call NoSettingsFile first.
 */
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using Xunit;

namespace Melrizo.Tests;

/// <summary>settings.json, accent colours, sizes, button glyphs and the setup offer.</summary>
public class SettingsTests
{
    private static void NoSettingsFile()
    {
        // File.Delete ignores a missing file but not a missing folder, so the folder is created
        // first; the backup is deleted too so Load can't fall back to it.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.Delete(AppPaths.SettingsFile);
        File.Delete(SafeFile.BackupOf(AppPaths.SettingsFile));
    }

    [Fact]
    public void Settings_survive_a_save_and_a_new_start()
    {
        NoSettingsFile();
        // Every value set here differs from the defaults, so reading them back proves they were
        // saved.
        var settings = new AppSettings { Theme = UiThemes.Nebula, Language = Loc.Spanish, PrimaryColor = "#38A8FF" };
        settings.ActiveCoverScalePercent = 120;
        Assert.True(new SettingsService().Save(settings));

        var loaded = new SettingsService().Load();

        Assert.False(loaded.IsNewInstall);
        Assert.Equal((UiThemes.Nebula, Loc.Spanish, "#38A8FF", 120),
            (loaded.Theme, loaded.Language, loaded.PrimaryColor, loaded.ActiveCoverScalePercent));
    }

    [Fact]
    public void A_file_from_an_older_build_moves_its_theme_and_sizes_onto_todays_themes()
    {
        NoSettingsFile();
        // A version 9 file with a lower-case theme name, null lists, and cover scales keyed by old
        // theme names, two of them spellings of one theme.
        File.WriteAllText(AppPaths.SettingsFile, """
            { "Version": 9, "Theme": "xbox ally", "Collections": null, "CustomApps": null,
              "CoverScaleByTheme": { "Light": 140, "xbox ally": 80, "Xbox Ally": 120 } }
            """);

        var loaded = new SettingsService().Load();

        // Loading migrates to version 11 and maps the old theme name onto XboxAlly.
        Assert.Equal((11, UiThemes.XboxAlly), (loaded.Version, loaded.Theme));
        Assert.Empty(loaded.Collections);
        Assert.Empty(loaded.CustomApps);
        // Light moves to Melrizo; the two Xbox Ally spellings collide and 120 is kept, which is
        // also the active scale.
        Assert.Equal(new Dictionary<string, int> { [UiThemes.Melrizo] = 140, [UiThemes.XboxAlly] = 120 }, loaded.CoverScaleByTheme);
        Assert.Equal(120, loaded.ActiveCoverScalePercent);
    }

    [Fact]
    public void A_first_start_gets_defaults_and_the_full_setup()
    {
        NoSettingsFile();

        var settings = new SettingsService().Load();

        Assert.True(settings.IsNewInstall);
        // With no file the defaults apply: the Lumen theme and the full setup.
        Assert.Equal(UiThemes.Lumen, settings.Theme);
        Assert.Equal(SetupOffer.Full, SetupAssistant.Decide(settings));
    }

    [Fact]
    public void A_save_that_cannot_be_written_reports_false()
    {
        NoSettingsFile();
        // A folder at the settings path makes the write fail. Save must report false rather than
        // throw, and the folder is removed so later tests can write the file.
        Directory.CreateDirectory(AppPaths.SettingsFile);
        try { Assert.False(new SettingsService().Save(new AppSettings())); }
        finally { Directory.Delete(AppPaths.SettingsFile, recursive: true); }
    }

    [Fact]
    public void An_existing_install_is_offered_only_what_it_lacks_and_only_once()
    {
        var linked = new AppSettings
        {
            SteamApiKeyProtected = "k", EpicRefreshTokenProtected = "t",
            GogRefreshTokenProtected = "t", SteamGridDbKeyProtected = "k",
        };
        // Every account linked: nothing to offer.
        Assert.Equal(SetupOffer.None, SetupAssistant.Decide(linked));

        linked.GogRefreshTokenProtected = null;
        // One account missing on an install not yet through setup gets the shorter Improve offer.
        Assert.Equal(SetupOffer.Improve, SetupAssistant.Decide(linked));

        // Once SetupVersion is 1 nothing is offered again, even to a new install.
        linked.SetupVersion = 1;
        Assert.Equal(SetupOffer.None, SetupAssistant.Decide(linked));
        Assert.Equal(SetupOffer.None, SetupAssistant.Decide(new AppSettings { IsNewInstall = true, SetupVersion = 1 }));
    }

    /// <summary>
    /// A null message means accepted. A missing '#' and the 3-digit form pass. A non-hex digit, 4
    /// digits or a too-dark colour are refused with a message naming the field.
    /// </summary>
    [Theory]
    [InlineData("3478f6", "#fff", null)]
    [InlineData("#3478G6", "#FF4354", "Enter the primary color as a 6-digit hex value, like #3478F6.")]
    [InlineData("#3478F6", "#FF43", "Enter the secondary color as a 6-digit hex value, like #FF4354.")]
    [InlineData("#1E2A78", "#FF4354", "The primary color is too dark to see on Melrizo’s background. Try a lighter one.")]
    [InlineData("#3478F6", "#202020", "The secondary color is too dark to see on Melrizo’s background. Try a lighter one.")]
    public void Typed_accent_colors_are_checked(string primary, string secondary, string? message)
    {
        Assert.Equal(message, ThemeService.Validate(primary, secondary));
    }

    [Fact]
    public void Every_color_melrizo_offers_passes_its_own_check()
    {
        // Gathers every pair Melrizo offers, including single swatches paired with themselves and
        // the suggested pair for each theme's backgrounds.
        var pairs = ThemeService.Presets.Select(p => (p.Primary, p.Secondary))
            .Concat(ThemeService.Swatches.Select(s => (s, s)))
            .Concat(UiThemes.MelrizoColors.Select(c => (c.Primary, c.Secondary)))
            .Concat(UiThemes.All.SelectMany(t => AppSettings.BackgroundChoices(t).Select(b => UiThemes.SuggestedColors(t, b))));

        Assert.All(pairs, p => Assert.Null(ThemeService.Validate(p.Item1, p.Item2)));
    }

    [Fact]
    public void Size_steps_wrap_and_snap_and_only_a_change_is_announced()
    {
        var choices = UiSizing.InterfaceChoices;
        // Next moves to the following step, wraps from the last to the first, and from a value
        // between steps goes to the step above.
        Assert.Equal(choices[1], UiSizing.Next(choices, choices[0]));
        Assert.Equal(choices[0], UiSizing.Next(choices, choices[^1]));
        Assert.Equal(choices[2], UiSizing.Next(choices, choices[1] + 1));
        Assert.Equal("Normal", UiSizing.InterfaceName(100));

        // UiSizing is static, so the handler is removed before asserting.
        int raised = 0;
        void Count() => raised++;
        UiSizing.Changed += Count;
        // The second identical Set raises nothing; percentages are stored as factors, 115 as 1.15.
        UiSizing.Set(115, 80);
        UiSizing.Set(115, 80);
        UiSizing.Changed -= Count;
        Assert.Equal((1, 1.15, 0.8), (raised, UiSizing.Interface, UiSizing.Covers));
    }

    [Fact]
    public void Button_glyphs_follow_the_controller_family()
    {
        var pad = GlyphSet.For(ControllerFamily.PlayStation);

        // Glyph sets are cached per family.
        Assert.Same(pad, GlyphSet.For(ControllerFamily.PlayStation));
        Assert.Equal(["✕"], pad.Hints[0].Keys);
        Assert.Equal("", GlyphSet.For(ControllerFamily.Keyboard).Stick);
        Assert.Equal("A", GlyphSet.For(ControllerFamily.Unknown).Confirm);
    }
}
