/*
 * Turns a creature's or container's belongings into a body bag placeable and links that bag to its
 * source. It also handles surrender and faction moves, on-hit feat effects, weapon set swaps, held
 * poses and a few conversation state passthroughs. SpawnBodyBag builds the bag with area id
 * 0x7F000000 and hands it to PostBodyBag; AddBodyBagToArea later gives the bag and its items the
 * current area's id. The feat effect methods append to a caller-supplied onHit list, and the
 * knockdown rows share TryKnockdown. For swaps, RequestWeaponSwap rate-limits a request and
 * HandleCombatRoundInputCommand either queues a SwitchWeaponsAction or schedules the swap;
 * SwitchWeapons does the exchange itself.
 */
namespace Pelbenia.Core.World;

using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Scripting;

public sealed partial class GameWorld
{
    /// <summary>Leaves a body bag holding what <paramref name="source"/> carried: equipped items,
    /// the inventory and gold. Returns <c>null</c> when there is nothing to leave.</summary>
    public PlaceableObject SpawnBodyBag(GameObject source)
    {
        // No bag is made when the source's area id is 0x7F000000 or the world has no current area.
        if (source.AreaId == 0x7F000000 || this.Area == null)
            return null;
        // The "bodybag" table is indexed by the chosen row and supplies the bag's appearance and
        // name columns.
        var placeables = Data.Get2DA("bodybag");
        // What the source carried: equipped items, the inventory, gold.
        List<ItemObject> items = new();
        int gold = 0, row, appearance;
        bool corpse = false;
        if (source is CreatureObject creature)
        {
            // The creature's own row wins; otherwise the appearance table's body_bag column for
            // its appearance type is used, 0 when missing.
            row = creature.BodyBagRow;
            int fallback = Data.Get2DA("appearance").GetInt(creature.AppearanceType, "body_bag") ?? 0;
            // Example: BodyBagRow 0 with body_bag 4 makes the corpse test use row 4.
            corpse = IsCorpseRow(row != 0 ? row : fallback);
            // Equipment slots 0 to 13 are scanned; only dropable items that are not destroyed are
            // taken, and the inventory gets the same filter.
            for (int slot = 0; slot < 14; slot++)
                if (creature.Equipment.TryGetValue(slot, out ItemObject worn) && worn is { Dropable: true, Destroyed: false })
                    items.Add(worn);
            items.AddRange(creature.Inventory.Where(i => i is { Dropable: true, Destroyed: false }));
            gold = creature.Gold;
            // A non-corpse creature with no items and no positive gold leaves nothing, but a
            // corpse row still gets a bag even when it is empty.
            if (!corpse && items.Count == 0 && gold <= 0)
                return null;
            // The appearance falls through the creature's row, then the fallback row, and finally
            // 3.
            appearance = placeables.GetInt(row, "appearance") ?? placeables.GetInt(fallback, "appearance") ?? 3;
        }
        else if (source is PlaceableObject container)
        {
            // For a container, items are filtered only on Destroyed, with no Dropable check; gold
            // stays 0 and corpse stays false.
            row = container.Template.BodyBag;
            items.AddRange(container.Inventory.Where(i => !i.Destroyed));
            appearance = placeables.GetInt(row, "appearance") ?? 3;
        }
        else
        {
            // Any object that is neither a creature nor a placeable yields no bag.
            return null;
        }
        var models = Data.Get2DA("placeables");
        // The name strref comes from the bodybag row, or else from the placeables table's strref
        // for the appearance; it can be null.
        var name = placeables.GetInt(row, "name") ?? models.GetInt(appearance, "strref");
        bool empty = items.Count == 0 && gold <= 0;
        // A null or negative strref gives an empty label instead of a talk-table lookup.
        string label = name is { } strref && strref >= 0 ? Data.Tlk.GetString((uint)strref) : "";
        // The third argument is false only for an empty corpse bag; the arguments given !corpse
        // are true only for non-corpse bags.
        var template = new PlaceableTemplate(label, true, !corpse || !empty, false, false, "", "", null,
            FeatsTutorial, false, "", false, !corpse, !corpse, appearance, 0, 0, false, false);
        CreatureObject? creatureSource = source as CreatureObject;
        // Corpse holds the source creature's id, or 0x7F000000 for a container source;
        // CloseSoundRow and ClearCorpseLink look the bag's source up through it.
        var bag = Add<PlaceableObject>(id => new PlaceableObject(id, BodyBagTag)
        {
            Name = template.Name,
            Template = template,
            Description = Data.Tlk.GetString(38612),
            IsBodyBag = true,
            IsCorpse = corpse,
            Corpse = creatureSource?.Id ?? 0x7F000000u,
        });
        // A null or negative name is stored as (uint)-1, which is 0xFFFFFFFF, because the cast
        // applies to -1.
        bag.Source = new GffStruct(0).Set("LocName", GffFieldType.LocString,
                new LocString { StringRef = (uint)(name >= 0 ? name.Value : -1) })
            .Set("Description", GffFieldType.LocString, new LocString { StringRef = 38612 })
            .Set("OpenLockDC", GffFieldType.Byte, (byte)FeatsTutorial)
            .Set("Static", GffFieldType.Byte, (byte)0);
        // Only bags made from containers are visible; a creature's bag stays hidden, and
        // CloseSoundRow tests this flag.
        bag.IsBodyBagVisible = creatureSource == null;
        bag.TrapType = 0;
        bag.TrapDisarmDC = 15;
        bag.TrapDisarmable = bag.TrapOneShot = bag.TrapDetectable = true;
        bag.Faction = 1;
        // 15 hit points, fortitude 16, hardness 1 on the rancor appearance and 5 everywhere else.
        bag.CurrentHitPoints = bag.HitPoints = 15;
        bag.Fortitude = 16;
        // Hardness has to be set before ApplyHardness runs.
        bag.Hardness = appearance == RancorBagAppearance ? 1 : 5;
        ApplyHardness(bag);
        // A missing modelname column gives an empty model string rather than null.
        bag.Model = models.GetString(appearance, "modelname") ?? "";
        bag.Position = source.Position;
        bag.Facing = source.Facing;
        // The bag stays at area id 0x7F000000 until AddBodyBagToArea assigns the real area.
        bag.AreaId = 0x7F000000u;
        // Items are moved one at a time, so each leaves the creature before it is added to the
        // bag.
        foreach (var item in items)
        {
            if (creatureSource != null)
            {
                // Slots are compared by reference, so only the slot holding this exact item
                // instance is freed.
                foreach (var (slot, worn) in creatureSource.Equipment)
                    if (ReferenceEquals(worn, item))
                    {
                        creatureSource.Equipment.Remove(slot);
                        // The break right after Remove stops enumerating the dictionary that was
                        // just changed.
                        break;
                    }
                creatureSource.Inventory.Remove(item);
                // A taken item's Possessor is reset before ItemRules.AddToInventory places it in
                // the bag.
                item.Possessor = 0x7F000000u;
            }
            // For a container source, items are added to the bag with no removal step here.
            ItemRules.AddToInventory(item, bag);
        }
        // Gold moves only from a creature, and it becomes a single credits stack sized to the full
        // amount.
        if (gold > 0 && creatureSource != null)
        {
            // The creature's gold goes into the bag as one credits stack.
            var credits = ItemRules.Create(this, CreditsTemplate, gold, null);
            if (credits != null)
            {
                // StackSize is set explicitly to the gold amount after Create.
                credits.StackSize = gold;
                ItemRules.AddToInventory(credits, bag);
            }
            creatureSource.Gold = 0;
        }
        if (Trace)
            Log($"[trace] {Time:0.00}s body bag {bag} for {source}: placeables row {appearance} ({bag.Model}), {bag.Inventory.Count} item(s){(corpse ? ", corpse" : "")}");
        // The bag is handed to PostBodyBag and returned before any area is assigned to it.
        PostBodyBag(bag);
        return bag;
    }

    /// <summary>
    /// Destroyed bags and a missing area are skipped. Otherwise the bag and every item in it get
    /// the area id, the footprint is attached, and creatures are pushed out only for corpse bags
    /// before the spawn event is raised.
    /// </summary>
    void AddBodyBagToArea(PlaceableObject bag)
    {
        if (bag.Destroyed || Area is not { } area)
            return;
        bag.AreaId = area.Id;
        foreach (var entry in bag.Inventory)
            entry.AreaId = area.Id;
        AreaPopulator.AttachFootprint(this, bag);
        if (bag.IsCorpse)
            PushCreaturesOutOfBag(bag);
        RaiseSpawned(bag);
    }

    /// <summary>The close sound row of a placeable: a hidden body bag whose corpse is still in the
    /// corpse ring uses <see cref="CorpseSoundRow"/>, everything else its template's row.</summary>
    internal int? CloseSoundRow(PlaceableObject container)
    {
        // The corpse sound needs three things: a hidden bag, a Corpse id that still resolves to a
        // creature, and that creature still being in CorpseRing. Anything else uses the template's
        // row.
        if (container is { IsBodyBag: true, IsBodyBagVisible: false }
            && _objects.TryGetValue(container.Corpse, out GameObject? source)
            && source is CreatureObject creature && CorpseRing.Contains(creature))
            return CorpseSoundRow;
        return ObjectSoundRules.PlaceableRow(Data, container.Template);
    }

    /// <summary>Releases the corpse's link to the body bag that was made from it.</summary>
    void ClearCorpseLink(PlaceableObject bag)
    {
        // The link is cleared only when the creature's BodyBag still names this bag's id, so a
        // creature whose link points to another bag keeps it.
        if (bag.IsBodyBag && _objects.TryGetValue(bag.Corpse, out GameObject? source)
            && source is CreatureObject { BodyBag: uint link } creature && link == bag.Id)
            creature.BodyBag = 0x7F000000u;
    }

    /// <summary>True while a simulation scope is open (see <see cref="BeginSimulation"/>).</summary>
    public bool Simulating => _simulating > 0;

    /// <summary>Opens a simulation scope.</summary>
    internal SimulationScope BeginSimulation()
    {
        // This is a counter rather than a flag, so scopes can nest, and Simulating stays true
        // while the count is above zero.
        _simulating++;
        return new SimulationScope(this);
    }


    /// <summary>Cancels combat and clears effects on the creature and on every enemy creature of
    /// its area within <see cref="SurrenderRange"/>, then moves the creature to faction 5.</summary>
    public void Surrender(CreatureObject creature, bool keepOwn)
    {
        if (Trace)
            Log($"[trace] {creature}: surrenders{(keepOwn ? " (keeping its own effects)" : "")}");
        // The surrendering creature is dealt with first; keepOwn is passed through to every
        // ClearEffects call.
        CancelCombat(creature);
        ClearEffects(creature, keepOwn);
        var watchers = new List<CreatureObject>();
        // Watchers are live creatures in the same area, other than the surrendering one, within
        // SurrenderRange and enemies of it.
        foreach (var candidate in Objects)
        {
            if (candidate is not CreatureObject watcher || ReferenceEquals(watcher, creature) || watcher.Destroyed
                || watcher.AreaId != creature.AreaId) continue;
            if (Vector3.Distance(watcher.Position, creature.Position) > SurrenderRange) continue;
            // Enmity is checked while the creature still has its old faction, because the move to
            // faction 5 happens only after the whole list is built.
            if (!Factions.IsEnemy(this, creature, watcher)) continue;
            watchers.Add(watcher);
        }
        // A defined order rather than the dictionary's: world X.
        watchers.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
        foreach (var watcher in watchers)
        {
            CancelCombat(watcher);
            ClearEffects(watcher, keepOwn);
        }
        // The faction changes last, after every watcher has been released.
        creature.Faction = 5;
    }

    /// <summary>Moves every live creature of the area whose stored faction is <paramref name="from"/>
    /// into <paramref name="to"/> and lets it perceive its surroundings afresh.</summary>
    public void ChangeFactionByFaction(GameObject self, int from, int to)
    {
        // After each creature joins the new faction it perceives again, so its perception reflects
        // that faction.
        foreach (var creature in CreaturesByFaction(self, from, to))
        {
            JoinFaction(creature, to);
            PerceiveAfresh(creature);
        }
    }

    /// <summary>Moves every live creature of the area whose stored faction is <paramref name="from"/>
    /// into <paramref name="to"/>, ends its combat state, clears its actions and breaks off every
    /// fight against it.</summary>
    public void SurrenderByFaction(GameObject self, int from, int to)
    {
        // Each creature joins the faction, leaves combat state, loses its queued actions and has
        // every fight against it broken off, in that order.
        foreach (var creature in CreaturesByFaction(self, from, to))
        {
            JoinFaction(creature, to);
            SetCombatState(creature, false, 1, false);
            ClearAllActions(creature);
            BreakCombatWithAll(creature);
        }
    }

    /// <summary>Every live creature of the area whose stored faction is <paramref name="from"/>.
    /// A destination outside the matrix moves no one.</summary>
    List<CreatureObject> CreaturesByFaction(GameObject self, int from, int to)
    {
        var creatures = new List<CreatureObject>();
        // A destination outside 0 to FactionMatrix.Count - 1 returns an empty list; from is not
        // range-checked.
        if (to < 0 || to >= FactionMatrix.Count)
            return creatures;
        // self can be the area itself or an object inside it; if that id does not resolve to an
        // area object, the list is empty.
        uint area = self.Kind == ObjectKind.Area ? self.Id : self.AreaId;
        if (Get(area) is not { Kind: ObjectKind.Area })
            return creatures;
        // Matching uses StoredFaction, so from 0 selects PCs, the leader, the player and party
        // members that have no private faction.
        foreach (GameObject game in Objects)
            if (game is CreatureObject { Destroyed: false } candidate
                && candidate.AreaId == area && StoredFaction(candidate) == from)
                creatures.Add(candidate);
        return creatures;
    }

    /// <summary>Every creature of the area that targets <paramref name="creature"/> leaves combat
    /// and drops the actions aimed at it.</summary>
    void BreakCombatWithAll(CreatureObject creature)
    {
        foreach (GameObject game in Objects)
        {
            if (game is not CreatureObject watcher || ReferenceEquals(watcher, creature)
                || watcher.Destroyed || watcher.AreaId != creature.AreaId)
                continue;
            // A watcher counts when any one of the five target fields refers to the creature.
            if (!ReferenceEquals(watcher.AttemptedAttackTarget, creature)
                && !ReferenceEquals(watcher.AttackTarget, creature)
                && !ReferenceEquals(watcher.AttemptedSpellTarget, creature)
                && !ReferenceEquals(watcher.SpellTarget, creature)
                && !ReferenceEquals(watcher.LastHostileActor, creature))
                continue;
            SetCombatState(watcher, false, 1, false);
            // Only the actions aimed at the creature are removed; the watcher's other actions
            // stay.
            RemoveActionsTargeting(watcher, creature);
        }
    }

    /// <summary>A creature's stored faction: the private value, else 0 for the player side,
    /// else <see cref="GameObject.Faction"/>.</summary>
    internal int StoredFaction(CreatureObject creature)
        => _privateFactions.TryGetValue(creature.Id, out int stored) ? stored
            : creature.IsPC || ReferenceEquals(creature, Leader) || ReferenceEquals(creature, Player)
                || IsPartyMember(creature) ? 0 : creature.Faction;

    /// <summary>The creature forgets everything it perceived except itself and perceives every
    /// other live creature of its area anew.</summary>
    public void PerceiveAfresh(CreatureObject creature)
    {
        // The creature's entry for itself is saved before Clear and restored afterwards, so only
        // its view of others is reset.
        PerceptionState own = default;
        bool ownSeen = creature.Perception.TryGetValue(creature.Id, out own);
        creature.Perception.Clear();
        if (ownSeen)
            creature.Perception[creature.Id] = own;
        (float hear, float see) = PerceptionRanges(creature);
        // The party flag is computed once, and a pair is treated as party only when the other
        // creature is also a party member.
        bool party = IsPartyMember(creature);
        foreach (GameObject game in Objects)
        {
            if (game is not CreatureObject other || ReferenceEquals(other, creature)
                || other.Destroyed || other.AreaId != creature.AreaId)
                continue;
            // The hearing and sight ranges are computed once and reused for every pair.
            PerceivePair(creature, other, party && IsPartyMember(other), hear, see);
        }
        // The perception sweep timer restarts from now.
        creature.PerceptionTimer = PerceptionSweepInterval(creature);
    }

    /// <summary>
    /// True when the creature has any one of the three assassin protocol stage feats.
    /// </summary>
    static bool HasAssassinProtocol(CreatureObject creature)
        => creature.HasFeat(AssassinProtocolFeat) || creature.HasFeat(AssassinProtocol2Feat)
            || creature.HasFeat(AssassinProtocol3Feat);

    /// <summary>
    /// Plague damage and a daze chance for the strike feats. The highest feat held sets the stage:
    /// gravitonic 3, electrical 2, repulsor 1.
    /// </summary>
    void StrikeFeatEffects(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        int stage = attacker.HasFeat(GravitonicStrikeFeat) ? 3 : attacker.HasFeat(ElectricalStrikeFeat) ? 2
            : attacker.HasFeat(RepulsorStrikeFeat) ? 1 : 0;
        // The effects need all of these: a feat, an unarmed attack, a hit and a creature target.
        if (stage == 0 || !UnarmedAttack(attacker) || !CombatRules.Hits(outcome.Result)
            || target is not CreatureObject defender)
            return;
        var plague = new Effect(PlagueSpell) { Creator = attacker.Id, DurationType = EffectDuration.Instant };
        plague.Ints[0] = BasicFunctions.Roll(Random, stage, 6);
        plague.Ints[1] = 128;
        plague.Ints[6] = 1;
        // The plague effect is added before the daze checks, so a hit keeps it even when the daze
        // fails.
        onHit.Add(plague);
        // Dazed 6 s, chance 5% + 5% per stage.
        var dazed = new Effect(29)
            { Creator = attacker.Id, DurationType = EffectDuration.Temporary, Duration = 6f };
        dazed.Ints[0] = 50;
        // An immune defender gets no chance roll and no save.
        if (IsImmuneToEffect(defender, dazed))
            return;
        // Example: at stage 3 the chance is 20, so only rolls 0 to 19 go on to the save.
        if (Random.Next(100) >= 5 + 5 * stage)
            return;
        // Example: attacker level 8 gives DC 23 for save type 1.
        int dc = LevelRules.Level(Data, attacker) + 15;
        // The daze is added only when RecordSave returns 0, the failed-save case.
        if (RecordSave(SavingThrows.Roll(this, defender, 1, dc, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) == 0)
            onHit.Add(dazed);
    }

    /// <summary>Unarmed knockdown of the Echani strike feats: 10%, 15% or 20% chance,
    /// DC 15 + character level.</summary>
    void EchaniStrikeEffect(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        // Here the stage value is the chance percentage itself; the best feat held wins.
        int stage = attacker.HasFeat(MasterEchaniStrikeFeat) ? 20
            : attacker.HasFeat(ImprovedEchaniStrikeFeat) ? 15
            : attacker.HasFeat(EchaniStrikeFeat) ? 10 : 0;
        if (stage == 0 || !CombatRules.Hits(outcome.Result) || target is not CreatureObject defender
            || !UnarmedAttack(attacker))
            return;
        // Example: a level 6 master gets DC 21 and a 20 percent chance.
        TryKnockdown(attacker, defender, LevelRules.Level(Data, attacker) + 15, stage, onHit);
    }

    /// <summary>The assassin protocol feats' 20% touch with weapon classes 5 to 7: Fortitude
    /// DC 10 + character level, the effect carrying the stage.</summary>
    void AssassinProtocolEffect(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        // Weapon classes are checked before any feat.
        if (CombatRules.WeaponClass(this, attacker) is not (5 or 6 or 7))
            return;
        int stage = attacker.HasFeat(AssassinProtocol3Feat) ? 3 : attacker.HasFeat(AssassinProtocol2Feat) ? 2
            : attacker.HasFeat(AssassinProtocolFeat) ? 1 : 0;
        // This needs Result exactly 2 rather than any hit, then a 20 percent roll.
        if (stage == 0 || outcome.Result != 2 || target is not CreatureObject defender
            || Random.Next(100) >= 20)
            return;
        var effect = new Effect(WeaponCannotDamageMessage) { Creator = attacker.Id, DurationType = EffectDuration.Instant };
        effect.Ints[0] = stage;
        if (IsImmuneToEffect(defender, effect))
            return;
        // Example: attacker level 12 gives DC 22; the effect, which carries the stage, is added
        // only on a failed save.
        if (RecordSave(SavingThrows.Roll(this, defender, 1, LevelRules.Level(Data, attacker) + 10, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) == 0)
            onHit.Add(effect);
    }

    /// <summary>Knockdown of the power blast and power attack feats: DC level + 2 x the ability
    /// modifier, always rolled.</summary>
    bool PowerCriticalKnockdown(CreatureObject attacker, GameObject target, int feat,
        AttackOutcome outcome, List<Effect> onHit)
    {
        // Feats in neither set return false. Power blast scales with Dexterity and power attack
        // with Strength.
        bool blast = SpecialAttacks.PowerBlast.Contains(feat);
        if (!blast && !SpecialAttacks.PowerAttack.Contains(feat))
            return false;
        if (outcome.Result != 2 || target is not CreatureObject defender)
            return false;
        // Example: level 10 with a Strength modifier of 3 gives DC 16.
        int dc = LevelRules.Level(Data, attacker) + 2 * CharacterRules.Modifier(attacker,
            blast ? Ability.Dexterity : Ability.Strength);
        // A chance of 100 makes TryKnockdown skip its chance roll.
        return TryKnockdown(attacker, defender, dc, 100, onHit);
    }

    void ShieldBreakerEffects(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        // On any hit against a creature, two instant effects are appended with no save or roll.
        if (!CombatRules.Hits(outcome.Result) || target is not CreatureObject)
            return;
        var maxDamage = new Effect(30) { Creator = attacker.Id, DurationType = EffectDuration.Instant };
        maxDamage.Ints[0] = 8001;
        onHit.Add(maxDamage);
        onHit.Add(new Effect(116) { Creator = attacker.Id, DurationType = EffectDuration.Instant });
    }

    /// <summary>The knockdown effect, Fortitude save and chance roll shared by the rows above.</summary>
    bool TryKnockdown(CreatureObject attacker, CreatureObject defender, int dc, int chance,
        List<Effect> onHit)
    {
        var knockdown = new Effect(60) { Creator = attacker.Id, DurationType = EffectDuration.Temporary, Duration = 0.1f };
        // MarkApplication runs before the immunity check, so it runs even when the knockdown is
        // then refused.
        MarkApplication();
        if (IsImmuneToEffect(defender, knockdown))
            return false;
        // A non-zero save result means the defender resisted, and nothing is added.
        if (RecordSave(SavingThrows.Roll(this, defender, 1, dc, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) != 0)
            return false;
        // The chance roll comes after the save, and only when the chance is below 100.
        if (chance < 100 && Random.Next(100) >= chance)
            return false;
        onHit.Add(knockdown);
        // LandState(14) is recorded only when the knockdown is actually added.
        LandState(14);
        return true;
    }

    /// <summary>The unarmed attack types, 7 and 8.</summary>
    bool UnarmedAttack(CreatureObject attacker)
    {
        // Attack types 7 and 8 count as unarmed here.
        int type = CombatRules.AttackType(this, attacker, false);
        return type is 7 or 8;
    }

    /// <summary>Removes the struck creature's active shields.</summary>
    void ApplyShieldBreaker(GameObject target)
    {
        if (target is not CreatureObject creature)
            return;
        List<Effect> own = creature.Effects;
        // The scan starts at the first type 2 effect and stops at the first effect of type above
        // 2, so only that run is examined. Shields with Ints[4] equal to 1 are removed.
        for (int i = own.FindIndex(effect => effect.Type == 2); i >= 0 && i < own.Count
            && own[i].Type <= 2; i++)
            if (own[i].Type == 2 && own[i].Ints[4] == 1)
            {
                if (Trace) Log($"[trace] shield breaker: {creature} loses shield #{own[i].Id}");
                RemoveEffect(creature, own[i].Id);
            }
    }

    /// <summary>The assassin protocol's damage: the target's current hit points divided by
    /// 4, 3 or 2 by stage, applied at once.</summary>
    void ApplyAssassinProtocol(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature)
            return;
        // Stages outside 1 to 3 do nothing. Example: 60 hit points at stage 2 gives 20 damage.
        int divisor = effect.Ints[0] switch { 1 => 4, 2 => 3, 3 => 2, _ => 0 };
        if (divisor == 0)
            return;
        int amount = creature.CurrentHitPoints / divisor;
        // Low hit points can round down to 0, for instance 3 at stage 1, and then nothing is
        // applied.
        if (amount <= 0)
            return;
        // The damage effect keeps the original effect's creator and is applied instantly.
        var killer = new Effect(PlagueSpell) { Creator = effect.Creator };
        killer.Ints[0] = amount;
        killer.Ints[1] = 16;
        killer.Ints[6] = 1;
        ApplyEffect(creature, killer, EffectDuration.Instant, 0, false);
    }

    /// <summary>
    /// Weapon sets are on in TSL or when the data's WeaponSets feature is set.
    /// </summary>
    public bool WeaponSetsEnabled => IsTsl || Data.Features.WeaponSets;

    public WeaponSwapRequest RequestWeaponSwap(CreatureObject creature, long realMs,
        bool immediate = false)
    {
        // A null creature, a non-zero RestrictMode or disabled weapon sets return Restricted
        // before any cooldown is touched.
        if (creature == null || RestrictMode != 0 || !WeaponSetsEnabled)
            return WeaponSwapRequest.Restricted;
        if (realMs < creature.WeaponSwapReadyMs)
            return WeaponSwapRequest.CoolingDown;
        // The next swap is allowed 1000 ms later. The cooldown is set before the command is
        // handled, and the result is Sent whether the swap ran now or was scheduled.
        creature.WeaponSwapReadyMs = realMs + 1000;
        HandleCombatRoundInputCommand(creature, immediate);
        return WeaponSwapRequest.Sent;
    }

    /// <summary>Queues the swap at once when possible, otherwise schedules it (at most four) and
    /// makes sure a <see cref="CombatRoundAction"/> is queued.</summary>
    internal bool HandleCombatRoundInputCommand(CreatureObject creature, bool immediate)
    {
        // An uncommandable creature gets neither a swap nor a scheduled entry.
        if (!creature.Commandable)
            return false;
        if (immediate)
        {
            QueueSwitchWeapons(creature);
            return true;
        }
        // A leader out of combat with nothing scheduled loses its actions, so the empty-queue
        // check below swaps at once.
        if (!creature.InCombat && creature.ScheduledAttacks.Count == 0 && ReferenceEquals(creature, Leader))
        {
            ClearAllActions(creature);
        }
        if (creature.Actions.Count == 0)
        {
            QueueSwitchWeapons(creature);
            return true;
        }
        // While fewer than four entries are scheduled, the swap is added as another
        // ScheduledAttack; a request beyond four is dropped.
        if (creature.ScheduledAttacks.Count < 4)
            creature.ScheduledAttacks.Add(new ScheduledAttack(creature, null, null, null, -1, null, null, null, true));
        else if (Trace)
            Log($"[trace] {creature}: weapon swap dropped, 4 actions already scheduled");
        // A CombatRoundAction is appended only if none is already queued, so repeated requests do
        // not stack them.
        bool queued = false;
        foreach (ObjectAction scheduled in creature.Actions)
            queued |= scheduled is CombatRoundAction;
        if (!queued)
            creature.Actions.AddLast(new CombatRoundAction());
        // False tells the caller that the swap was deferred rather than queued.
        return false;
    }

    /// <summary>What a swap does: hands and sets both holding or both empty switch, otherwise
    /// the hands are emptied or filled.</summary>
    public static WeaponSwapOutcome SwapOutcomeFor(CreatureObject creature)
    {
        // Slots 4 and 5 are the hands, and the FeatsTutorial and PowersTutorial slots are the
        // quick set. Example: hands full and set empty gives Unequip; hands empty and set full
        // gives Equip; both full or both empty gives Switch.
        bool hands = creature.Equipment.GetValueOrDefault(4) != null
            || creature.Equipment.GetValueOrDefault(5) != null;
        bool sets = creature.Equipment.GetValueOrDefault(FeatsTutorial) != null
            || creature.Equipment.GetValueOrDefault(PowersTutorial) != null;
        return hands != sets
            ? hands ? WeaponSwapOutcome.Unequip : WeaponSwapOutcome.Equip
            : WeaponSwapOutcome.Switch;
    }

    /// <summary>Queues <see cref="SwitchWeaponsAction"/> and starts a new equip generation.</summary>
    public void ActionSwitchWeapons(CreatureObject creature)
    {
        // Setting _equipQueued and bumping _equipQueueSerial marks a new equip generation.
        creature.Actions.AddLast(new SwitchWeaponsAction());
        _equipQueued = true;
        _equipQueueSerial++;
    }

    void QueueSwitchWeapons(CreatureObject creature)
    {
        // Existing actions are cleared so the swap is the only queued action.
        ClearAllActions(creature);
        ActionSwitchWeapons(creature);
    }

    /// <summary>Swaps the hands with the quick weapon set and, in combat, attacks again.</summary>
    internal void SwitchWeapons(CreatureObject creature)
    {
        if (!WeaponSetsEnabled)
            return;
        // All four items are read before any change, and scheduled attacks are dropped.
        ClearAllActions(creature);
        ItemObject rightHand = creature.Equipment.GetValueOrDefault(4);
        ItemObject leftHand = creature.Equipment.GetValueOrDefault(5);
        ItemObject set1Right = creature.Equipment.GetValueOrDefault(FeatsTutorial);
        ItemObject set1Left = creature.Equipment.GetValueOrDefault(PowersTutorial);
        creature.ScheduledAttacks.Clear();
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature}: weapon swap: hands {rightHand?.TemplateResRef ?? "-"}/{leftHand?.TemplateResRef ?? "-"}, set 2 {set1Right?.TemplateResRef ?? "-"}/{set1Left?.TemplateResRef ?? "-"}");
        // The hand change is weighted when the quick set holds anything or the leader's DriveSpeed
        // is positive.
        bool weighted = set1Right != null || set1Left != null || Leader?.DriveSpeed > 0f;
        // All four slots are emptied inside the HandChanges scope before any equip, so no item is
        // still sitting in its target slot when it is re-equipped.
        using (HandChanges(weighted ? HandChange.Weighted : HandChange.None))
        {
            UnequipForSwap(creature, set1Left);
            UnequipForSwap(creature, set1Right);
            UnequipForSwap(creature, leftHand);
            UnequipForSwap(creature, rightHand);
        }
        // The set items go into the hands and the former hand items into the set slots.
        EquipForSwap(creature, set1Right, 4);
        EquipForSwap(creature, set1Left, 5);
        EquipForSwap(creature, rightHand, FeatsTutorial);
        EquipForSwap(creature, leftHand, PowersTutorial);
        // A re-attack happens only in combat with CombatStateMode 1 and a last target that still
        // resolves.
        if (creature.InCombat && creature.CombatStateMode == 1)
        {
            if (creature.LastAttackTarget is { } last && Get(last.Id) is not null)
            {
                ScheduledAttack next = SwapReattack(creature, last);
                RequestAttack(creature, next.Target, next, false);
            }
        }
    }

    /// <summary>Whom a mid-combat swap attacks: the last target, or, with
    /// <c>Data.Features.AiSwapTargetsAttacker</c> and the last target out of reach, a seen and
    /// hostile last attacker within reach or one step of it.</summary>
    internal ScheduledAttack SwapReattack(CreatureObject creature, GameObject last)
    {
        // The last target is kept unless all of these hold: the feature is on, NoApproach is true,
        // the last target is a creature and it is outside max range.
        if (!Data.Features.AiSwapTargetsAttacker || !AttackAction.NoApproach(this, creature)
            || last is not CreatureObject lastCreature || AttackAction.WithinMaxRange(this, creature, lastCreature))
            return new ScheduledAttack(last);
        // The attacker taken instead must be a different creature from both, still resolvable,
        // alive, not downed, seen and an enemy.
        if (creature.LastAttacker is CreatureObject attacker && !ReferenceEquals(attacker, last)
            && !ReferenceEquals(attacker, creature) && Get(attacker.Id) is not null
            && !attacker.Destroyed && !attacker.IsDead && !IsDowned(attacker)
            && creature.Perception.TryGetValue(attacker.Id, out var state) && state.Seen
            && Factions.IsEnemy(this, creature, attacker))
        {
            (float distance, float max) = AttackAction.RangeTo(this, creature, attacker);
            // Within max range, the attacker is attacked directly and becomes LastHostileTarget.
            if (!AttackAction.BeyondMaxRange(distance, max))
            {
                if (Trace)
                    Log($"[trace] {Time:0.000}s {creature}: weapon swap re-attacks its attacker {attacker}, {last} out of reach");
                creature.LastHostileTarget = attacker;
                return new ScheduledAttack(attacker);
            }
            // Within one metre past max range, with a walkable straight line, the attack is
            // scheduled with the attacker as its final argument so it comes with a step in.
            if (!AttackAction.BeyondMaxRange(distance, max + 1f) && SwapStepClear(creature, attacker))
            {
                if (Trace)
                    Log($"[trace] {Time:0.000}s {creature}: weapon swap re-attacks its attacker {attacker} with a step in ({distance:0.00} m, max {max:0.00}), {last} out of reach");
                creature.LastHostileTarget = attacker;
                return new ScheduledAttack(attacker, null, null, null, -1, null, null, null, false, attacker);
            }
        }
        // This trace only explains why no attacker was taken instead.
        if (Trace)
        {
            (float distance, float max) = AttackAction.RangeTo(this, creature, lastCreature);
            string why = creature.LastAttacker is not CreatureObject last2 || ReferenceEquals(last2, last)
                ? "no other last attacker"
                : $"last attacker {last2}{(Factions.IsEnemy(this, creature, last2) ? "" : " not an enemy")}{(creature.Perception.TryGetValue(last2.Id, out var attackerState) && attackerState.Seen ? "" : " unseen")}{(last2.IsDead || IsDowned(last2) ? " dead or down" : "")} at {AttackAction.RangeTo(this, creature, last2).Item1:0.00} m, max {AttackAction.RangeTo(this, creature, last2).Item2:0.00}{(SwapStepClear(creature, last2) ? "" : ", line blocked")}";
            Log($"[trace] {Time:0.000}s {creature}: weapon swap re-attacks {last} out of reach ({distance:0.00} m, max {max:0.00}), no attacker to take instead: {why}");
        }
        // Without a usable attacker, the last target is re-attacked even though it is out of
        // reach.
        return new ScheduledAttack(last);
    }

    /// <summary>Whether the straight line toward the attacker is walkable; true without a walkmesh.</summary>
    bool SwapStepClear(CreatureObject creature, CreatureObject attacker)
        => Walkmesh is not { } walkmesh
            || walkmesh.LineWalkable(creature.Position, new Vector2(attacker.Position.X, attacker.Position.Y),
                creature.PersonalSpace);

    /// <summary>
    /// Only an item that is actually equipped is unequipped, and its inventory sound plays.
    /// </summary>
    void UnequipForSwap(CreatureObject creature, ItemObject? item)
    {
        if (item != null && creature.Equipment.ContainsValue(item))
        {
            ItemRules.Unequip(this, creature, item, false);
            PlayItemInventorySound(creature, item);
        }
    }

    /// <summary>Mounts a swap item into its slot; a refused item stays in the inventory.</summary>
    void EquipForSwap(CreatureObject creature, ItemObject? item, int slot)
    {
        // A refused equip only logs when tracing is on; the item stays in the inventory.
        if (item != null && !RunEquip(creature, item, slot, false, false) && Trace)
            Log($"[trace] {creature}: weapon swap: {item.TemplateResRef} refused for slot {slot}, stays in the inventory");
    }

    /// <summary>
    /// This is stored on Conversations and only passed through here.
    /// </summary>
    public int DialogCameraCount
    {
        get => Conversations.DialogCameraCount;
        set => Conversations.DialogCameraCount = value;
    }

    /// <summary>Enters a held pose (any non-zero state), interrupting the running idle, or leaves
    /// it (0), resetting the animation state.</summary>
    internal void HoldPose(CreatureObject creature, int state)
    {
        // Asking for the pose already held does nothing.
        if (state == creature.HeldPoseState)
            return;
        // Leaving a pose resets the animation only if one was held.
        if (state == 0)
        {
            if (creature.HeldPoseState != 0)
                ResetAnimationState(creature);
            return;
        }
        // The animation state is overwritten and the idle interrupted before the new pose state is
        // stored.
        creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        creature.IdleState.Interrupt();
        creature.HeldPoseState = state;
    }

    /// <summary>Resets the animation state of every party member holding a pose.</summary>
    internal void ReleaseContentPoses()
    {
        // Only party members holding a pose are reset; their HeldPoseState is not written here.
        foreach (GameObject game in Objects)
            if (game is CreatureObject posing && posing.HeldPoseState != 0 && IsPartyMember(posing))
                ResetAnimationState(posing);
    }

    /// <summary>
    /// This returns the Subtitles flag from the game options.
    /// </summary>
    public static bool LoadSubtitles(GameOptions options)
        => options.Game.Subtitles;

    public bool DevicesActive
    {
        get => Conversations.DevicesActive;
        private set => Conversations.DevicesActive = value;
    }

    /// <summary>
    /// When nothing changes it returns early, so the trace logs only real changes.
    /// </summary>
    internal void SetDevicesActive(bool active)
    {
        if (DevicesActive == active)
            return;
        DevicesActive = active;
        if (Trace)
            Log($"[trace] input devices {(active ? "on" : "off")} at {Time:0.00} s");
    }

    /// <summary>
    /// This is stored on Conversations; 0x7F000000 is written to it when a pending switch is
    /// cancelled.
    /// </summary>
    public uint PostDialogLeader
    {
        get => Conversations.PostDialogLeader;
        private set => Conversations.PostDialogLeader = value;
    }

    /// <summary>Lets a pending post-dialog leader switch go.</summary>
    public void CancelPostDialogCharacterSwitch()
        => PostDialogLeader = 0x7F000000u;
}
