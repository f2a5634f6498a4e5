using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
    /// <summary>
    /// Forgets the installation in use: its record goes, and the setup lists what is left with
    /// nothing chosen. The folder itself is left as it is.
    /// </summary>
    private void Forget(string folder)
    {
        _paths.Sources().Remove(folder);
        Status("forgot " + folder, true);
        RebuildLists();
    }

    /// <summary>
    /// Opens the mods offer for a game's chosen installation as it comes after an update that
    /// brought the given mods: every other mod counts as answered. False when the game has no
    /// installation chosen.
    /// </summary>
    public bool OfferAsAfterUpdateFrom(GameKind game, IReadOnlyList<string> ids)
    {
        if (Chosen(game) is not { } record) return false;
        var answered = LoadCatalog(game).Entries.Select(e => e.Id).Where(id => !ids.Contains(id)).ToList();
        OfferMods(record with { Mods = record.Mods with { Offered = answered } }, afterUpdate: true);
        return true;
    }
}
