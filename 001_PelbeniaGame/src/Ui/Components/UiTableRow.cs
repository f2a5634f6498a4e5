using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// One grid row's cells as plain data: the label, an optional icon, an optional value column, a detail, a note, and
/// an optional set of inset content bands. The pagers build these from a page's domain rows and hand them to a
/// <c>SetRows(row =&gt; cells)</c> delegate; <see cref="UiTableRow.ApplyCells"/> writes one onto a built row.
/// </summary>
public readonly record struct UiTableCells(
    string Label,
    Color LabelColor,
    string Value = "",
    Color ValueColor = default,
    string Detail = "",
    Color DetailColor = default,
    Texture2D? Icon = null,
    Color IconModulate = default,
    string Note = "",
    // Inset content bands drawn beneath the label/icon strip. Null for a plain text row.
    IReadOnlyList<string>? Lines = null,
    // Pixels of breathing room above the first band.
    float Band = 0f);

/// <summary>
/// Widths and alignment that shape a table. The pagers set what they need: a section table adds a wide value
/// column and a right pad for the scrollbar; the class-row table adds a narrow value column and a wide detail.
/// </summary>
public readonly record struct UiTableColumns(
    float Padding = 22f,
    int LabelSize = 24,
    int ValueSize = 24,
    float ValueWidth = 0f,
    float DetailWidth = 0f,
    float RightInset = 0f,
    HorizontalAlignment ValueAlign = HorizontalAlignment.Right);
