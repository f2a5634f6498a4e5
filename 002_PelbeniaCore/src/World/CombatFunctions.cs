/*
 * Registers the combat, faction and perception engine functions on an EngineFunctionRegistry. Each
 * builtin is a closure over one GameWorld that reads its arguments through ScriptArgs and
 * EngineCall and answers with an EngineResult. Most builtins resolve their first object argument
 * before touching the second, so a missing first object means the second argument is never read.
 * The two nearest-creature builtins pack three (type, value) criteria through NearestArgs and pass
 * them to NearestCreature. NearestCreature scans the world's objects, filters each one through
 * Passes and PerceptionMatches, and ranks the survivors in a thread-static scratch list that is
 * emptied before it returns.
 */
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// This file holds the combat, faction and perception builtins.
public static class CombatFunctions
{
    // The candidate scan's sort buffer, reused instead of allocated. Thread-static and cleared after
    // use, so the buffer never retains a world's creatures between calls, and worlds on other threads
    // never share one.
    [ThreadStatic]
    private static List<(float Distance, int Index, CreatureObject Candidate)>? _nearestScratch;

    /// <summary>
    /// Adds every builtin below to r and returns the same registry, so calls can be chained. Each
    /// lambda captures w, so the registered functions are bound to that one world.
    /// </summary>
    public static EngineFunctionRegistry RegisterCombat(this EngineFunctionRegistry r, GameWorld w)
    {
        // Object id returned by several object-valued builtins below when they have nothing to
        // report, for example when the creature argument does not resolve.
        const uint Invalid = 0x7F000000u;

        // A placeable whose HostileAppearance is false is never an enemy: b stays null and the
        // answer is false without the second argument being read. Any other object kind, creatures
        // included, goes on to the faction check.
        r.Register("GetIsEnemy", c =>
        {
            var a = ScriptArgs.ObjectArg(w, c, 0);
            var b = a != null && ((a is not PlaceableObject p) || p.HostileAppearance)
                ? ScriptArgs.ObjectArg(w, c, 1)
                : null;
            return ScriptArgs.Bool(a != null && b != null && Factions.IsEnemy(w, a, b));
        });
        r.Register("GetIsFriend", c =>
        {
            var a = ScriptArgs.ObjectArg(w, c, 0);
            var b = a != null ? ScriptArgs.ObjectArg(w, c, 1) : null;
            return ScriptArgs.Bool(a != null && b != null && Factions.IsFriend(w, a, b));
        });
        r.Register("GetIsNeutral", c =>
        {
            var a = ScriptArgs.ObjectArg(w, c, 0);
            var b = a != null ? ScriptArgs.ObjectArg(w, c, 1) : null;
            return ScriptArgs.Bool(a != null && b != null && Factions.IsNeutral(w, a, b));
        });
        // Returns 0 when either object fails to resolve; otherwise the value comes from
        // Factions.Reputation.
        r.Register("GetReputation", c =>
        {
            var a = ScriptArgs.ObjectArg(w, c, 0);
            var b = a != null ? ScriptArgs.ObjectArg(w, c, 1) : null;
            return EngineResult.Of(a != null && b != null ? Factions.Reputation(w, a, b) : 0);
        });
        // The change is applied to the faction matrix, keyed by the faction ids of the two objects
        // rather than by the objects themselves. A plot creature as subject leaves the matrix
        // untouched.
        r.Register("AdjustReputation", c =>
        {
            var target = ScriptArgs.CreatureArg(w, c, 0);
            var subject = target != null ? ScriptArgs.ObjectArg(w, c, 1) : null;
            if (target != null && subject != null && subject is not CreatureObject { Plot: true })
            {
                w.FactionMatrix.Adjust(w.FactionIdOf(target), w.FactionIdOf(subject), c.GetInt(2));
            }

            return EngineResult.Void;
        });
        // Moves a non-player creature into master's faction. Nothing happens if either one is a
        // player character or fails to resolve, and master is read only after creature passes.
        r.Register("ChangeFaction", c =>
        {
            var creature = ScriptArgs.CreatureArg(w, c, 0);
            var master = creature != null && !creature.IsPC ? ScriptArgs.CreatureArg(w, c, 1) : null;
            if (creature != null && master != null && !master.IsPC)
            {
                creature.Faction = master.Faction;
            }

            return EngineResult.Void;
        });
        // Only a creature caller can attack. The weapon choice runs before the attack request and
        // receives the calling script's program name.
        r.Register("ActionAttack", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { } attacker && ScriptArgs.ObjectArg(w, c, 0) is { } target)
            {
                WeaponChoice.DrawForFirstAttack(w, attacker, target, c.Vm.ProgramName);
                w.RequestAttack(attacker, target);
            }

            return EngineResult.Void;
        });
        // Returns 0 when the caller is not a creature or the target fails to resolve; otherwise it
        // returns the result of CombatRules.TouchAttack, and a nonzero second argument sets its
        // last flag. The ranged variant below differs only in passing true.
        r.Register("TouchAttackMelee", c =>
        {
            var attacker = w.Get<CreatureObject>(c.Caller);
            var target = attacker != null ? ScriptArgs.ObjectArg(w, c, 0) : null;
            return EngineResult.Of(attacker != null && target != null
                ? CombatRules.TouchAttack(w, attacker, target, false, c.GetInt(1) != 0)
                : 0);
        });
        r.Register("TouchAttackRanged", c =>
        {
            var attacker = w.Get<CreatureObject>(c.Caller);
            var target = attacker != null ? ScriptArgs.ObjectArg(w, c, 0) : null;
            return EngineResult.Of(attacker != null && target != null
                ? CombatRules.TouchAttack(w, attacker, target, true, c.GetInt(1) != 0)
                : 0);
        });
        r.Register("CancelCombat", c =>
        {
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature)
            {
                w.CancelCombat(creature);
            }

            return EngineResult.Void;
        });
        r.Register("GetIsInCombat", c =>
        {
            var creature = ScriptArgs.CreatureArg(w, c, 0);
            // With a nonzero second argument, a creature counts as in combat only while it is in
            // the fake out-of-combat mode (2). With one argument or zero, InCombat alone decides.
            return ScriptArgs.Bool(creature != null && creature.InCombat
                && (c.ArgumentCount < 2 || c.GetInt(1) == 0 || creature.CombatStateMode == 2));
        });
        // A nonzero second argument switches the fake combat state on and zero switches it off;
        // GameWorld.SetFakeCombatState does the rest.
        r.Register("SetFakeCombatState", c =>
        {
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature)
            {
                w.SetFakeCombatState(creature, c.GetInt(1) != 0);
            }

            return EngineResult.Void;
        });
        // FlourishWeapon's first flag is true only while the world has a leader whose DriveSpeed
        // is above zero. Destroyed creatures are skipped.
        r.Register("CreatureFlourishWeapon", c =>
        {
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature && !creature.Destroyed)
            {
                w.FlourishWeapon(creature, w.Leader is { DriveSpeed: > 0f }, false);
            }

            return EngineResult.Void;
        });
        r.Register("ChangeObjectAppearance", c =>
        {
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature && !creature.Destroyed)
            {
                w.ChangeAppearancePermanently(creature, c.GetInt(1));
            }

            return EngineResult.Void;
        });

        // These getters pass the stored reference to ScriptArgs.LiveObject, which decides what a
        // null reference becomes. GetBlockingCreature and GetFoundEnemyCreature instead turn a
        // null directly into Invalid.
        r.Register("GetAttackTarget", c =>
            ScriptArgs.LiveObject(ScriptArgs.CreatureArg(w, c, 0)?.AttackTarget));
        r.Register("GetAttemptedAttackTarget", c =>
            ScriptArgs.LiveObject(ScriptArgs.CallerCreature(w, c)?.AttemptedAttackTarget));
        r.Register("GetBlockingCreature", c =>
            EngineResult.OfObject(ScriptArgs.CreatureArg(w, c, 0)?.LastBumped?.Creature.Id ?? Invalid));
        r.Register("GetFoundEnemyCreature", c =>
            EngineResult.OfObject(ScriptArgs.CreatureArg(w, c, 0)?.FoundEnemy?.Id ?? Invalid));
        r.Register("GetGoingToBeAttackedBy", c =>
            ScriptArgs.LiveObject(ScriptArgs.CreatureArg(w, c, 0)?.GoingToBeAttackedBy));
        r.Register("GetLastHostileTarget", c =>
            ScriptArgs.LiveObject(ScriptArgs.CreatureArg(w, c, 0)?.LastHostileTarget));
        // A destroyed weapon is reported as no weapon before LiveObject sees it.
        r.Register("GetLastWeaponUsed", c =>
        {
            var used = ScriptArgs.CreatureArg(w, c, 0)?.LastWeaponUsed;
            return ScriptArgs.LiveObject(used is { Destroyed: false } ? used : null);
        });
        // Creatures and situated objects each keep their own LastAttacker; any other object kind
        // yields null.
        r.Register("GetLastAttacker", c =>
            ScriptArgs.LiveObject(ScriptArgs.ObjectArg(w, c, 0) switch
            {
                CreatureObject creature => creature.LastAttacker,
                SituatedObject situated => situated.LastAttacker,
                _ => null
            }));
        // Unlike GetLastAttacker, this reads the calling object rather than an argument, as do the
        // two damage totals below, which are 0 when the caller does not resolve.
        r.Register("GetLastDamager", c =>
            ScriptArgs.LiveObject(w.Get(c.Caller) switch
            {
                CreatureObject creature => creature.LastDamager,
                SituatedObject situated => situated.LastDamager,
                _ => null
            }));
        r.Register("GetTotalDamageDealt", c =>
            EngineResult.Of(w.Get(c.Caller) is { } damager ? GameWorld.TotalDamageDealt(damager) : 0));
        r.Register("GetDamageDealtByType", c =>
            EngineResult.Of(w.Get(c.Caller) is { } damager ? GameWorld.DamageDealtByType(damager, c.GetInt(0)) : 0));
        // A dead creature stored as the last hostile actor is cleared from the field when read, so
        // later calls see null too. Situated objects are checked first; an argument that is
        // neither situated nor a creature yields Invalid.
        r.Register("GetLastHostileActor", c =>
        {
            if (ScriptArgs.ObjectArg(w, c, 0) is SituatedObject situated)
            {
                if (situated.LastHostileActor is CreatureObject { IsDead: true })
                {
                    situated.LastHostileActor = null;
                }

                return ScriptArgs.LiveObject(situated.LastHostileActor);
            }

            var creature = ScriptArgs.CreatureArg(w, c, 0);
            if (creature == null)
            {
                return EngineResult.OfObject(Invalid);
            }

            if (creature.LastHostileActor is CreatureObject { IsDead: true })
            {
                creature.LastHostileActor = null;
            }

            return ScriptArgs.LiveObject(creature.LastHostileActor);
        });

        // Argument layout: 0 and 1 are the first criterion's type and value, 2 is the source, 3 is
        // n, and 4 to 7 hold the other two criterion pairs.
        r.Register("GetNearestCreature", c =>
        {
            var source = ScriptArgs.ObjectArg(w, c, 2);
            if (source == null)
            {
                return ScriptArgs.LiveObject(null);
            }

            Span<(int Type, int Value)> criteria = stackalloc (int, int)[3];
            NearestArgs(c, 0, 1, 4, criteria);
            return ScriptArgs.LiveObject(NearestCreature(w, source, source.Position, c.GetInt(3), criteria));
        });
        // Same layout as GetNearestCreature, except argument 2 is a location whose position is
        // measured from. The caller creature, or else the world's leader, is the point of view for
        // reputation and perception, and it stays among the candidates.
        r.Register("GetNearestCreatureToLocation", c =>
        {
            if (c.GetEngine(2) is not ScriptLocation location)
            {
                return EngineResult.OfObject(Invalid);
            }

            var source = ScriptArgs.CallerCreature(w, c) ?? w.Leader;
            if (source == null)
            {
                return ScriptArgs.LiveObject(null);
            }

            Span<(int Type, int Value)> criteria = stackalloc (int, int)[3];
            NearestArgs(c, 0, 1, 4, criteria);
            return ScriptArgs.LiveObject(NearestCreature(w, source, location.Position, c.GetInt(3), criteria, false));
        });

        return r;
    }

    /// <summary>
    /// The nth creature nearest a point that fits the criteria, 1 (or less) for the nearest. The
    /// candidates are the live creatures of the module, the ordering is distance with the scan
    /// order behind it, and the reputation and perception criteria are read from the source's
    /// point of view.
    /// </summary>
    public static CreatureObject? NearestCreature(
        GameWorld world,
        GameObject source,
        Vector3 from,
        int nth,
        ReadOnlySpan<(int Type, int Value)> criteria,
        bool excludeSource = true)
    {
        // An nth of 0 or below is treated as 1, so index is zero-based and never negative; for
        // example, nth 3 gives index 2.
        var index = Math.Max(1, nth) - 1;
        // Clearing at entry as well as at exit means a call that throws midway leaves no stale
        // entries for the next call on this thread.
        var ranked = _nearestScratch ??= [];
        ranked.Clear();

        // Cutscene-frozen creatures are dropped only when three conditions hold: the world setting
        // is on, some criterion asks for enemies (type 3, value 1), and the source is not a party
        // member.
        var excludeFrozen = world.AiIgnoresCutsceneFrozen && AsksForEnemy(criteria) && !world.IsPartyMember(source);
        foreach (var obj in world.Objects)
        {
            if (obj is not CreatureObject candidate || candidate.Destroyed || candidate.IsDead)
            {
                continue;
            }

            if (excludeSource && ReferenceEquals(candidate, source))
            {
                continue;
            }

            if (excludeFrozen && GameWorld.IsCutsceneFrozen(candidate))
            {
                continue;
            }

            var passes = true;
            // Criteria combine with AND, and the first failing one ends the check.
            foreach (var (type, value) in criteria)
            {
                if (!Passes(world, source, candidate, type, value))
                {
                    passes = false;
                    break;
                }
            }

            if (passes)
            {
                // Squared distance: sqrt is monotonic, so the ordering is identical. The index is the
                // sort's tiebreaker, since Sort is not stable.
                ranked.Add((Vector3.DistanceSquared(candidate.Position, from), ranked.Count, candidate));
            }
        }

        CreatureObject? result;
        // Ties go to the earliest scanned candidate, because only a strictly smaller distance
        // replaces best. An empty list leaves best at -1 and the result null.
        if (index == 0)
        {
            // The common call is the nearest: a linear pass keeps the first candidate at the minimum.
            var best = -1;
            for (var i = 0; i < ranked.Count; i++)
            {
                if (best >= 0 && ranked[i].Distance.CompareTo(ranked[best].Distance) >= 0)
                {
                    continue;
                }

                best = i;
            }

            result = best < 0 ? null : ranked[best].Candidate;
        }
        else
        {
            // With distances 4, 1, 1 at indices 0, 1, 2, the sorted order is index 1, index 2,
            // index 0, so nth 2 picks the candidate scanned third. Asking past the end of the list
            // returns null.
            ranked.Sort((a, b) =>
            {
                var byDistance = a.Distance.CompareTo(b.Distance);
                return byDistance != 0 ? byDistance : a.Index.CompareTo(b.Index);
            });

            result = index < ranked.Count ? ranked[index].Candidate : null;
        }

        ranked.Clear();
        return result;
    }

    /// <summary>
    /// Whether any criterion asks for enemies of the source.
    /// </summary>
    private static bool AsksForEnemy(ReadOnlySpan<(int Type, int Value)> criteria)
    {
        foreach (var (type, value) in criteria)
        {
            // Type 3 is the reputation criterion in Passes, and value 1 is its enemy case.
            if (type == 3 && value == 1)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests a single criterion. A negative type or value disables it, and an unrecognised type
    /// passes, so a slot filled with either never filters anything.
    /// </summary>
    private static bool Passes(GameWorld world, GameObject source, CreatureObject candidate, int type, int value)
    {
        if (type < 0 || value < 0)
        {
            return true;
        }

        bool matches;
        switch (type)
        {
            case 0: // CREATURE_TYPE_RACIAL_TYPE
                // A race value at or beyond the racial types table's row count matches every
                // candidate; with a 30-row table, for example, value 30 passes all.
                matches = candidate.Race == value || value >= world.Data.Get2DA("racialtypes").RowCount;
                break;
            // Value 1 matches player characters and value 0 matches everyone else; any other value
            // matches nothing.
            case 1:
                matches = (candidate.IsPC ? 1 : 0) == value;
                break;

            case 2: // CREATURE_TYPE_CLASS
                // Matches when any of the candidate's class entries has this class.
                matches = candidate.Classes.Any(k => k.Class == value);
                break;
            case 3: // CREATURE_TYPE_REPUTATION
                // Reputation is asked of the candidate toward the source, not the other way round.
                // Values other than 0, 1 and 2 match nothing.
                matches = value switch
                {
                    0 => Factions.IsFriend(world, candidate, source),
                    1 => Factions.IsEnemy(world, candidate, source),
                    2 => Factions.IsNeutral(world, candidate, source),
                    _ => false
                };
                break;
            case 4: // CREATURE_TYPE_IS_ALIVE
                // Dead and destroyed creatures were already skipped in the scan, so this criterion
                // with TRUE filters nothing more here.
                matches = value != 0; // dead creatures are never candidates, so FALSE finds none
                break;
            case 7: // CREATURE_TYPE_PERCEPTION
                matches = PerceptionMatches(source, candidate, value);
                break;
            // Criterion types with no case here, such as 5 and 6, pass every candidate.
            default:
                matches = true;
                break;
        }

        return matches;
    }

    /// <summary>
    /// Matches the source creature's perception of the candidate against a perception state.
    /// No entry for the candidate counts as neither seen nor heard.
    /// </summary>
    private static bool PerceptionMatches(GameObject source, CreatureObject candidate, int value)
    {
        // A source that is not a creature has no perception table, so it counts as neither seeing
        // nor hearing the candidate, just like a creature with no entry for it.
        var bits = source is CreatureObject observer && observer.Perception.TryGetValue(candidate.Id, out var state)
            ? state
            : default;
        // Values 0 to 3 require an exact seen/heard pair, while 4 to 7 test one sense alone;
        // anything else matches nothing.
        return value switch
        {
            0 => bits.Seen && bits.Heard,
            1 => !bits.Seen && !bits.Heard,
            2 => !bits.Seen && bits.Heard,
            3 => bits.Seen && !bits.Heard,
            4 => !bits.Heard,
            5 => bits.Heard,
            6 => !bits.Seen,
            7 => bits.Seen,
            _ => false
        };
    }

    /// <summary>
    /// Fills all three criterion slots, so criteria must hold at least three entries. The first
    /// pair comes from two separate indices, and the other two come from four consecutive indices
    /// starting at rest; with first 0, firstValue 1 and rest 4, the pairs are arguments (0,1),
    /// (4,5) and (6,7).
    /// </summary>
    internal static void NearestArgs(
        EngineCall c, int first, int firstValue, int rest, Span<(int Type, int Value)> criteria)
    {
        criteria[0] = (c.GetInt(first), c.GetInt(firstValue));
        criteria[1] = (c.GetInt(rest), c.GetInt(rest + 1));
        criteria[2] = (c.GetInt(rest + 2), c.GetInt(rest + 3));
    }
}
