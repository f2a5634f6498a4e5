using Godot;
namespace Pelbenia.Game.Gui;

/// <summary>
/// Immutable description of a single row in a menu.
/// </summary>
public sealed record GuiRow(
    string Text,                  // display text (main label)
    Texture2D? Icon = null,       // optional icon
    Color? Color = null,          // optional tint
    bool Selected = false,        // whether the row is the selected one
    bool? Checked = null,         // non-null renders a toggle
    object? Data = null,          // opaque payload carried by the row
    bool Stepper = false,         // renders the row as a value stepper
    bool TextOnly = false,        // renders the row as text only
    bool Disabled = false         // marks the row as disabled
);
