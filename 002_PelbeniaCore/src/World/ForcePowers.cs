/*
 * Registers the script engine functions for force powers, and holds the force point cost and
 * spending rules that they and the world use. A cost starts from the spells table's forcepoints
 * column and is scaled by a forceadjust alignment factor for party members. Under the TSL economy
 * it is also shifted by the room's force rating and charisma, then raised for certain forms, and
 * finally passed to a module rule hook. Checking and spending both consult the force body effect,
 * which moves a percentage of the cost onto hit points. Every cast opcode goes through one private
 * helper that validates the spell and path and routes the order by caller kind.
 */
using System;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public static class ForcePowers
{
    /// <summary>
    /// Values returned by SpellSide; SideNone makes AlignmentFactor return null, so no alignment
    /// scaling applies.
    /// </summary>
    public const int SideNone = 0, SideLight = 1, SideDark = 2;

    /// <summary>
    /// Each opcode lambda closes over the world and returns the same registry so calls can be
    /// chained; a missing or wrong-kind object yields 0, another fixed default or Void instead of
    /// failing.
    /// </summary>
    public static EngineFunctionRegistry RegisterForcePowers(this EngineFunctionRegistry r, GameWorld w)
    {
        // Argument 0 is the spell and argument 1 the creature; a non-creature object gives 0.
        r.Register("GetHasSpell", c => EngineResult.Of(w.Get<CreatureObject>(c.GetObject(1)) is { } cr && HasSpell(w, cr, c.GetInt(0)) ? 1 : 0));
        r.Register("GetCurrentForcePoints", c => EngineResult.Of(w.Get<CreatureObject>(c.GetObject(0))?.ForcePointsWithTemporary ?? 0));
        r.Register("GetMaxForcePoints", c => EngineResult.Of(w.Get<CreatureObject>(c.GetObject(0))?.MaxForcePoints ?? 0));
        r.Register("SetBonusForcePoints", c => { if (w.Get<CreatureObject>(c.GetObject(0)) is { } cr) w.SetBonusForcePoints(cr, c.GetInt(1)); return EngineResult.Void; });
        r.Register("AddBonusForcePoints", c => { if (w.Get<CreatureObject>(c.GetObject(0)) is { } cr) w.AddBonusForcePoints(cr, c.GetInt(1)); return EngineResult.Void; });
        // Reads the caller's last cost only for a creature or placeable caller; any other caller
        // gives 0.
        r.Register("GetSpellForcePointCost", c => EngineResult.Of(w.Get(c.Caller) is CreatureObject or PlaceableObject ? (w.Get(c.Caller)!.LastSpellForceCost) : 0));
        r.Register("GetLastForcePowerUsed", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.LastForcePowerUsed ?? 0));
        r.Register("GetWasForcePowerSuccessful", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.WasForcePowerSuccessful ?? 0));
        // Argument 0 is the stored value and argument 1 the creature, the reverse of the getters
        // above.
        r.Register("SetForcePowerUnsuccessful", c => { if (ScriptArgs.CreatureArg(w, c, 1) is { } cr) cr.WasForcePowerSuccessful = c.GetInt(0); return EngineResult.Void; });
        // A caller that is not a creature gets a fixed DC of 14.
        r.Register("GetSpellSaveDC", c => EngineResult.Of(w.Get(c.Caller) is CreatureObject cr ? w.SpellSaveDC(cr) : 14));
        r.Register("GetCreatureSize", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0) is { } cr ? CharacterSheet.CreatureSize(w, cr) : 0));
        // A missing creature reports 1.
        r.Register("GetCreatureMovmentType", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.MovementRate ?? 1));
        r.Register("ResistForce", c => EngineResult.Of(w.ResistForce(w.Get(c.Caller), w.Get(c.GetObject(0)), w.Get(c.GetObject(1)))));
        // Argument 1 is the target, and arguments 4, 5 and 6 are the domain level, path and
        // instant flag; the point stays zero because an object is targeted.
        r.Register("ActionCastSpellAtObject", c => OrderCast(w, c, w.Get(c.GetObject(1)), default,
            c.GetInt(4), c.GetInt(5), c.GetInt(6) != 0));
        // Argument 1 must be a location or nothing is ordered; no domain level is passed, and
        // arguments 4 and 5 are the path and instant flag.
        r.Register("ActionCastSpellAtLocation", c => c.GetEngine(1) is ScriptLocation l
            ? OrderCast(w, c, null, l.Position, 0, c.GetInt(4), c.GetInt(5) != 0) : EngineResult.Void);
        // A fake cast takes its path as argument 2 and has no class slot, flag, domain level or
        // instant flag.
        r.Register("ActionCastFakeSpellAtObject", c => OrderCast(w, c, w.Get(c.GetObject(1)), default, 0, c.GetInt(2), false, true));
        r.Register("ActionCastFakeSpellAtLocation", c => c.GetEngine(1) is ScriptLocation l
            ? OrderCast(w, c, null, l.Position, 0, c.GetInt(2), false, true) : EngineResult.Void);
        return r;
    }

    // ---------- force powers ----------

    // a known power the creature can currently afford
    public static bool HasSpell(GameWorld world, CreatureObject creature, int spell) =>
        creature.KnownPowers.Values.Any(list => list.Contains(spell))
        && HasSpellAffords(world, creature, ForceCost(world, creature, spell, world.IsPartyMember(creature)));

    // affordable by plain force points
    public static bool CanAffordSpell(CreatureObject creature, int cost) => cost <= creature.ForcePointsWithTemporary;

    // under force body part of the cost is paid in hit points, which must
    // leave the creature alive; without it only force points count
    public static bool CanAffordSpell(GameWorld world, CreatureObject creature, int cost) =>
        ForceBodyPercent(world, creature) is not { } percent ? CanAffordSpell(creature, cost) :
        cost - cost * percent / 100 <= creature.ForcePointsWithTemporary
            && creature.HitPointsWithTemporary - cost * percent / 100 > 0;

    /// <summary>
    /// Unlike the world-aware CanAffordSpell, the force point side compares only the hit point
    /// share, and at least 2 hit points must remain; for example, cost 20 at 50% needs 10 force
    /// points and more than 11 hit points.
    /// </summary>
    public static bool HasSpellAffords(GameWorld world, CreatureObject creature, int cost) =>
        ForceBodyPercent(world, creature) is not { } percent ? CanAffordSpell(creature, cost) :
        cost * percent / 100 <= creature.ForcePointsWithTemporary
            && creature.HitPointsWithTemporary - cost * percent / 100 > 1;

    /// <summary>
    /// Returns null outside TSL power rules or without a force body effect; otherwise the first
    /// such effect's level maps 0, 1 and 2 to 50, 40 and 30 percent, and any other level to 0.
    /// </summary>
    public static int? ForceBodyPercent(GameWorld world, CreatureObject creature)
    {
        if (!TslRules.Powers(world.Data)) return null;
        foreach (var effect in creature.Effects)
            if (effect.Type == EffectTypes.ForceBody) // force body
                return effect.Ints[0] switch { 0 => 50, 1 => 40, 2 => 30, _ => 0 };
        return null;
    }

    // returns the hit points the body's casting took
    public static int SpendForcePoints(GameWorld world, CreatureObject creature, int cost)
    {
        // Without force body the full cost comes from force points and no hit points are taken.
        if (ForceBodyPercent(world, creature) is not { } percent)
        {
            SpendForcePoints(creature, cost);
            return 0;
        }
        // Only the percentage share is charged; for example, cost 20 at 40% gives 8.
        int hpCost = cost * percent / 100;
        // Temporary force points that cover the share absorb it alone, and no hit points are
        // taken.
        if (hpCost <= creature.TemporaryForcePoints) { creature.TemporaryForcePoints -= hpCost; return 0; }
        // Otherwise the share is drawn from force points, which floor at 0, and is then charged to
        // hit points as well.
        SpendForcePoints(creature, hpCost);
        if (hpCost <= creature.TemporaryHitPoints) { creature.TemporaryHitPoints -= hpCost; return hpCost; }
        // Temporary hit points are used before current ones, which floor at 1 for a MinOneHP
        // creature and at 0 otherwise.
        creature.CurrentHitPoints = Math.Max(creature.MinOneHP ? 1 : 0,
            creature.CurrentHitPoints + creature.TemporaryHitPoints - hpCost);
        creature.TemporaryHitPoints = 0;
        return hpCost;
    }

    /// <summary>
    /// Reports the amount actually charged: 0 outside TSL power rules, the force body share when
    /// that effect is present, else the full cost.
    /// </summary>
    public static int FinalForceCost(GameWorld world, CreatureObject caster, int spell)
    {
        if (!TslRules.Powers(world.Data)) return 0;
        int cost = ForceCost(world, caster, spell, world.IsPartyMember(caster));
        return ForceBodyPercent(world, caster) is { } percent ? cost * percent / 100 : cost;
    }

    // spending draws on the temporary points first, the permanent last
    public static void SpendForcePoints(CreatureObject creature, int cost)
    {
        // For example, with 5 temporary, 10 current and a cost of 8, temporary drops to 0 and
        // current to 7; a shortfall leaves current at 0.
        if (cost <= creature.TemporaryForcePoints) creature.TemporaryForcePoints -= cost;
        else
        {
            creature.CurrentForcePoints = Math.Max(0, creature.CurrentForcePoints + creature.TemporaryForcePoints - cost);
            creature.TemporaryForcePoints = 0;
        }
    }

    /// <summary>
    /// The TSL economy path adds charisma, form and the room force rating, the last only when the
    /// caster's area id resolves to an area; the other path applies only alignment scaling and
    /// form. Both results pass through the rule hook.
    /// </summary>
    public static int ForceCost(GameWorld world, CreatureObject caster, int spell, bool partyMember)
    {
        int cost = TslRules.ForceEconomy(world.Data)
            ? TslForceCost(world.Data, spell, caster.GoodEvil, partyMember,
                CharacterRules.Modifier(caster, Ability.Charisma),
                world.Get(caster.AreaId) is { Kind: ObjectKind.Area } ? world.RoomForceRating(caster.Position) : 0,
                Forms.Current(world, caster))
            : FormCost(ForceCost(world.Data, spell, caster.GoodEvil, partyMember), Forms.Current(world, caster));
        return ModForceCost(world, caster, spell, partyMember, cost);
    }

    // a module's ForceCost rule hook sees the resolved cost and the final
    // word - it can discount or surcharge a power
    public static int ModForceCost(GameWorld world, CreatureObject caster, int spell, bool partyMember, int cost)
        => world.RuleHooked("ForceCost")
            ? Math.Max(0, world.RunRuleHook("ForceCost",
                new RuleInputs().Object("caster", caster.Id).Int("spell", spell)
                    .Int("partyMember", partyMember ? 1 : 0).Int("cost", cost), cost))
            : cost;

    // spells.2da forcepoints, scaled for a party member by the alignment
    // factor, shifted by the room's force rating (down for an alignment row
    // of 6 and above, up below 5), floored at 1, then adjusted for the form
    public static int TslForceCost(GameData data, int spell, int goodEvil, bool partyMember,
        int charismaModifier, int roomRating, int form)
    {
        // A spell with no forcepoints entry, or out of range, costs 0 and skips every adjustment,
        // including the floor of 1.
        int cost = BaseForcePoints(data, spell);
        if (cost == 0) return 0;
        // Alignment in tens; for example, goodEvil 73 gives row 7, which lowers the cost by
        // roomRating/20, while row 5 gets no shift.
        int row = goodEvil / 10;

        if (partyMember && AlignmentFactor(data, spell, goodEvil) is { } factor)
        {
            // a surcharge above 1 shrinks by 0.05 per point of charisma
            // modifier, never below 1
            if (factor > 1f && charismaModifier > 0)
                factor = Math.Max(1f, factor - 0.05f * charismaModifier);
            // For example, cost 10 with factor 1.5 and a charisma modifier of 4 gives factor 1.3
            // and cost 13 after truncation.
            cost = (int)(cost * (double)factor);
        }
        if (row >= 6) cost -= roomRating / 20;
        else if (row < 5) cost += roomRating / 20;
        cost = Math.Max(1, cost);

        return FormCost(cost, form);
    }

    // forms 266 and 268 raise a power's cost by 20%
    public static int FormCost(int cost, int form)
        => cost != 0 && (form == 266 || form == 268) ? (int)(cost * (double)1.2f) : cost;

    /// <summary>
    /// The non-TSL cost is the base points, times the alignment factor for a party member,
    /// truncated, with no room, charisma or floor.
    /// </summary>
    public static int ForceCost(GameData data, int spell, int goodEvil, bool partyMember)
    {
        int cost = BaseForcePoints(data, spell);
        if (!partyMember || AlignmentFactor(data, spell, goodEvil) is not { } factor) return cost;
        return (int)(cost * (double)factor);
    }

    public static int BaseForcePoints(GameData data, int spell)
    {
        var table = data.Get2DA("spells");
        // The unsigned comparison rejects negative ids and ids past the table in one test; a
        // missing cell gives 0.
        return (unchecked((uint)spell) >= (uint)table.RowCount) ? 0 : table.GetInt(spell, "forcepoints") ?? 0;
    }

    // the forceadjust row for the caster's alignment, in the colour the
    // spell is aligned to
    public static float? AlignmentFactor(GameData data, int spell, int goodEvil)
    {
        int side = SpellSide(data, spell);
        if (side == SideNone) return null;
        var table = data.Get2DA("forceadjust");
        // Clamping keeps extreme alignments on the first or last row; a missing cell gives a
        // neutral factor of 1.
        int row = Math.Clamp(goodEvil / 10, 0, table.RowCount - 1);
        return table.GetFloat(row, side == SideLight ? "goodcost" : "evilcost") ?? 1f;
    }

    public static int SpellSide(GameData data, int spell)
    {
        if (spell < 0) return SideNone;
        var table = data.Get2DA("spells");
        if (unchecked((uint)spell) >= (uint)table.RowCount) return SideNone;
        // A missing cell becomes "-", which gives SideNone; only the first letter is checked, in
        // either case.
        string goodEvil = table.GetString(spell, "goodevil") ?? "-";
        return goodEvil.Length == 0 ? SideNone : goodEvil[0] is 'G' or 'g' ? SideLight : goodEvil[0] is 'E' or 'e' ? SideDark : SideNone;
    }

    // the shared body of the ActionCastSpellAtObject / ActionCastSpellAtLocation opcodes and of
    // their fake-cast twins
    private static EngineResult OrderCast(GameWorld world, EngineCall c, GameObject? target, System.Numerics.Vector3 point,
        int domain, int path, bool instant, bool fake = false)
    {
        int spell = c.GetInt(0);
        // Rejects negative spells, ids above the row count and paths outside 0 to 4, and orders
        // nothing for them.
        if (spell < 0 || spell > world.Data.Get2DA("spells").RowCount || path is < 0 or > 4)
            return EngineResult.Void;
        // Path 4 is passed on as 5; paths 0 to 3 are unchanged.
        path = path == 4 ? 5 : path;
        var caller = world.Get(c.Caller);
        // A fake cast is ordered for any caller; OrderFakeCast keeps those it can cast for.
        if (fake)
        {
            if (caller != null)
                world.OrderFakeCast(caller, spell, target, point, path);
        }
        else if (caller is CreatureObject cr)
            world.OrderCastSpell(cr, spell, target, point, c.GetInt(3) != 0, c.GetInt(2), domain, path, instant);
        else if (caller is PlaceableObject pp)
            world.OrderPlaceableCast(pp, spell, target, point, path);
        // The script gets no result from the order.
        return EngineResult.Void;
    }
}
