namespace Pelbenia.Core.World;

/// <summary>
/// A swing (or counterattack) committed to the combat round slot it will
/// fire in.
/// </summary>
public sealed partial record ScheduledAttack(
    GameObject Target,
    int? AnimationRow = null,
    int? ForcedResult = null,
    int? ForcedDamage = null,
    int Feat = -1,
    ItemUse? Use = null,
    EquipChange? Equip = null,
    SpellCast? Cast = null,
    bool SwitchWeapons = false,
    GameObject? MayApproach = null,
    bool NoRoundWait = false)
{
    /// <summary>
    /// A cutscene attack (CutsceneAttack) is the one that carries its result forced.
    /// </summary>
    public bool Cutscene => ForcedResult is not null;

    /// <summary>
    /// Movement triggered by a feat may close the gap to this target.
    /// </summary>
    public bool ApproachAllowed => MayApproach is not null && MayApproach == Target;

    /// <summary>
    /// An attack slot with nothing attached is a bare attack.
    /// </summary>
    public bool Plain => Use is null && Equip is null && Cast is null
                         && Feat < 0 && !SwitchWeapons;
}

/// <summary>
/// Weapon change queued into an attack slot.
/// </summary>
public sealed record EquipChange(ItemObject Item, int Slot, bool Unequip = false, bool Instant = false);

/// <summary>
/// The production command a combat fire event lowers into.
/// </summary>
public readonly record struct CombatQueueEntry(CombatQueueKind Kind,
    int Id = -1, ItemObject? Item = null)
{
    /// <summary>A normal attack roll.</summary>
    public static CombatQueueEntry Attack => new(CombatQueueKind.Attack);

    /// <summary>The command form of a scheduled attack payload.</summary>
    public static CombatQueueEntry Of(ScheduledAttack scheduled)
    {
        // The first match wins, so a slot carrying several payloads lowers to only one command.
        // The order is switch, item, power, equip, feat, then a plain attack.
        if (scheduled.SwitchWeapons)
            return new(CombatQueueKind.SwitchWeapons);
        if (scheduled.Use is { } use)
            return new(CombatQueueKind.Item, Item: use.Item);
        // The spell goes into Id, while item commands carry the item and keep Id at -1.
        if (scheduled.Cast is { } cast)
            return new(CombatQueueKind.Power, cast.Spell);
        if (scheduled.Equip is { } equip)
            return new(equip.Unequip ? CombatQueueKind.Unequip : CombatQueueKind.Equip,
                Item: equip.Item);
        // A feat of 0 counts as a feat. Only negative values mean no feat.
        return scheduled.Feat >= 0
            ? new(CombatQueueKind.Feat, scheduled.Feat)
            : Attack;
    }
}

    /// <summary>
    /// The authored damage modifier pieces.
    /// </summary>
    public sealed class DamageBonusParts
    {
        /// <summary>
        /// Every field defaults to 0, so unset parts add nothing.
        /// </summary>
        public int Strength { get; set; }
        public int Roll { get; set; }
        public int Specialization { get; set; }
        public int Bonus { get; set; }
        public int SneakAttack { get; set; }
        public int Toughness { get; set; }
        public int WookieeToughness { get; set; }
        public int MiscEffect { get; set; }
    }

    /// <summary>
    /// An animation clip and whether it is walk-paced.
    /// </summary>
    public readonly record struct InjuredMotionClip(string Name, bool WalkPaced);

/// <summary>
/// Registered animation event names, which the engine matches against clips
/// case-insensitively.
/// </summary>
public static class AnimationEventNames
{
    public const string Footstep = "snd_footstep";
    public const string Hit = "hit";
    public const string HitGround = "snd_hitground";
    public const string SwingShort = "swingshort";
    public const string SwingLong = "swinglong";
    public const string SwingTwirl = "swingtwirl";
    public const string Clash = "clash";
    public const string Contact = "contact";
    public const string HitParry = "hitparry";

    /// <summary>
    /// Null on both sides compares equal. Null against a name compares unequal without throwing.
    /// </summary>
    public static bool Is(string name, string registered)
        => string.Equals(name, registered, StringComparison.OrdinalIgnoreCase);
}
