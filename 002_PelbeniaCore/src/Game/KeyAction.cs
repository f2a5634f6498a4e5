namespace Pelbenia.Core.Game;

/// <summary>One row of keymapping.2da.</summary>
public sealed record KeyAction(
    int Row,
    string Label,
    int Event,
    KeyHalf Half,
    string Name,
    int? ActionStrRef,
    int? DescStrRef,
    int Page,
    int SortPos,
    bool Remappable,
    bool ForceDisplay,
    bool Disabled,
    InputContexts Contexts,
    int? Default,
    int? Language0,
    int EventType,
    (int First, int Floor)? Repeat,
    (float Max, float Min)? Scale)
{
    /// <summary>The axis a half stands for, null for a whole effect.</summary>
    public char? Axis => Half switch { KeyHalf.A => 'A', KeyHalf.B => 'B', _ => null };

    /// <summary>Whether the action selector offers it: not disabled, and either remappable or always shown.</summary>
    public bool Listed => !Disabled && (Remappable || ForceDisplay);

    /// <summary>Whether the row is locked — a ForceDisplay row.</summary>
    public bool Locked => ForceDisplay;

    /// <summary>The options key its effect is stored under, axis effects under their own.</summary>
    public string IniKey => OptionsSchema.KeymappingKey(Event, Axis);
}
