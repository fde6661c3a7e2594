using System.Collections.Concurrent;

namespace Melrizo.Services;

/// <summary>
/// The labels printed on the buttons of one controller family (or the keys on a keyboard), so
/// hints and help texts name the button the player actually has. One instance per family, so a
/// refresh that lands on the same family changes nothing.
/// </summary>
public sealed class GlyphSet
{
    private static readonly ConcurrentDictionary<ControllerFamily, GlyphSet> Sets = new();
    private IReadOnlyList<HintItem>? _hints;

    private GlyphSet() { }

    public static GlyphSet For(ControllerFamily family) => Sets.GetOrAdd(family, Create);

    /// <summary>Select or play (the bottom face button).</summary>
    public string Confirm { get; private init; } = "";
    public string Back { get; private init; } = "";
    /// <summary>Opens a game's actions.</summary>
    public string Actions { get; private init; } = "";
    public string Favorite { get; private init; } = "";
    /// <summary>Opens Settings.</summary>
    public string Menu { get; private init; } = "";
    /// <summary>Opens search.</summary>
    public string View { get; private init; } = "";
    public string PrevTab { get; private init; } = "";
    public string NextTab { get; private init; } = "";
    /// <summary>Jumps through the Library by letter, or between Vault platforms.</summary>
    public string PrevJump { get; private init; } = "";
    public string NextJump { get; private init; } = "";
    /// <summary>Shows or hides the hints; empty where there is no right stick.</summary>
    public string Stick { get; private init; } = "";
    public bool IsKeyboard { get; private init; }

    /// <summary>The hint bar along the bottom of the page. Shared: callers copy it before changing it.</summary>
    public IReadOnlyList<HintItem> Hints => _hints ??=
    [
        new([Confirm], Loc.T("Open")),
        new([Back], Loc.T("Back")),
        new([Actions], Loc.T("Actions")),
        new([Favorite], Loc.T("Favorite")),
        new([PrevTab, NextTab], Loc.T("Switch tab")),
        new([View], Loc.T("Search")),
        new([Menu], Loc.T("Settings")),
    ];

    /// <summary>
    /// Nintendo prints A on the right and B at the bottom, so its labels sit on other positions.
    /// An Unknown pad speaks XInput, whose buttons are laid out and named as on an Xbox pad.
    /// </summary>
    private static GlyphSet Create(ControllerFamily family) => family switch
    {
        ControllerFamily.PlayStation => new()
        {
            Confirm = "✕", Back = "○", Actions = "□", Favorite = "△", Menu = "Options", View = "Create",
            PrevTab = "L1", NextTab = "R1", PrevJump = "L2", NextJump = "R2", Stick = "R3",
        },
        ControllerFamily.Switch => new()
        {
            Confirm = "B", Back = "A", Actions = "Y", Favorite = "X", Menu = "+", View = "−",
            PrevTab = "L", NextTab = "R", PrevJump = "ZL", NextJump = "ZR", Stick = "RS",
        },
        ControllerFamily.Keyboard => new()
        {
            Confirm = "Enter", Back = "Esc", Actions = "X", Favorite = "Y", Menu = "Ctrl+5", View = "Ctrl+F",
            PrevTab = "Ctrl+Shift+Tab", NextTab = "Ctrl+Tab", PrevJump = "PgUp", NextJump = "PgDn", Stick = "",
            IsKeyboard = true,
        },
        _ => new()
        {
            Confirm = "A", Back = "B", Actions = "X", Favorite = "Y", Menu = "Menu", View = "View",
            PrevTab = "LB", NextTab = "RB", PrevJump = "LT", NextJump = "RT", Stick = "RS",
        },
    };
}

/// <summary>One entry of a hint bar: the button (or buttons) and what pressing it does.</summary>
public sealed record HintItem(IReadOnlyList<string> Keys, string Label);
