using System;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// An object's sound request, played when the leader is in the same area and within range.
    /// </summary>
    public sealed class PlaySoundAction : ObjectAction
    {
        /// <summary>
        /// Squared range of 1000 m, compared with squared distances to avoid a square root.
        /// </summary>
        public const float RangeSquared = 1_000_000f;

        public PlaySoundAction(string sound)
        {
            Sound = sound;
        }

        internal override int ActionId => 23;

        internal override SavedAction Save(GameWorld world) => Node(ActionId, ActionParameter.String(Sound));

        /// <summary>The resref of the sound to play.</summary>
        public string Sound { get; }

        public override bool Update(GameWorld world, GameObject self, float dt)
        {
            var party = world.Leader;
            // Skipped, not queued again, when the leader is away or too far; the request is
            // dropped.
            if (party is null || party.AreaId != self.AreaId
                || Vector3.DistanceSquared(party.Position, self.Position) > RangeSquared)
                return true;
            world.PlaySoundAt(Sound, self.Position, SoundGroup.ScriptedPlaySound, self, "PlaySound",
                self.Kind is not (ObjectKind.Creature or ObjectKind.Door or ObjectKind.Placeable), null);
            return true;
        }
    }

    /// <summary>
    /// A map note: a grid position and heading.
    /// </summary>
    public struct MapMarker
    {
        /// <summary>Grid coordinates; negative when the spot is unset.</summary>
        public int X;
        public int Y;
        public float Heading;

        /// <summary>
        /// Only X is tested for unset.
        /// </summary>
        public readonly bool Unset => X < 0;
    }

    /// <summary>
    /// One area's revealed cells at a given resolution.
    /// </summary>
    public sealed record AreaFogState(int ResX, int ResY, uint[] Words);
}
