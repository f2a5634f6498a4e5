using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The feedback check-list pane: one toggle row per feedback setting of the current
/// game, with labels and descriptions read from the game's string table.
/// </summary>
public sealed class FeedbackOptionsPanel : CheckListPanel
{
    private GameKind Game => Gui.Data.Install.Game;

    /// <summary>
    /// A string reference the game does not map gives an empty label or description, not an error.
    /// </summary>
    private string Text(int k1StrRef) =>
        OptionsStrings.StrRef(Game, k1StrRef) is { } strRef ? Gui.String(strRef) : "";

    /// <summary>
    /// Description is re-read on each selection, while the label is fixed when the rows are built.
    /// </summary>
    protected override IReadOnlyList<Row> CreateRows() =>
        OptionsScreenRows.FeedbackRows(Game).Select(r => new Row(
            Label: Text(r.StrRef),
            Description: () => Text(r.DescriptionStrRef),
            Get: () => Options.Game.Get(r.Key),
            Set: on => Options.Game.Set(r.Key, on))).ToList();

    protected override void Default() => Options.Game.SetFeedbackDefaults(Game);
}
