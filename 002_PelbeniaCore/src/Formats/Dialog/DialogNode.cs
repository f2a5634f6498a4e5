using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Formats.Dialog;

/// <summary>One node of a dialog, an entry or a reply.</summary>
public sealed class DialogNode
{
    private readonly string? voiceResRef;

    private readonly bool? showTextFlag;

    public required int Index { get; init; }

    public required LocString Text { get; init; }

    public required string Speaker { get; init; }

    public required string Listener { get; init; }

    /// <summary>The action that fires when this node is read, or none.</summary>
    public required DialogScript Script { get; init; }

    /// <summary>
    /// The node's second action, with its own parameter set.
    /// </summary>
    public required DialogScript Script2 { get; init; }

    /// <summary>
    /// The resref the engine plays the voice-over from when it is not overridden.
    /// </summary>
    public required string VoResRef { get; init; }

    /// <summary>The sound resref, which takes precedence over <see cref="VoResRef"/> when set.</summary>
    public required string Sound { get; init; }

    /// <summary>What is actually loaded for playback.</summary>
    public string VoiceResRef
    {
        // An explicitly set value wins; otherwise Sound is preferred over VoResRef, and an empty
        // result means no voice.
        get => voiceResRef is { } resolved
            ? resolved
            : Sound.Length > 0 ? Sound : VoResRef;
        init => voiceResRef = value;
    }

    /// <summary>
    /// Whether <see cref="VoiceResRef"/> was chosen from the alienvo table rather than read off the node.
    /// </summary>
    /// <remarks>
    /// K1 never consults the tables and the flag is only ever false there.
    /// </remarks>
    public bool IsAlienVoice { get; init; }

    /// <summary>
    /// Bit 1 and bit 2 feed ForcesText: text is forced when bit 2 is set or bit 1 is clear.
    /// </summary>
    public int SoundExists { get; init; }

    public int AlienRaceNode { get; init; }

    public int Emotion { get; init; }

    public bool ForcesText { get; init; }

    public bool ShowTextFlag
    {
        // Unless set, text shows when there is no voice or the voice comes from Sound.
        get => showTextFlag ?? (VoiceResRef.Length == 0 || Sound.Length > 0);
        init => showTextFlag = value;
    }

    /// <summary>How long to hold before the line, null when the field is absent.</summary>
    /// <remarks>
    /// The 0xffffffff that marks "absent" is decoded here, so a null really does mean absent.
    /// </remarks>
    public required float? Delay { get; init; }

    public required int CameraAngle { get; init; }

    public required int CameraId { get; init; }

    public required int CameraAnimation { get; init; }

    public required float? CameraFieldOfView { get; init; }

    public int CameraVideoEffect { get; init; } = -1;

    /// <summary>What the frame does while the line is on screen.</summary>
    /// <remarks>
    /// Read from the FadeType, FadeColor, FadeDelay and FadeLength fields.
    /// </remarks>
    public DialogFade Fade { get; init; } = DialogFade.None;

    public required int WaitFlags { get; init; }

    public float CamHeightOffset { get; init; }

    public float TarHeightOffset { get; init; }

    public required IReadOnlyList<DialogAnimation> Animations { get; init; }

    public required string Quest { get; init; }

    public required int QuestEntry { get; init; }

    public int PlotIndex { get; init; }

    public float PlotXPPercentage { get; init; }

    public bool Unskippable { get; init; }

    /// <summary>
    /// The lines to move to when this node finishes, replies for an entry and entries for a reply.
    /// </summary>
    public required IReadOnlyList<DialogLink> Links { get; init; }

    /// <summary>
    /// A StringRef of uint.MaxValue with no substrings means the node carries no text.
    /// </summary>
    public bool HasText => Text.StringRef != uint.MaxValue || Text.Substrings.Count > 0;
}
