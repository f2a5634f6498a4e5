using System.Globalization;
using Pelbenia.Core.World.Commands;

namespace Pelbenia.Core.Automation;

/// The hook's read of the in-game targeting mark - the HUD screen transform that
/// turns a world target's position into the corner brackets on its head. Kind is
/// "quest-keyed" for the keyed marks (PM icons in combat, quest/detect markers), which
/// fade as an approach resolves, and "proximity" for an in-range StatusAlert name
/// - the default radar poke in combat. Hidden between targets; rect and degrees
/// are absent while hidden.
public readonly record struct HudMark(bool Shown, string Target, string Kind, ScreenRect? Rect, float? Degrees)
{
    /// <summary>
    /// Target and Kind read "none" so a hidden mark prints the same as the field reader does.
    /// </summary>
    public static HudMark None { get; } = new(false, "none", "none", null, null);
}

/// The `mark` fields, single-sourced - the command and its tests both read here.
public static class HudMarkField
{
    public const string Fields = "target|shown|kind|rect|degrees";
    /// <summary>
    /// A null field reads as "target"; every field but "shown" reads "none" while the mark is
    /// hidden, whatever it still holds.
    /// </summary>
    public static string Read(HudMark mark, string field) => (field?.ToLowerInvariant() ?? "target") switch
    {
        "target" => mark.Shown ? mark.Target : "none",
        "shown" => mark.Shown ? "1" : "0",
        "kind" => mark.Shown ? mark.Kind : "none",
        "rect" => mark.Shown && mark.Rect is { } r ? r.ToString() : "none",
        "degrees" => mark.Shown && mark.Degrees is { } d
            ? d.ToString("0", CultureInfo.InvariantCulture) : "none",
        var other => throw new ConsoleException($"unknown field '{other}' (fields: {Fields})"),
    };

    /// Reads what the keyed form `mark <field>` asked for: exactly one field after the
    /// mark.
    public static string ReadKeyed(HudMark mark, IReadOnlyList<string> keys)
        => keys.Count != 1
            ? throw new ConsoleException($"one field after the mark ({Fields})")
            : Read(mark, keys[0]);
}
