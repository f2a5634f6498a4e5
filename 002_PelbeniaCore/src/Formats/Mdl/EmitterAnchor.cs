using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Anchor for P2P_SELF and P2PB_SELF emitters: remembers the model and
/// emitter positions of the first sample, so later renders can shift the
/// particles by how far the owner has moved since.
/// </summary>
public struct EmitterAnchor
{
    private Vector3 _model;
    private Vector3 _emitter;
    private bool _set;

    /// <summary>
    /// Clears the stored anchor so the next shifted render initialises it
    /// fresh. Use on any path break, where a shift across it would move
    /// every particle.
    /// </summary>
    public void Reset()
    {
        _set = false;
    }

    /// <summary>True once an anchor sample has stored Model/Emitter.</summary>
    public readonly bool IsSet => _set;

    /// <summary>
    /// Offset to add to the particles for these flags: nothing unless one of
    /// the bits in 1280 is set; with 0x100 set it follows the model,
    /// otherwise the emitter. The first call stores the anchor and returns zero.
    /// </summary>
    public Vector3 Shift(Vector3 model, Vector3 emitter, uint flags)
    {
        // 1280 is 0x100 | 0x400.
        if ((flags & 1280) == 0)
            return Vector3.Zero;

        if (!_set)
        {
            // The first sample becomes the reference, so nothing shifts on the frame it is taken.
            Store(model, emitter);
            return Vector3.Zero;
        }

        return (flags & 0x100) != 0 ? model - _model : emitter - _emitter;
    }

    /// <summary>
    /// Stores the anchor pair.
    /// </summary>
    public void Store(Vector3 model, Vector3 emitter)
    {
        _model = model;
        _emitter = emitter;
        _set = true;
    }

    /// <summary>
    /// Whether the origin follows the current frame: always for non-P2P
    /// emitters, otherwise only for a targeted, non-bezier one without a
    /// threshold return.
    /// </summary>
    public static bool Refreshes(bool p2p, bool bezier, bool hasTarget, bool thresholdReturn)
    {
        return !p2p || (hasTarget && !bezier && !thresholdReturn);
    }
}
