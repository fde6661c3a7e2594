namespace Melrizo.Services.SaveSync;

/// <summary>
/// Where the emulators that cover most non-Steam games keep their saves.
/// None of these folders can be worked out from the game's own folder — a RetroArch
/// core keeps its saves under the RetroArch install, not beside the rom — so the
/// manifest cannot name them either. The folder that must already exist is what
/// gates a guess: on a PC without RetroArch there is nothing to find, so the rule
/// reports nothing rather than inventing a path the user would then be asked about.
/// </summary>
public static class EmulatorSaves
{
    /// <summary>
    /// Each program name is a prefix. Patterns stay unexpanded so they mean the same thing on
    /// another PC. Since the program is the emulator, &lt;game&gt; is the emulator's own folder.
    /// </summary>
    private static readonly (string Program, string[] Folders)[] Rules =
    {
        ("retroarch", new[] { "<game>/saves", "<game>/states" }),

        ("dolphin", new[]
        {
            "<winDocuments>/Dolphin Emulator/GC",
            "<winDocuments>/Dolphin Emulator/Wii/title",
            "<winAppData>/Dolphin Emulator/GC",
            "<winAppData>/Dolphin Emulator/Wii/title",
            "<game>/User/GC",
            "<game>/User/Wii/title",
        }),

        ("pcsx2", new[] { "<winDocuments>/PCSX2/memcards", "<game>/memcards" }),

        ("rpcs3", new[] { "<game>/dev_hdd0/home/00000001/savedata" }),

        ("yuzu", new[] { "<winAppData>/yuzu/nand/user/save", "<game>/user/nand/user/save" }),
        ("suyu", new[] { "<winAppData>/suyu/nand/user/save", "<game>/user/nand/user/save" }),
        ("sudachi", new[] { "<winAppData>/sudachi/nand/user/save", "<game>/user/nand/user/save" }),
        ("citron", new[] { "<winAppData>/citron/nand/user/save", "<game>/user/nand/user/save" }),
        ("eden", new[] { "<winAppData>/eden/nand/user/save", "<game>/user/nand/user/save" }),

        // Ryujinx's own folder, and the one it uses when run portable.
        ("ryujinx", new[] { "<winAppData>/Ryujinx/bis/user/save", "<game>/portable/bis/user/save" }),

        ("cemu", new[] { "<game>/mlc01/usr/save", "<winAppData>/Cemu/mlc01/usr/save" }),

        ("ppsspp", new[] { "<game>/memstick/PSP/SAVEDATA", "<winDocuments>/PPSSPP/PSP/SAVEDATA" }),

        ("duckstation", new[] { "<winDocuments>/DuckStation/memcards", "<game>/memcards" }),

        ("shadps4", new[] { "<game>/user/savedata", "<winAppData>/shadPS4/savedata" }),

        ("xenia", new[] { "<winDocuments>/Xenia/content", "<game>/content" }),

        ("flycast", new[] { "<game>/data" }),

        ("melonds", new[] { "<game>/saves" }),
        ("mgba", new[] { "<game>/saves" }),
        ("snes9x", new[] { "<game>/Saves" }),
        ("project64", new[] { "<game>/Save" }),
    };

    /// <param name="program">The executable the game launches.</param>
    public static List<string> PatternsFor(string? program, PathContext context)
    {
        var found = new List<string>();
        if (string.IsNullOrWhiteSpace(program)) return found;

        string name;
        // The name is lowercased, so "RetroArch.exe" matches "retroarch".
        try { name = Path.GetFileNameWithoutExtension(program).ToLowerInvariant(); }
        catch (ArgumentException) { return found; }

        // A prefix match lets a build name such as "duckstation-qt-x64" match. Every rule whose
        // prefix fits adds its folders.
        foreach (var (prefix, folders) in Rules)
        {
            if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;

            foreach (var folder in folders)
            {
                var expanded = SavePaths.Expand(folder, context);
                // The pattern is kept, not the expanded path. A placeholder that Expand cannot
                // resolve gives null and is dropped.
                if (expanded != null && Directory.Exists(expanded)) found.Add(folder);
            }
        }
        return found;
    }
}
