using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelbenia.Core.Formats.Pe;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Game;

/// <summary>
/// The cursor set behind a resolved game install. An executable keeps its cursors as
/// <c>GROUP_CURSOR</c> resources inside it; a folder install keeps the set loose as plain
/// .cur files named gui_mp_&lt;name&gt;.cur. The id-to-name tables for the folder layout
/// live here.
/// </summary>
public sealed class GameCursorSource
{
    /// <summary>
    /// gui_mp_defaultu.cur, the default pointer, whose presence marks a cursor folder.
    /// </summary>
    private const string Pointer = "gui_mp_defaultu.cur";

    // The names both games share, ids 1-58 in order, up and down state of each cursor.
    private static readonly string[] Shared =
    [
        "defaultu", "defaultd", "walku", "walkd", "invalidu", "invalidd",
        "bashu", "bashd", "bashup", "bashdp", "talku", "talkd", "notalku", "notalkd",
        "followu", "followd", "examineu", "examined", "noexamu", "noexamd",
        "transu", "transd", "dooru", "doord", "useu", "used", "useup", "usedp",
        "magicu", "magicd", "nomagicu", "nomagicd",
        "dismineu", "dismined", "dismineup", "disminedp", "recmineu", "recmined", "recmineup", "recminedp",
        "locku", "lockd", "doorup", "doordp", "selectu", "selectd", "createu", "created",
        "nocreatu", "nocreatd", "killu", "killd", "nokillu", "nokilld", "healu", "heald",
        "nohealu", "noheald",
    ];

    // The first game's order puts the pickup pair at 91/92; the second game's at 59/60.
    private static readonly IReadOnlyDictionary<int, string> K1Names = BuildNames(false);
    /// <summary>
    /// Both tables are built once at type load and shared read-only by every instance.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> TslNames = BuildNames(true);

    /// <summary>
    /// Exactly one of the two sources is set; _resources being null is what marks the folder
    /// layout, and the other members depend on that.
    /// </summary>
    private readonly PeResources? _resources;
    private readonly string? _folder;
    private readonly IReadOnlyDictionary<int, string>? _names;

    private GameCursorSource(PeResources resources)
    {
        _resources = resources;
        Description = "executable";
    }

    private GameCursorSource(string folder, IReadOnlyDictionary<int, string> names)
    {
        _folder = folder;
        _names = names;
        Description = folder;
    }

    /// <summary>Where the set came from, for the log.</summary>
    public string Description { get; }

    /// <summary>Every id the set provides, in order.</summary>
    public IEnumerable<int> Ids => _resources != null
        ? _resources.Ids(PeResources.GroupCursor)
        : _names!.Keys.Where(id => PathUtil.ResolveCaseInsensitive(_folder!, _names![id]) != null).Order();

    /// <summary>
    /// The set the install ships: the executable's resources when the install has one,
    /// otherwise the cursor folder, or null when no cursor folder is found.
    /// </summary>
    public static GameCursorSource? Open(GameInstall install)
    {
        // An executable path always wins, even when a loose cursor folder also exists.
        if (install.ExecutablePath is { } executable)
            return new GameCursorSource(PeResources.Read(executable));
        var folder = CursorFolder(install.RootPath);
        return folder == null ? null : new GameCursorSource(folder, NamesFor(install.Game));
    }

    /// <summary>
    /// One id's cursor: the GROUP_CURSOR resource of the id, or the id's file in the
    /// cursor folder; null when the folder set has no name or no file for the id.
    /// </summary>
    public WindowsCursor? Get(int id)
    {
        if (_resources != null)
            return WindowsCursor.FromGroup(_resources, id);
        // An id outside the table and a listed file missing from disk both give null rather than
        // throwing.
        if (!_names!.TryGetValue(id, out var name)
            || PathUtil.ResolveCaseInsensitive(_folder!, name) is not { } file)
            return null;
        return WindowsCursor.FromCurFile(File.ReadAllBytes(file));
    }

    /// <summary>
    /// The cursor folder beside a game root, or null for a layout that ships none: the
    /// first of JallevexAssets/global/WinCursor, Resources/Cursors and Resources under the
    /// root's parent that holds the default pointer.
    /// </summary>
    public static string? CursorFolder(string rootPath)
    {
        // The path is made full and the trailing separator is trimmed first, because GetParent on
        // "C:/game/" would return "C:/game" instead of its parent.
        var parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath)))?.FullName;
        if (parent == null)
            return null;
        // The order matters: the first candidate that holds the default pointer is used, even if a
        // later one is more complete.
        foreach (var child in new[] { "JallevexAssets/global/WinCursor", "Resources/Cursors", "Resources" })
        {
            var folder = PathUtil.ResolveCaseInsensitive(parent, child);
            // The pointer check stops a plain Resources folder with no cursors from being picked.
            if (folder != null && Directory.Exists(folder)
                && PathUtil.ResolveCaseInsensitive(folder, Pointer) != null)
                return folder;
        }
        return null;
    }

    /// <summary>
    /// A game's id-to-file-name table for the folder layout.
    /// </summary>
    public static IReadOnlyDictionary<int, string> NamesFor(GameKind game)
        => game == GameKind.TSL ? TslNames : K1Names;

    private static Dictionary<int, string> BuildNames(bool tslOrder)
    {
        var names = new Dictionary<int, string>();
        for (var i = 0; i < Shared.Length; i++)
            names[i + 1] = Shared[i];

        // Ranges for the first game are run 59-74, walk 75-90 and pickup 91/92; for the second
        // they are pickup 59/60, run 61-76 and walk 77-92, so both games end at 92 with no
        // overlap.
        var run = tslOrder ? 61 : 59;
        var walk = run + 16;
        var unarmed = tslOrder ? 59 : 91;
        for (var n = 0; n < 16; n++)
        {
            // The two-digit suffix gives names such as arrun00 through arrun15.
            names[run + n] = $"arrun{n:00}";
            names[walk + n] = $"arwalk{n:00}";
        }

        names[unarmed] = "pickupu";

        names[unarmed + 1] = "pickupd";

        // The prefix and the extension are added only here, so Shared and the generated names stay
        // bare.
        return names.ToDictionary(p => p.Key, p => "gui_mp_" + p.Value + ".cur");
    }
}
