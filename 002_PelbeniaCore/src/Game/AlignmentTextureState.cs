using System;

namespace Pelbenia.Core.Game;

/// <summary>
/// Bookkeeping for the alignment texture decider: the last seen alignment,
/// whether a decision is pending, and the head and body textures last applied.
/// </summary>
public sealed class AlignmentTextureState
{
    /// <summary>
    /// Starts at 50, so a first poll reading 50 is treated as unchanged unless Pending.
    /// </summary>
    public int LastGoodEvil { get; private set; } = 50;

    public bool Pending { get; set; }

    public string? HeadTexture { get; private set; }

    public string? BodyTexture { get; private set; }

    /// <summary>
    /// A fresh head forces the next Pass to decide even if alignment is unchanged.
    /// </summary>
    public static AlignmentTextureState ForNewHead(bool hasHead) =>
        new() { Pending = hasHead };

    /// <summary>
    /// Keeps alignment and head texture but drops body texture and Pending, since the rebuilt body
    /// no longer shows it.
    /// </summary>
    public AlignmentTextureState AfterBodyRebuild() =>
        new() { LastGoodEvil = LastGoodEvil, HeadTexture = HeadTexture };

    /// <summary>
    /// Applies a poll result. False means nothing to do: the alignment is
    /// unchanged and not pending, or there is no head.
    /// </summary>
    public bool Pass(int goodEvil, bool hasHead)
    {
        if (!Pending && goodEvil == LastGoodEvil)
        {
            return false;
        }

        // Recorded even without a head, so a later head sees no change unless marked Pending.
        LastGoodEvil = goodEvil;
        if (!hasHead)
        {
            return false;
        }

        // Pending stays set when there is no head, so the decision waits for one.
        Pending = false;
        return true;
    }

    /// <summary>
    /// The first half of <see cref="Pass"/>, for a decider that looks at
    /// something else between the two: false when the alignment is unchanged
    /// and not pending; otherwise the alignment is recorded.
    /// </summary>
    public bool Open(int goodEvil)
    {
        if (!Pending && goodEvil == LastGoodEvil)
        {
            return false;
        }

        LastGoodEvil = goodEvil;
        return true;
    }

    /// <summary>
    /// The second half of <see cref="Pass"/>: without a head the decision
    /// stays pending; with one it is taken.
    /// </summary>
    public bool HeadPart(bool hasHead)
    {
        if (!hasHead)
        {
            return false;
        }

        Pending = false;
        return true;
    }

    /// <summary>
    /// Resolves the textures to apply against whatever the last decision
    /// applied, returning whether anything visibly changed.
    /// </summary>
    public bool Apply(AlignmentTextureSet set)
    {
        // Restore yields null, meaning no override; Keep carries the current texture forward.
        string? Next(AlignmentTexture change, string? current) => change.Action switch
        {
            AlignmentTextureAction.Restore => null,
            AlignmentTextureAction.Replace => change.Texture,
            _ => current
        };

        var nextHead = Next(set.Head, HeadTexture);
        var nextBody = Next(set.Body, BodyTexture);
        // Compared ignoring case, so "Hair.dds" replacing "hair.dds" counts as unchanged.
        var changed = !string.Equals(nextHead, HeadTexture, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(nextBody, BodyTexture, StringComparison.OrdinalIgnoreCase);
        HeadTexture = nextHead;
        BodyTexture = nextBody;
        return changed;
    }
}
