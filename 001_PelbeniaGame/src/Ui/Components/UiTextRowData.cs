/*
 * Immutable row value carrying display text, a color role that defaults to body text, and an
 * optional detail string that defaults to empty.
 */
using Godot;

#nullable enable

namespace Pelbenia.Game.Ui.Components;

public readonly record struct UiTextRowData
{
    /// <summary>
    /// The defaults apply only through this constructor; default(UiTextRowData) leaves Text and
    /// Detail null.
    /// </summary>
    public UiTextRowData(string Text, UiColorRole Color = UiColorRole.BodyText, string Detail = "") { this.Text = Text; this.Color = Color; this.Detail = Detail; }
    public string Text { get; init; }
    public UiColorRole Color { get; init; }
    public string Detail { get; init; }
    /// <summary>
    /// Unpacks in the order Text, Color, Detail.
    /// </summary>
    public void Deconstruct(out string Text, out UiColorRole Color, out string Detail) { Text = this.Text; Color = this.Color; Detail = this.Detail; }
}
