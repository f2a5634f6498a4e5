using System;

namespace Pelbenia.Game.Ui.Components;

/// <summary>The states a box can be drawn in; several can hold at once (see <see cref="UiStyle.State"/>).</summary>
[Flags]
public enum UiVisualState
{
    Rest = 0,
    Focused = 1,
    Selected = 2,
    Disabled = 4,
    New = 8,
}
