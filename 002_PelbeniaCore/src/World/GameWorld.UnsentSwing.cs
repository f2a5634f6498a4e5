/*
 * Holds one swing's data as a private record struct. Its constructor values are copied into
 * properties, where Serial, Grunt and Ended can change after creation and the rest are init-only.
 */
namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private record struct UnsentSwing(CreatureObject Attacker, int Serial, bool Grunt, bool Visual,
        int Feat, int WeaponClass, bool Ranged, bool Ended)
    {
        public CreatureObject Attacker { get; init; } = Attacker;
        public int Serial { get; set; } = Serial;
        public bool Grunt { get; set; } = Grunt;
        public bool Visual { get; init; } = Visual;
        public int Feat { get; init; } = Feat;
        public int WeaponClass { get; init; } = WeaponClass;
        public bool Ranged { get; init; } = Ranged;
        public bool Ended { get; set; } = Ended;
    }
}
