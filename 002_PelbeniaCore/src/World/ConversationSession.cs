using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>
/// One participant's resolved animation for a conversation line: the clip name and, where one
/// applies, the stunt model and clip it plays from.
/// </summary>
/// <param name="Loops">The clip loops.</param>
/// <param name="Lasts">How long the clip plays, or null for no fixed length.</param>
/// <param name="FrameStart">Where playback starts within the clip's timeline.</param>
/// <param name="PlacesAtOrigin">The participant is placed at its origin while the clip plays.</param>
public sealed record ParticipantAnimation(GameObject Participant, string Clip,
    MdlModel? StuntModel, AnimationClip? StuntClip, float StartedAt = 0f, bool Loops = false, float? Lasts = null,
    float FrameStart = 0f, bool PlacesAtOrigin = false)
{
    /// <summary>Where the clip ends -- <c>FrameStart</c> plus <c>Lasts</c>, or null when <c>Lasts</c> is unset.</summary>
    public float? EndsAt => Lasts is { } lasts ? FrameStart + lasts : null;
}

/// <summary>One line of a reply list.</summary>
/// <param name="Index">The reply's index in its list.</param>
/// <param name="Text">The reply's text.</param>
/// <param name="Active">Whether the reply can be chosen.</param>
public sealed record ConversationReply(int Index, string Text, bool Active = true);
