using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// One row's cells, handed to a table by the screen that owns their
/// <em>meaning</em>. The table decides positions; the screen decides colour
/// and content.
/// </summary>
public readonly record struct UiTableCells(
    string Label, Color LabelColor,
    string Value = "", Color ValueColor = default,
    string Detail = "", Color DetailColor = default,
    Texture2D? Icon = null, Color IconModulate = default,
    /// <summary>text for the note column</summary>
    string Note = "",
    /// <summary>extra lines in the note column (intent forecasts)</summary>
    IReadOnlyList<string>? Lines = null,
    /// <summary>fraction of the table's width to fill behind the row, 0..1</summary>
    float Band = 0f);
