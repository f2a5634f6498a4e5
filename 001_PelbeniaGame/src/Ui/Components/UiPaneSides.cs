using System;

namespace Pelbenia.Game.Ui.Components;

/// <summary>The sides of a table pane that get a rule (see <see cref="UiTable.PaneSides"/>).</summary>
[Flags]
public enum UiPaneSides
{
    None = 0,
    Top = 1,
    Bottom = 2,
    Left = 4,
    Right = 8,
}
