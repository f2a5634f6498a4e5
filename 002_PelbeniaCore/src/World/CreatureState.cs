using System.Numerics;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// A creature's own state, taken from its live object. A template holds only the character as
/// first created — a save carries everything that came afterwards: levels, feats, equipment,
/// variables, effects.
/// </summary>
public sealed class CreatureState
{
    public string Template { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    public int Appearance { get; set; }
    public int Gender { get; set; }
    public int PortraitId { get; set; } = -1;
    public int[] Abilities { get; set; } = new int[6] { 10, 10, 10, 10, 10, 10 };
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
    public string Archetype { get; set; } = "";
    public int SubRace { get; set; }
    public int Gold { get; set; }
    public int Components { get; set; }
    public int Chemicals { get; set; }
    public int Experience { get; set; }
    public List<ItemState> Inventory { get; set; } = new();
    public Dictionary<int, ItemState> Equipment { get; set; } = new();
    public Dictionary<int, bool> LocalBooleans { get; set; } = new();
    public Dictionary<int, int> LocalNumbers { get; set; } = new();
    public Dictionary<string, string> Scripts { get; set; } = new(StringComparer.Ordinal);
    public int BaseHitPoints { get; set; }
    public int BaseForcePoints { get; set; }
    public int BonusForcePoints { get; set; }
    public (int Fortitude, int Reflex, int Will)? SaveBonuses { get; set; }

    /// <summary>The per-pick record of levels taken.</summary>
    public List<LevelRecord> LevelHistory { get; set; } = new();

    /// <summary>Known powers per class.</summary>
    public Dictionary<int, List<int>> KnownPowers { get; set; } = new();

    /// <summary>Special abilities; <c>null</c> leaves the creature's own in place.</summary>
    public List<SpecialAbility>? SpecialAbilities { get; set; }

    /// <summary>Effects the creature carries.</summary>
    public List<CarriedEffect> Effects { get; set; } = new();

    /// <summary>The structure the state was read from, if any.</summary>
    public GffStruct? Source { get; set; }

    /// <summary>
    /// Level and experience of a state — from the structure when there is one, as a save-game
    /// carries it.
    /// </summary>
    public (int Level, int Experience) LevelAndExperience()
    {
        // A loaded state answers from its structure, so a level is the sum of every ClassLevel
        // there; classes at levels 3 and 5 give 8, whatever Classes holds.
        if (Source is { } gff)
            return (gff.GetList("ClassList").Sum(c => c.GetInt("ClassLevel")), gff.GetInt("Experience"));
        return (Classes.Sum(c => c.Level), Experience);
    }

    /// <summary>The object id of the creature the state was taken from.</summary>
    public uint? SourceId { get; set; }

    /// <summary>Whether the creature cannot drop below one hit point.</summary>
    public bool MinOneHP { get; set; }

    /// <summary>Whether the creature is plot-protected.</summary>
    public bool Plot { get; set; }

    /// <summary>The creature's fury damage bonus.</summary>
    public int? FuryDamageBonus { get; set; }

    /// <summary>The creature's current form.</summary>
    public int? CurrentForm { get; set; }

    /// <summary>The creature's movement rate, applied through the world on load.</summary>
    public int? MovementRate { get; set; }

    /// <summary>
    /// Every collection is copied, so later changes to the live creature do not reach the state,
    /// and the state does not reach the creature.
    /// </summary>
    public static CreatureState Of(CreatureObject c)
    {
        // a save stores hit and force points without what the world adds on top; those return on load
        (int HitPoints, int ForcePoints) notCarried = c.World?.AbilityPointsNotCarried(c) ?? (0, 0);
        var state = new CreatureState
        {
            Template = c.TemplateResRef,
            Tag = c.Tag,
            Name = c.Name,
            Appearance = c.DisguisedFrom ?? c.AppearanceType,
            Gender = c.Gender,
            PortraitId = c.PortraitId,
            Abilities = (int[])c.Abilities.Clone(),
            Skills = (int[])c.Skills.Clone(),
            Feats = c.Feats.Order().ToList(),
            GoodEvil = c.GoodEvil,
            BaseAlignment = c.BaseAlignment,
            SoundSet = c.SoundSet,
            SkillPoints = c.SkillPoints,
            AiStyle = c.AiStyle,
            NaturalArmor = c.NaturalArmor,
            CurrentHitPoints = c.CurrentHitPoints - notCarried.HitPoints,
            MaxHitPoints = c.MaxHitPoints - notCarried.HitPoints,
            CurrentForcePoints = c.CurrentForcePoints - notCarried.ForcePoints,
            MaxForcePoints = c.MaxForcePoints - notCarried.ForcePoints,
            Classes = c.Classes.ToList(),
            Archetype = c.Archetype,
            SubRace = c.SubRace,
            Gold = c.Gold,
            Components = c.Components,
            Chemicals = c.Chemicals,
            Experience = c.Experience,
            Inventory = c.Inventory.Where(i => !i.Destroyed).Select(ItemState.Of).ToList(),
            Equipment = c.Equipment.Where(kv => !kv.Value.Destroyed).ToDictionary(kv => kv.Key, kv => ItemState.Of(kv.Value)),
            LocalBooleans = new(c.LocalBooleans),
            LocalNumbers = new(c.LocalNumbers),
            Scripts = new(c.Scripts, StringComparer.Ordinal),
            BaseHitPoints = c.BaseHitPoints,
            BaseForcePoints = c.BaseForcePoints,
            BonusForcePoints = c.BonusForcePoints,
            SaveBonuses = c.SaveBonuses,
            LevelHistory = c.LevelHistory.Select(r => r.Clone()).ToList(),
            KnownPowers = c.KnownPowers.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
            SpecialAbilities = c.SpecialAbilities.ToList(),
            Effects = c.World is { } world ? CarriedEffect.Of(world, c) : [],
            MinOneHP = c.MinOneHP,
            Plot = c.Plot,
            MovementRate = c.MovementRate,
            FuryDamageBonus = c.FuryDamageBonus,
            CurrentForm = c.CurrentForm,
        };
        return state;
    }

    /// <summary>
    /// Pours the state into a creature's record. Items are rebuilt anew; nothing is shared with the
    /// state, so a state can feed any number of loads.
    /// </summary>
    public void ApplyTo(GameWorld world, CreatureObject c)
    {
        // An empty name keeps the creature's current name.
        c.Name = Name.Length > 0 ? Name : c.Name;
        c.AppearanceType = Appearance;
        c.Gender = Gender;
        c.PortraitId = PortraitId;
        Abilities.CopyTo(c.Abilities, 0);
        Skills.CopyTo(c.Skills, 0);
        c.Feats.Clear();
        c.Feats.UnionWith(Feats);
        c.GoodEvil = GoodEvil;
        if (BaseAlignment is { } baseAlignment) c.BaseAlignment = baseAlignment;
        c.SoundSet = SoundSet;
        c.SkillPoints = SkillPoints;
        // The value is cast to ushort, so a value outside 0 to 65535 wraps.
        c.AiStyle = (ushort)AiStyle;
        c.NaturalArmor = NaturalArmor;
        c.MaxHitPoints = MaxHitPoints;
        c.CurrentHitPoints = CurrentHitPoints;
        c.MaxForcePoints = MaxForcePoints;
        c.CurrentForcePoints = CurrentForcePoints;
        c.Classes.Clear();
        c.Classes.AddRange(Classes);
        c.Archetype = Archetype;
        // Hit dice follow the class levels; levels 4 and 2 give 6.
        c.HitDice = Classes.Sum(x => x.Level);
        c.BaseHitPoints = BaseHitPoints;
        c.BaseForcePoints = BaseForcePoints;
        c.BonusForcePoints = BonusForcePoints;
        if (SaveBonuses is { } saves) c.SaveBonuses = saves;

        c.LevelHistory.Clear();
        // Records are cloned so that the creature never shares them with the state.
        c.LevelHistory.AddRange(LevelHistory.Select(r => r.Clone()));

        // classes are in place before the inventory arrives
        c.KnownPowers.Clear();
        foreach (var (cls, powers) in KnownPowers)
            c.KnownPowers[cls] = powers.ToList();
        // Null keeps the creature's own abilities; an empty list clears them.
        if (SpecialAbilities is not null)
        {
            c.SpecialAbilities.Clear();
            c.SpecialAbilities.AddRange(SpecialAbilities);
        }
        c.SubRace = SubRace;
        c.MinOneHP = MinOneHP;
        c.Plot = Plot;
        if (MovementRate is { } rate) world.SetMovementRate(c, rate);
        c.Gold = Gold;
        c.Components = Components;
        c.Chemicals = Chemicals;
        c.Experience = Experience;
        // The items are copied to a list before they are destroyed, so the loop never walks a
        // collection that Destroy changes.
        foreach (var p in c.Inventory.Concat(c.Equipment.Values).ToList())
            world.Destroy(p);
        c.Inventory.Clear();
        c.Equipment.Clear();
        foreach (var state in Inventory)
            state.Create(world, c);
        // The flag stays set while equipment, variables and scripts are applied, and the finally
        // block clears it even if one of those steps throws.
        world.CarriedEquipment = true;
        try
        {
            foreach (var (slot, state) in Equipment)
            {
                // Equipment is created without an owner and then equipped into its slot. An item
                // that does not fit is logged and goes to the inventory, so it is not lost.
                var item = state.Create(world, null);
                if (item is not null && !ItemRules.Equip(world, c, item, slot))
                {
                    world.Log($"campaign: {state.Template} doesn't fit slot {slot} of {c}");
                    ItemRules.AddToInventory(item, c);
                }
            }
            // Local variables are merged: entries the state lacks keep their current values.
            foreach (var (i, value) in LocalBooleans)
                c.LocalBooleans[i] = value;
            foreach (var (i, value) in LocalNumbers)
                c.LocalNumbers[i] = value;
            // Scripts are replaced only when the state has some; an empty set keeps the creature's
            // own.
            if (Scripts.Count > 0)
            {
                c.Scripts.Clear();
                foreach (var (slot, resRef) in Scripts)
                    c.Scripts[slot] = resRef;
            }
            // The event is raised once, after all equipment is in place.
            c.RaiseEquipmentChanged();
        }
        finally { world.CarriedEquipment = false; }
        // Null values keep the creature's current values.
        if (FuryDamageBonus is { } fury) c.FuryDamageBonus = fury;
        if (CurrentForm is { } form) c.CurrentForm = form;
        // Effects are restored last, after equipment and flags are in place.
        world.RestoreEffects(c, Effects, true);
    }
}

/// <summary>
/// A save as loadable from the start: the kind with its state module, the leader, the start
/// point, the movies and music queued on load, the notes an options-list entry carries and the
/// messages replayed on load.
/// </summary>
public sealed class SaveLoadPlan
{
    /// <summary>The save's kind.</summary>
    public required SaveKind Kind { get; init; }

    /// <summary>The module whose state the save carries.</summary>
    public required string Module { get; init; }

    /// <summary>Which persona leads on the party bar; <c>-1</c> keeps the loaded one.</summary>
    public int LeaderSlot { get; init; } = -1;

    /// <summary>Where the load brings the player.</summary>
    public string StartWaypoint { get; init; } = "";

    /// <summary>Movies queued on load, in order.</summary>
    public List<string> Movies { get; init; } = new();

    /// <summary>The music queued on load; empty keeps the current.</summary>
    public string LoadMusic { get; init; } = "";

    /// <summary>Dialog locks with the object each belongs to.</summary>
    public List<(DialogLock Lock, uint ObjectId)> DialogLocks { get; init; } = new();

    /// <summary>Bonus note lines an options-list entry shows under its name.</summary>
    public List<string> Notes { get; } = new();

    /// <summary>Feedback messages queued at save time, replayed on load.</summary>
    public List<FeedbackMessage> FeedbackMessages { get; } = new();

    /// <summary>Messages left queued at save time, re-displayed on load.</summary>
    public List<DialogMessage> DialogMessages { get; } = new();

    /// <summary>Combat-log lines queued at save time, replayed on load.</summary>
    public List<FeedbackMessage> CombatMessages { get; } = new();

    /// <summary>Combat-log default type.</summary>
    public const uint CombatLogDefaultType = 0x10000000;

    /// <summary>The serialized <c>SavedGame</c> summary, pre-built by a host from this save.</summary>
    public GffStruct? StatusSummary { get; init; }

    /// <summary>The persisted feedback lines, pre-trimmed for a player save.</summary>
    public List<FeedbackMessage>? FeedbackView { get; set; }
}

/// <summary>
/// Takes the weapons out of the equipment slots an appearance locks, so that the caller can
/// place them again.
/// </summary>
public static class LockedWeaponSlotRepair
{
    /// <summary>
    /// Only the locked slots within this mask are emptied; other locked slots are left alone.
    /// </summary>
    const int WeaponHandBits = 0xC0030;

    /// <summary>Sets the loose weapons aside, for the caller to place again once the slots are locked.</summary>
    public static List<GffStruct> Repair(GameData data, GffStruct creature)
    {
        var found = new List<GffStruct>();
        var locked = EquipRules.LockedSlots(data, creature.GetInt("Appearance_Type")) & WeaponHandBits;
        // When no weapon slot is locked, the structure is untouched and the result is empty.
        if (locked == 0) return found;
        var items = creature.GetList("Equip_ItemList");
        // The loop runs backwards so RemoveAt never shifts an entry that has not yet been checked.
        // Insert(0) keeps the items in their original list order.
        for (int i = items.Count - 1; i >= 0; i--)
            if ((items[i].StructType & locked) != 0)
            {
                found.Insert(0, items[i]);
                items.RemoveAt(i);
            }
        return found;
    }
}

/// <summary>
/// Grants the Force Chain feat to a main character who lacks it although the
/// <see cref="KreiaJoined"/> global is set.
/// </summary>
public static class MissedForceChainRepair
{
    public const int ForceChain = 205;
    public const string KreiaJoined = "101PER_Kreia_Joined";

    public static bool Repair(GlobalVariables globals, GffStruct mainCharacter)
    {
        // When the global is zero, nothing is changed.
        if (globals.GetNumber(KreiaJoined) == 0) return false;
        var feats = mainCharacter.GetList("FeatList");
        // An existing entry means false and no change, so running this again never adds a second
        // copy.
        if (feats.Any(f => f.GetInt("Feat") == ForceChain)) return false;
        feats.Add(new GffStruct(1u).Set("Feat", GffFieldType.Word, (ushort)ForceChain));
        // The list just filled is attached if the structure had no FeatList.
        if (!mainCharacter.Contains("FeatList"))
            mainCharacter.Set("FeatList", GffFieldType.List, feats);
        // True only when the feat was added.
        return true;
    }
}

/// <summary>
/// Adds the Precognition power to the last class of a main character who knows it in no class
/// although the <see cref="KreiaTelepath"/> global is set, if that class is a Jedi class.
/// </summary>
public static class MissedPrecognitionRepair
{
    public const int FixedInVersion = 6;
    public const int Precognition = 178;
    public const string KreiaTelepath = "101PER_Kreia_Telepath";

    /// <param name="mainCharacter">The main character's creature structure.</param>
    public static bool Repair(GameData data, GlobalVariables globals, GffStruct mainCharacter)
    {
        if (globals.GetNumber(KreiaTelepath) == 0) return false;
        var classes = mainCharacter.GetList("ClassList");
        if (classes.Count == 0)
            return false;
        // Nothing is added if any class already knows the power.
        if (classes.Any(c => c.GetList("KnownList0").Any(s => s.GetInt("Spell") == Precognition)))
            return false;
        // Only the last class is considered; if it is not a Jedi class, nothing is added.
        var cls = classes[^1];
        if (!LevelRules.IsJediClass(data, cls.GetInt("Class"))) return false;
        var known = cls.GetList("KnownList0");
        known.Add(new GffStruct(3u).Set("Spell", GffFieldType.Word, (ushort)Precognition));
        // The list just filled is attached if that class had no KnownList0.
        if (!cls.Contains("KnownList0"))
            cls.Set("KnownList0", GffFieldType.List, known);
        return true;
    }
}

/// <summary>A module state as it sits in a save entry — the module name and its .sav.</summary>
public sealed class ModuleState(string module, byte[] sav)
{
    List<ErfEntry>? _entries;

    public string Module { get; } = module;
    public byte[] Sav { get; } = sav;

    /// <summary>Object id → template resource ref.</summary>
    public Dictionary<uint, string> Templates { get; } = [];

    /// <summary>The number of pending events.</summary>
    public int PendingEvents { get; init; }

    /// <summary>What the .sav resources were read as.</summary>
    public TextCodePage Page { get; init; }

    /// <summary>
    /// The archive is read once and cached. Git and Ifo are parsed again on every access, so each
    /// access returns a separate GffFile. A missing resource makes First throw
    /// InvalidOperationException.
    /// </summary>
    List<ErfEntry> Entries => _entries ??= ErfWriter.Read(Sav);
    public GffFile Git => GffFile.Read(Entries.First(e => e.Type == ResourceType.Git).Data, Page);
    public GffFile Ifo => GffFile.Read(Entries.First(e => e.Type == ResourceType.Ifo).Data, Page);
    public byte[] Are => Entries.First(e => e.Type == ResourceType.Are).Data;
    public IEnumerable<(string ResRef, ResourceType Type)> Resources => Entries.Select(e => (e.ResRef, e.Type));
}

/// <summary>
/// Builds a save structure field by field, taking each value from live state where given and
/// from the source structure otherwise.
/// </summary>
sealed class SaveFields
{
    static readonly GffStruct Empty = new(0u);
    readonly GffStruct _source;

    public SaveFields(GffStruct? source, uint structType = 0u)
    {
        // A null source is replaced by an empty structure, so every lookup falls through to its
        // fallback.
        _source = source ?? Empty;
        Struct = new GffStruct(structType);
    }

    public GffStruct Struct { get; }
    public GffStruct Source => _source;
    /// <summary>
    /// A live value wins; otherwise the source's value is used, and otherwise the fallback.
    /// </summary>
    long Number(string label, long? live, long fallback)
        => live ?? _source.GetInteger(label, fallback);

    /// <summary>
    /// The value is truncated to the field's width: 300 written as a Byte gives 44.
    /// </summary>
    public SaveFields Byte(string label, long? live = null, long fallback = 0)
    { Struct.Set(label, GffFieldType.Byte, (byte)Number(label, live, fallback)); return this; }

    /// <summary>
    /// False is written as 0, not taken from the source, because the live value is never null.
    /// </summary>
    public SaveFields Byte(string label, bool live) => Byte(label, live ? 1 : 0);

    public SaveFields Char(string label, long? live = null, long fallback = 0)
    { Struct.Set(label, GffFieldType.Char, (sbyte)Number(label, live, fallback)); return this; }

    public SaveFields Word(string label, long? live = null, long fallback = 0)
    { Struct.Set(label, GffFieldType.Word, (ushort)Number(label, live, fallback)); return this; }

    public SaveFields Short(string label, long? live = null, long fallback = 0)
    { Struct.Set(label, GffFieldType.Short, (short)Number(label, live, fallback)); return this; }

    public SaveFields DWord(string label, long? live = null, long fallback = 0)
    { Struct.Set(label, GffFieldType.DWord, (uint)Number(label, live, fallback)); return this; }

    public SaveFields Int(string label, long? live = null, long fallback = 0)
    { Struct.Set(label, GffFieldType.Int, (int)Number(label, live, fallback)); return this; }

    /// <summary>Adds a field as it is, without replacing one of the same label.</summary>
    public SaveFields Repeat(string label, GffFieldType type, object value)
    { Struct.AddRaw(new GffField(label, type, value)); return this; }

    public SaveFields DWord64(string label, ulong value)
    { Struct.Set(label, GffFieldType.DWord64, value); return this; }

    public SaveFields Float(string label, float? live = null, float fallback = 0f)
    { Struct.Set(label, GffFieldType.Float, live ?? _source.GetFloat(label, fallback)); return this; }

    public SaveFields String(string label, string? live = null)
    { Struct.Set(label, GffFieldType.String, live ?? _source.GetString(label)); return this; }

    public SaveFields ResRef(string label, string? live = null)
    { Struct.Set(label, GffFieldType.ResRef, live ?? _source.GetString(label)); return this; }

    /// <summary>
    /// The text always comes from the source; when it is missing, an empty LocString is written.
    /// </summary>
    public SaveFields Loc(string label)
    { Struct.Set(label, GffFieldType.LocString, _source.GetLocString(label) ?? new LocString()); return this; }

    public SaveFields Binary(string label, byte[]? live = null)
    { Struct.Set(label, GffFieldType.Binary, live ?? _source.Get(label, Array.Empty<byte>())); return this; }

    public SaveFields List(string label, GffList list)
    { Struct.Set(label, GffFieldType.List, list); return this; }

    /// <summary>A list stored as loaded.</summary>
    public SaveFields CopyList(string label) => List(label, _source.GetList(label));

    public SaveFields Child(string label, GffStruct child)
    { Struct.Set(label, GffFieldType.Struct, child); return this; }

    /// <summary>
    /// The position is always written from the live value; orientation is optional.
    /// </summary>
    public SaveFields Position(System.Numerics.Vector3 position, float facing, bool orientation = true)
    {
        Float("XPosition", position.X).Float("YPosition", position.Y).Float("ZPosition", position.Z);
        if (orientation)
        {
            var x = _source.GetFloat("XOrientation");
            var y = _source.GetFloat("YOrientation");
            (float X, float Y) o = _source.Contains("XOrientation")
                && Game.GitFile.FacingFromVector(x, y) == facing
                    ? (x, y) : FacingVector(facing);
            // Z is taken from the source only when the X written equals the stored X; a recomputed
            // vector gets Z 0.
            Float("XOrientation", o.X).Float("YOrientation", o.Y)
                .Float("ZOrientation", _source.Contains("XOrientation") && o.X == x
                    ? _source.GetFloat("ZOrientation") : 0f);
        }
        return this;
    }

    /// <summary>
    /// Facing 0 gives (-0, 1); a facing of π/2 gives (-1, about 0).
    /// </summary>
    public static (float X, float Y) FacingVector(float facing)
        => (-MathF.Sin(facing), MathF.Cos(facing));
}
