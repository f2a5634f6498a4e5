using System;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Scene;

/// <summary>
/// Whether a model node carries a haze emitter: a fountain of fog or smoke that hangs where its
/// plane does.
/// </summary>
public static class HazeEmitters {
    /// <summary><c>fSize</c> floor.</summary>
    public const float MinSize = 4f;

    /// <summary>Floor for the larger of the emitter's x and y sizes.</summary>
    public const float MinAreaCm = 200f;

    /// <summary><c>fLife</c> at or above this passes the area rule outright.</summary>
    public const float LongLife = 10f;

    /// <summary><c>fVelocity</c> refusal.</summary>
    public const float MaxVelocity = 1.5f;

    /// <summary><c>fVelocity + fRandomVelocity</c> refusal.</summary>
    public const float MaxSpeed = 3f;

    /// <summary><c>fLife</c> floor, for a non-negative life.</summary>
    public const float MinLife = 1f;

    /// <summary>
    /// How a model node's emitter draws as haze (kinds on <see cref="HazeKind"/>), or none: a
    /// fountain with no chunk and flag bit 0 clear, on a normal quad (<see cref="HazeKind.Standing"/>)
    /// or a billboarded one (<see cref="HazeKind.Sheet"/>), refused when a keyed birth rate leaves
    /// it emitting nothing. Every rule it fails is set in <paramref name="failed"/>, and any
    /// failure makes it none.
    /// </summary>
    public static HazeKind Check(MdlEmitter e, in HazeFields f, HazeOwner owner, float? keyedBirthRate, out HazeRules failed) {
        // Early returns leave failed at None: those emitters are not haze candidates at all, so no
        // rule failures are recorded for them.
        failed = HazeRules.None;

        if (e.ChunkName.Length > 0 || !e.Update.StartsWith("Fountain", StringComparison.OrdinalIgnoreCase)
            || (e.Flags & 1u) != 0)
            return HazeKind.None;

        // A normal quad the file names as such stands; a billboarded one is a sheet.
        EmitterRender render = EmitterQuad.Parse(e.Render);
        // Requires the literal name as well, so a render string that parses to Normal only as a
        // fallback does not count as standing.
        bool standing = render == EmitterRender.Normal
            && e.Render.StartsWith("Normal", StringComparison.OrdinalIgnoreCase);
        bool sheet = render is EmitterRender.BillboardToLocalZ or EmitterRender.BillboardToWorldZ;
        // Only a keyed birth rate can refuse here; with none, a zero static birth rate passes this
        // step.
        if (!(standing || sheet)
            || (keyedBirthRate is float keyed && Math.Max(f.BirthRate, keyed) <= 0))
            return HazeKind.None;

        if (!Texture(e.Texture)) failed |= HazeRules.Texture;
        if (!e.Blend.StartsWith("Normal", StringComparison.OrdinalIgnoreCase))
            failed |= HazeRules.Blend;

        if (f.Size < MinSize)
            failed |= HazeRules.Size;

        // A negative life counts as long-lived, so it passes the area rule just as a life of 10 or
        // more does.
        if (Math.Max(f.XSize, f.YSize) < MinAreaCm && !(f.Life >= LongLife || f.Life < 0))
            failed |= HazeRules.Area;

        // Refused on either test: a steady velocity over 1.5, or velocity plus random velocity
        // over 3.
        if (f.Velocity > MaxVelocity || f.Velocity + f.RandomVelocity > MaxSpeed)
            failed |= HazeRules.Speed;

        // A negative life is exempt from the minimum-life rule; only lives from 0 up to just under
        // 1 fail it.
        if (f.Life < MinLife && f.Life >= 0)
            failed |= HazeRules.Life;

        if (owner == HazeOwner.Transient)
            failed |= HazeRules.Owner;

        // All rules are evaluated before this point, so failed lists every rule the emitter
        // misses, not just the first.
        if (failed != HazeRules.None)
            return HazeKind.None;

        return standing ? HazeKind.Standing : HazeKind.Sheet;
    }

    /// <summary>
    /// Whether this node's emitter is a standing fountain haze: the <see cref="Check"/> test for
    /// a room-owned emitter, unkeyed.
    /// </summary>
    public static bool Standing(MdlNode node) {
        // Passing null for the keyed rate skips the birth-rate refusal entirely.
        if (node.Emitter is MdlEmitter e)
            return Check(e, HazeFields.Of(node), HazeOwner.Room, null, out _) == HazeKind.Standing;
        return false;
    }

    /// <summary>
    /// Whether a kind draws as a volume: standing haze owned by a room.
    /// </summary>
    public static bool DrawsAsVolume(HazeKind kind, HazeOwner owner)
        => kind == HazeKind.Standing && owner == HazeOwner.Room;

    /// <summary>
    /// Whether a texture file name reads as fog or smoke: smoke, sand, mist, fog, cloud or dust,
    /// matched anywhere in the name.
    /// </summary>
    public static bool Texture(string texture)
        => texture.Contains("smoke", StringComparison.OrdinalIgnoreCase)
            || texture.Contains("sand", StringComparison.OrdinalIgnoreCase)
            || texture.Contains("mist", StringComparison.OrdinalIgnoreCase)
            || texture.Contains("fog", StringComparison.OrdinalIgnoreCase)
            || texture.Contains("cloud", StringComparison.OrdinalIgnoreCase)
            || texture.Contains("dust", StringComparison.OrdinalIgnoreCase);
}
