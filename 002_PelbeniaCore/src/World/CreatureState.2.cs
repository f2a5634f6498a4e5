/*
 * Captures a creature into a plain state object for a character save, writes that state back over
 * a creature, and holds the load plan and two repair steps used when a save is loaded.
 * CreatureState.Of reads the live creature and subtracts the hit and force points that the world
 * reports as not carried. ApplyTo rewrites stats, classes, items, locals, scripts and effects onto
 * another creature, working through the world. SaveLoadPlan only carries data that a load must
 * follow up with. The two repairs edit raw GFF structs in place: one moves equipped items out of
 * locked weapon-hand slots and returns them, and the other adds a missing feat entry.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// What a character save carries about one creature, captured from the
    /// loaded creature and restored over a fresh instance of its template.
    /// Hit and force points are stored without the share that isn't carried.
    /// </summary>
    public sealed class CreatureState
    {
        public string Template { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Name { get; set; } = "";
        public int Appearance { get; set; }
        public int Gender { get; set; }
        public int PortraitId { get; set; } = -1;
        /// <summary>int[6], Str..Cha.</summary>
        public int[] Abilities { get; set; } = { 10, 10, 10, 10, 10, 10 };
        public int[] Skills { get; set; } = new int[8];
        public List<int> Feats { get; set; } = new();
        public int GoodEvil { get; set; } = 50;
        public int? BaseAlignment { get; set; }
        public int SoundSet { get; set; }
        public int SkillPoints { get; set; }
        public int AiStyle { get; set; }
        public int NaturalArmor { get; set; }
        public int CurrentHitPoints { get; set; }
        public int MaxHitPoints { get; set; }
        public int CurrentForcePoints { get; set; }
        public int MaxForcePoints { get; set; }
        public List<(int Class, int Level)> Classes { get; set; } = new();
        public int SubRace { get; set; }
        /// <summary>Inventory without equipped items.</summary>
        public List<ItemState> Inventory { get; set; } = new();
        /// <summary>InvSlot -> item.</summary>
        public Dictionary<int, ItemState> Equipment { get; set; } = new();
        public Dictionary<int, bool> LocalBooleans { get; set; } = new();
        public Dictionary<int, int> LocalNumbers { get; set; } = new();
        /// <summary>Event -> script resref.</summary>
        public Dictionary<string, string> Scripts { get; set; } =
            new(StringComparer.Ordinal);
        public int Gold { get; set; }
        public int Components { get; set; }
        public int Chemicals { get; set; }
        public int Experience { get; set; }
        public int BaseHitPoints { get; set; }
        public int BaseForcePoints { get; set; }
        public int BonusForcePoints { get; set; }
        /// <summary>Fortitude/Reflex/Will modifiers; when absent the creature's own stand.</summary>
        public (int Fort, int Ref, int Will)? SaveBonuses { get; set; }
        public List<LevelRecord> LevelHistory { get; set; } = new();
        /// <summary>Per class index: known power ids.</summary>
        public Dictionary<int, List<int>> KnownPowers { get; set; } = new();
        public List<SpecialAbility> SpecialAbilities { get; set; } = new();
        public List<CarriedEffect> Effects { get; set; } = new();
        public GffStruct Source { get; set; }
        public uint? SourceId { get; set; }
        public bool MinOneHP { get; set; }
        public bool Plot { get; set; }
        public int? FuryDamageBonus { get; set; }
        public int? CurrentForm { get; set; }
        /// <summary>Carried as an override of the template's movement rate.</summary>
        public int? MovementRate { get; set; }

        /// <summary>
        /// With no world the not-carried share is default, so (0, 0) is subtracted and the points
        /// are stored as they stand.
        /// </summary>
        public static CreatureState Of(CreatureObject c) =>
            Of(c, c.World?.AbilityPointsNotCarried(c) ?? default);

        private static CreatureState Of(CreatureObject c, (int HitPoints, int ForcePoints) notCarried)
        {
            var d = new CreatureState { Template = c.TemplateResRef, Tag = c.Tag, Name = c.Name };
            // A disguised creature stores the appearance it was disguised from, so the save keeps
            // its real look; ApplyTo writes this value back to AppearanceType.
            d.Appearance = c.DisguisedFrom ?? c.AppearanceType;
            d.Gender = c.Gender;
            d.PortraitId = c.PortraitId;
            d.Abilities = (int[])c.Abilities.Clone();
            d.Skills = (int[])c.Skills.Clone();
            // The feats are sorted so the stored list has a stable order whatever the iteration
            // order of the live collection.
            d.Feats = c.Feats.Order().ToList();
            d.GoodEvil = c.GoodEvil;
            d.BaseAlignment = c.BaseAlignment;
            d.SoundSet = c.SoundSet;
            d.SkillPoints = c.SkillPoints;
            d.AiStyle = c.AiStyle;
            d.NaturalArmor = c.NaturalArmor;
            // Example: 50 of 60 hit points with 10 not carried are stored as 40 of 50; ApplyTo
            // writes them back as they are, without adding the share again.
            d.CurrentHitPoints = c.CurrentHitPoints - notCarried.HitPoints;
            d.MaxHitPoints = c.MaxHitPoints - notCarried.HitPoints;
            d.CurrentForcePoints = c.CurrentForcePoints - notCarried.ForcePoints;
            d.MaxForcePoints = c.MaxForcePoints - notCarried.ForcePoints;
            d.Classes = c.Classes.ToList();
            d.SubRace = c.SubRace;
            d.Gold = c.Gold;
            d.Components = c.Components;
            d.Chemicals = c.Chemicals;
            d.Experience = c.Experience;
            // Items flagged Destroyed are left out of both the inventory and the equipment, so a
            // slot whose item is destroyed is absent from the dictionary.
            d.Inventory = c.Inventory.Where(i => !i.Destroyed).Select(i => ItemState.Of(i)).ToList();
            d.Equipment = c.Equipment.Where(kv => !kv.Value.Destroyed)
                .ToDictionary(kv => kv.Key, kv => ItemState.Of(kv.Value));
            d.LocalBooleans = new Dictionary<int, bool>(c.LocalBooleans);
            d.LocalNumbers = new Dictionary<int, int>(c.LocalNumbers);
            d.Scripts = new Dictionary<string, string>(c.Scripts, StringComparer.Ordinal);
            d.BaseHitPoints = c.BaseHitPoints;
            d.BaseForcePoints = c.BaseForcePoints;
            d.BonusForcePoints = c.BonusForcePoints;
            d.SaveBonuses = c.SaveBonuses;
            // Level records, power lists and the dictionaries above are copied into new
            // collections, so later changes to the live creature's collections don't alter the
            // captured state.
            d.LevelHistory = c.LevelHistory.Select(r => r.Clone()).ToList();
            d.KnownPowers = c.KnownPowers.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            d.SpecialAbilities = c.SpecialAbilities.ToList();
            var world = c.World;
            // Gathering effects needs the world; a creature without one carries no effects.
            d.Effects = world != null ? CarriedEffect.Of(world, c) : new List<CarriedEffect>();
            d.MinOneHP = c.MinOneHP;
            d.Plot = c.Plot;
            d.MovementRate = c.MovementRate;
            d.FuryDamageBonus = c.FuryDamageBonus;
            d.CurrentForm = c.CurrentForm;
            return d;
        }

        public void ApplyTo(GameWorld world, CreatureObject c)
        {
            // An empty stored name keeps the creature's current name.
            c.Name = Name.Length > 0 ? Name : c.Name;
            c.AppearanceType = Appearance;
            c.Gender = Gender;
            c.PortraitId = PortraitId;
            Abilities.CopyTo(c.Abilities, 0);
            Skills.CopyTo(c.Skills, 0);
            c.Feats.Clear();
            c.Feats.UnionWith(Feats);
            c.GoodEvil = GoodEvil;
            // The nullable fields BaseAlignment, SaveBonuses, FuryDamageBonus and CurrentForm
            // overwrite the creature only when set; otherwise the creature's existing value stays.
            if (BaseAlignment is { } alignment)
            {
                c.BaseAlignment = alignment;
            }
            c.SoundSet = SoundSet;
            c.SkillPoints = SkillPoints;
            // AiStyle is narrowed to ushort, so a value outside 0..65535 wraps.
            c.AiStyle = (ushort)AiStyle;
            c.NaturalArmor = NaturalArmor;
            c.MaxHitPoints = MaxHitPoints;
            c.CurrentHitPoints = CurrentHitPoints;
            c.MaxForcePoints = MaxForcePoints;
            c.CurrentForcePoints = CurrentForcePoints;
            c.Classes.Clear();
            c.Classes.AddRange(Classes);
            // Hit dice are the sum of class levels: classes at levels 4 and 2 give 6.
            c.HitDice = Classes.Sum(x => x.Level);
            c.BaseHitPoints = BaseHitPoints;
            c.BaseForcePoints = BaseForcePoints;
            c.BonusForcePoints = BonusForcePoints;
            if (SaveBonuses is { } saveBonuses)
            {
                c.SaveBonuses = saveBonuses;
            }
            c.LevelHistory.Clear();
            c.LevelHistory.AddRange(LevelHistory.Select(r => r.Clone()));
            c.KnownPowers.Clear();
            foreach (var (classIndex, powers) in KnownPowers)
            {
                c.KnownPowers[classIndex] = powers.ToList();
            }
            // A null list leaves the creature's special abilities untouched, while an empty list
            // clears them.
            if (SpecialAbilities != null)
            {
                c.SpecialAbilities.Clear();
                c.SpecialAbilities.AddRange(SpecialAbilities);
            }
            c.SubRace = SubRace;
            c.MinOneHP = MinOneHP;
            c.Plot = Plot;
            if (MovementRate is { } rate)
            {
                // Movement rate is set through the world, and only when the save carries an
                // override.
                world.SetMovementRate(c, rate);
            }
            c.Gold = Gold;
            c.Components = Components;
            c.Chemicals = Chemicals;
            c.Experience = Experience;

            // Existing items are destroyed through the world before the collections are cleared;
            // the ToList snapshot means the loop does not enumerate the live collections while
            // items are destroyed.
            foreach (var item in c.Inventory.Concat(c.Equipment.Values).ToList())
            {
                world.Destroy(item);
            }
            c.Inventory.Clear();
            c.Equipment.Clear();
            foreach (var state in Inventory)
            {
                // Inventory items are created with the creature as owner, whereas equipped items
                // below are created without an owner and then equipped into their slot.
                state.Create(world, c);
            }

            // CarriedEquipment stays raised for the whole equip and local-variable restore and is
            // lowered in finally, so an exception never leaves it set.
            world.CarriedEquipment = true;
            try
            {
                foreach (var (slot, state) in Equipment)
                {
                    var item = state.Create(world, null);
                    // A null result from Create is skipped; an item that can't be equipped into
                    // its stored slot is logged and put into inventory instead.
                    if (item != null && !ItemRules.Equip(world, c, item, slot, false, false))
                    {
                        world.Log($"campaign: {state.Template} doesn't fit slot {slot} of {c}");
                        ItemRules.AddToInventory(item, c, false, false, true, false, null);
                    }
                }
                // Locals are merged: saved keys overwrite the creature's values, and keys that
                // exist only on the creature remain.
                foreach (var (key, value) in LocalBooleans)
                {
                    c.LocalBooleans[key] = value;
                }
                foreach (var (key, value) in LocalNumbers)
                {
                    c.LocalNumbers[key] = value;
                }
                // Scripts are replaced wholesale only when the save holds at least one; an empty
                // map keeps the creature's scripts.
                if (Scripts.Count > 0)
                {
                    c.Scripts.Clear();
                    foreach (var (evt, script) in Scripts)
                    {
                        c.Scripts[evt] = script;
                    }
                }
                // Raised once after all slots are filled, not once per item.
                c.RaiseEquipmentChanged();
            }
            finally
            {
                world.CarriedEquipment = false;
            }

            if (FuryDamageBonus is { } fury)
            {
                c.FuryDamageBonus = fury;
            }
            if (CurrentForm is { } form)
            {
                c.CurrentForm = form;
            }
            // Effects are restored last, after the stats and items are in place.
            world.RestoreEffects(c, Effects, true);
        }
    }

    /// <summary>
    /// Snapshot of a load plan: what loading a save must follow up with.
    /// </summary>
    public sealed class SaveLoadPlan
    {
        public const uint CombatLogDefaultType = 0x10000000;

        public required SaveKind Kind { get; init; }
        /// <summary>Lowercased resref without extension.</summary>
        public required string Module { get; init; }
        public GffStruct StatusSummary { get; init; }
        /// <summary>
        /// Stays -1 unless the plan sets it.
        /// </summary>
        public int LeaderSlot { get; init; } = -1;
        public string StartWaypoint { get; init; } = "";
        /// <summary>
        /// These collections have no setter, so producers add to them rather than replace them.
        /// </summary>
        public List<string> Notes { get; } = new();
        public List<FeedbackMessage> FeedbackMessages { get; } = new();
        public List<DialogMessage> DialogMessages { get; } = new();
        public List<FeedbackMessage> CombatMessages { get; } = new();
        /// <summary>The displayed feedback backlog at saving time.</summary>
        public List<FeedbackMessage> FeedbackView { get; set; }
        /// <summary>Conversations on the lock stack at saving time, bottom to top.</summary>
        public List<(DialogLock Lock, uint ObjectId)> DialogLocks { get; init; } = new();
        /// <summary>The track that starts first.</summary>
        public string LoadMusic { get; init; } = "";
        /// <summary>Movies queued at saving time.</summary>
        public List<string> Movies { get; init; } = new();
    }

    /// <summary>
    /// Equipped items in weapon hands that the creature's appearance locks:
    /// they are taken off and handed back to be placed in inventory.
    /// </summary>
    public static class LockedWeaponSlotRepair
    {
        /// <summary>Both weapon hands, in both weapon sets.</summary>
        private const int WeaponHandBits = 0xC0030;

        /// <returns>The stored structs to place in inventory.</returns>
        public static List<GffStruct> Repair(GameData data, GffStruct creature)
        {
            var stored = new List<GffStruct>();
            // If data.IsTsl is false, nothing is moved and the returned list is empty.
            if (!data.IsTsl) return stored;
            // The locked slots come from the creature's appearance and are masked down to the
            // weapon-hand bits; zero means no weapon hand is locked.
            int weaponLock = EquipRules.LockedSlots(data,
                creature.GetInt("Appearance_Type")) & WeaponHandBits;
            if (weaponLock == 0) return stored;
            var equipped = creature.GetList("Equip_ItemList");
            // Walking backward keeps RemoveAt from shifting entries not yet visited, and Insert(0)
            // keeps the original order: for entries A, B, C with A and C locked, the result is [A,
            // C] and [B] is left equipped.
            for (int i = equipped.Count - 1; i >= 0; i--)
            {
                // The equipped entry's StructType is tested as slot bits against the lock.
                if ((equipped[i].StructType & weaponLock) == 0) continue;
                stored.Insert(0, equipped[i]);
                equipped.RemoveAt(i);
            }
            return stored;
        }
    }

    /// <summary>
    /// In a TSL save where Kreia has joined, the main character must know
    /// Force Chain; when the feat is missing from the feat list it is added.
    /// Any other save, including every KOTOR 1 file, is untouched.
    /// </summary>
    public static class MissedForceChainRepair
    {
        /// <summary>nwscript.nss: FEAT_FORCE_CHAIN.</summary>
        public const int ForceChain = 205;

        public const string KreiaJoined = "101PER_Kreia_Joined";

        /// <returns>Whether the feat was missing there.</returns>
        public static bool Repair(GameData data, GlobalVariables globals,
            GffStruct mainCharacter)
        {
            // If data.IsTsl is false, or the global reads as zero, the struct is left unchanged
            // and false is returned.
            if (!data.IsTsl || globals.GetNumber(KreiaJoined) == 0) return false;
            var feats = mainCharacter.GetList("FeatList");
            // If any FeatList entry already reads as this feat, nothing is added and false is
            // returned.
            if (feats.Any(f => f.GetInt("Feat") == ForceChain)) return false;
            // Added at the end of the list, in the Word Feat form.
            feats.Add(new GffStruct(1).Set("Feat", GffFieldType.Word,
                (ushort)ForceChain));
            // When the struct has no FeatList field, the list just extended is attached under that
            // label so the addition is kept.
            if (!mainCharacter.Contains("FeatList"))
            {
                mainCharacter.Set("FeatList", GffFieldType.List, feats);
            }
            return true;
        }
    }
}
