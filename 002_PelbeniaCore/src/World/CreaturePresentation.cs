/*
 * Holds one creature's display state as plain properties with no logic of their own. Most setters
 * are internal, so only this assembly writes them while renderers read them. GroundTilts,
 * EffectIconsVersion, HeadArc and HeadColumns can be set from anywhere.
 */
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

// how one creature is shown: the animation state the renderers read, the
// direction it looks, the effect icons it wears and its stealth looks
public sealed class CreaturePresentation
{
    public bool GroundTilts { get; set; }

    public GameObject? HeadLookTarget { get; internal set; }
    public float HeadLookRange { get; internal set; }
    public int HeadLookSerial { get; internal set; }
    public int FacingSnapSerial { get; internal set; }

    public int JumpSerial { get; internal set; }
    public int ScriptJumpSerial { get; internal set; }
    internal JumpAction? ShownJump { get; set; }
    internal Vector3 ShownJumpSpot { get; set; }
    internal float ShownJumpFacing { get; set; }
    public int ShownJumpSerial { get; internal set; }
    public float PathClipEase { get; internal set; }
    public bool RunShowsWalk { get; internal set; }

    public float MotionSpeed { get; internal set; }
    public float MotionLoopDistance { get; internal set; }
    public bool PathMotion { get; internal set; }
    public bool PathMotionHeld { get; internal set; }
    public float PathClipSpeed { get; internal set; }
    public float PathStillSeconds { get; internal set; }
    public CreatureMotion PlanKeptMotion { get; internal set; }
    public double PathMotionTime { get; internal set; }
    public int HandItemsShownSerial { get; internal set; }
    public string? SideOverlay { get; internal set; }
    public int SideOverlaySerial { get; internal set; }
    public bool SideOverlayWhileScripted { get; internal set; }
    public float? AnimationOverlayCut { get; internal set; }
    internal System.ValueTuple<string, double>? QueuedFlinch { get; set; }
    internal int FlourishSerial { get; set; } = -1;
    /// <summary>
    /// This queue is made once and has no setter, so callers change its contents but never replace
    /// it. Each entry pairs a double with an int serial.
    /// </summary>
    internal Queue<(double queue, int serial)> QueuedFlourishes { get; } = new();
    public int EffectIconsVersion { get; set; }
    /// <summary>
    /// The list has no setter and is edited in place. EffectIconsVersion is a separate public
    /// counter beside it.
    /// </summary>
    public List<int> EffectIcons { get; } = new();
    /// <summary>
    /// Starts true, unlike a bool's default of false.
    /// </summary>
    public bool AnimationOverLoop { get; internal set; } = true;
    public float HeadArc { get; set; } = 40f;
    public HeadLookColumns HeadColumns { get; set; } = HeadLookColumns.Default;

    public bool StealthShown { get; internal set; }

    /// <summary>
    /// Created with room for one entry, so a single stealth look fits without the list growing.
    /// </summary>
    public List<(long id, int look)> StealthLooks { get; } = new(1);
}
