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
    /// Leaves a game's chosen installation record as an older build that shipped only the given
    /// mods would (only they offered), and opens the mods offer as it comes after an update. False
    /// when the game has no installation chosen.
    /// </summary>
    public bool OfferAsAfterUpdateFrom(GameKind game, IReadOnlyList<string> ids)
    {
        if (Chosen(game) is not { } record) return false;
        _paths.Sources().Choose(record with { Mods = record.Mods with { Offered = ids } });
        OfferMods(Chosen(game)!, afterUpdate: true);
        return true;
    }
}
