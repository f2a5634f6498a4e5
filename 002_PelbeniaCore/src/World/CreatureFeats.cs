using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The feats a creature has, for scripts asking about them.</summary>
public readonly struct CreatureFeats
{
    private readonly CreatureObject creature;
    public CreatureFeats(CreatureObject creature) => this.creature = creature;

    /// <summary>Whether the creature has the feat.</summary>
    public bool Contains(int feat) => creature.HasFeat(feat);
}
