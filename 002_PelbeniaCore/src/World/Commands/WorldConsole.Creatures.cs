/*
 * Registers the creature members of the world console on a ConsoleRegistry. Each r.Member call
 * gives the object kinds it accepts, a name, a usage pattern and help text, then chains argument
 * help, the answer's shape and citations, an optional Reads getter and a Runs handler. A handler
 * takes its subject from the context (c.Creature() or c.Object()) and reads positional arguments
 * through Int, Float, Arg, Has and Is. It then either writes creature fields directly or goes
 * through world and rules calls such as ApplyEffect, RemoveEffect, LevelRules and ItemRules, and
 * returns the report line. Several members hand their whole work to helpers of the WorldConsole
 * partial class, such as Instant, ApplyTimed, Sense, Cast, Throw, UseItemOn and Inspect.
 */
using System.Globalization;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole
{
    /// <summary>
    /// Adds every creature member to r, in the order of the calls below. TalkMember, BarkMember and
    /// SoundSetMember are called between fidget and attack, so their members are registered at that
    /// point in the sequence.
    /// </summary>
    private static void Creatures(ConsoleRegistry r)
    {
        // The Reads getter only formats HitPointsWithTemporary and changes nothing. The Runs
        // handler sets the maximum before the current value, because the clamp uses whatever
        // maximum is in place at that moment. For example, with a maximum of 30, `hp 50 60` first
        // raises the maximum to 60 and then stores 50. Clamping first would have cut the value to
        // 30.
        r.Member(ObjectKinds.Creature, "hp", "N [MAX]",
            "current hit points (with no arguments: hit points with temporary ones)")
         .Arg("N", "current hit points, clamped to 0..maximum")
         .Arg("MAX", "the maximum, set first through the base as SetMaxHitPoints does, so a save keeps it (raised " +
             "to level × (t + 1) when lower); the PC's comes from its level records: for the session only, and said",
             "unchanged")
         .Answers("`TAG: CUR/MAX hit points`")
         .Cites("save-load.md 8.19 \"Fix\"")
         .Reads(c => c.Creature().HitPointsWithTemporary.ToString(Inv))
         .Runs(c =>
         {
             var who = c.Creature();
             var note = "";
             // The maximum is floored at 1, so MAX 0 or MAX -5 is written as 1. The base route is
             // tried first, and the out value it reports is discarded. The direct write below runs
             // only when MAX was given and SetMaxHitPointsThroughBase returned false.
             if (c.Has(1) && !LevelRules.SetMaxHitPointsThroughBase(
                     c.World.Data, who, Math.Max(1, c.Int(1)), out _))
             {
                 // This fallback writes MaxHitPoints on the creature itself and attaches a note to
                 // the reply. The note says the PC's maximum is not kept by a save, and it is the
                 // only way the reply shows that the base route was refused.
                 who.MaxHitPoints = Math.Max(1, c.Int(1));
                 note = " (the PC's maximum comes from its level records: not kept by a save)";
             }
             // N is clamped to 0..MaxHitPoints, so a negative N gives 0. When MAX is omitted, the
             // existing maximum is the upper bound, so `hp 999` on a 40-point creature stores 40.
             who.CurrentHitPoints = Math.Clamp(c.Int(0), 0, who.MaxHitPoints);
             return $"{who}: {who.CurrentHitPoints}/{who.MaxHitPoints} hit points{note}";
         });
        // This mirrors hp for Force points. Two things differ: the maximum may be 0, and the note
        // tells a PC apart from a non-Jedi. The Reads getter reports CurrentForcePoints without
        // temporary points.
        r.Member(ObjectKinds.Creature, "fp", "N [MAX]",
            "current Force points (e.g. to see unaffordable powers drop out of the Powers view)")
         .Arg("N", "current Force points, clamped to 0..maximum")
         .Arg("MAX", "the maximum, set first through the base for a non-PC Jedi; the PC's and a non-Jedi's for the " +
             "session only, and said", "unchanged")
         .Answers("`TAG: CUR/MAX Force points`")
         .Cites("save-load.md 8.19 \"Fix\"")
         .Reads(c => c.Creature().CurrentForcePoints.ToString(Inv))
         .Runs(c =>
         {
             var who = c.Creature();
             var note = "";
             // The floor here is 0 rather than 1, because a creature may have no Force points at
             // all. MAX -3 is therefore tried as 0.
             if (c.Has(1) && !LevelRules.SetMaxForcePointsThroughBase(
                    c.World.Data, who, Math.Max(0, c.Int(1)), out _))
             {
                 who.MaxForcePoints = Math.Max(0, c.Int(1));
                 // Only IsPC chooses the note text. Any other refusal from
                 // SetMaxForcePointsThroughBase is reported as the non-Jedi case.
                 note = who.IsPC
                     ? " (the PC's maximum comes from its level records: not kept by a save)"
                     : " (a non-Jedi's maximum is 0 whatever its base: not kept by a save)";
             }
             // The upper bound is floored at 0 as well. Math.Clamp throws when its maximum is
             // below its minimum, so a negative MaxForcePoints would otherwise make this line
             // throw instead of storing 0.
             who.CurrentForcePoints = Math.Clamp(c.Int(0), 0, Math.Max(0, who.MaxForcePoints));
             return $"{who}: {who.CurrentForcePoints}/{who.MaxForcePoints} Force points{note}";
         });
        // Sets current hit points to the maximum. It leaves temporary hit points, Force points and
        // effects unchanged.
        r.Member(ObjectKinds.Creature, "heal", "", "full hit points for this creature (party.heal heals the party)")
         .Answers("`TAG: CUR/MAX hit points`").Runs(c =>
         {
             var who = c.Creature();
             who.CurrentHitPoints = who.MaxHitPoints;
             return $"{who}: {who.CurrentHitPoints}/{who.MaxHitPoints} hit points";
         });
        // With no argument, the whole job goes to the Instant helper with EffectTypes.Death, the
        // same path resurrect uses. With KILLER, the Death effect is built here so that its
        // Creator can be that object or the module.
        r.Member(ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "kill", "[KILLER]",
            "an instant EffectDeath from the leader, or from KILLER (a third party to a duel: the survivor's " +
            "clips are cut, combat.md 6g.2 part 8 B)")
         .Arg("KILLER", "the effect's creator, the death's killer: an object (a tag, TAG#N, a party slot name) or " +
             "module", "the leader")
         .Answers("`kill TAG`").Cites("effects.md, combat.md 6g.2")
         .Runs(c =>
         {
             // c.Has(0) is false only when KILLER is missing, so this branch never resolves a
             // killer.
             if (!c.Has(0))
                 return Instant(c, EffectTypes.Death, "kill");
             var target = c.Object();
             // The literal "module" is tested before c.Object(0). That word always means the
             // module's id and is never looked up as a tag.
             var killer = c.Is(0, "module") ? c.World.Module.Id : c.Object(0).Id;
             // The effect is applied as instant with a duration of 0 seconds. The reply is built
             // from c.Target, not from the killer.
             c.World.ApplyEffect(target, new Effect(EffectTypes.Death) { Creator = killer },
                 EffectDuration.Instant, 0f);
             return "kill " + c.Target;
         });
        // Always goes through Instant, so the creator is whatever that helper supplies. This
        // member takes no arguments to change it.
        r.Member(ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "resurrect", "",
            "an instant EffectResurrection from the leader")
         .Answers("`resurrect TAG`").Cites("effects.md").Runs(c => Instant(c, EffectTypes.Resurrection, "resurrect"));
        r.Member(ObjectKinds.Creature, "feat", "ROW|-ROW",
            "grants a feat.2da row, or removes it with -ROW (e.g. 55/1/24 Jedi Defense for blaster deflection)")
         .Arg("ROW", "the feat.2da row; negative removes it")
         .Answers("`TAG: feats [...]`")
         .Reads(c => "[" + string.Join(", ", c.Creature().Feats) + "]")
         .Runs(c =>
         {
             // A negative ROW removes its absolute value, so -55 removes row 55. A row of zero or
             // more is added only when it is absent, which keeps the list free of duplicates. The
             // reply lists Feats after the change.
             var who = c.Creature();
             var row = c.Int(0);
             if (row < 0)
                 who.Feats.Remove(-row);
             else if (!who.Feats.Contains(row))
                 who.Feats.Add(row);
             return $"{who}: feats [{string.Join(", ", who.Feats)}]";
         });
        // Removal clears the row from the known-power list of every class slot. Adding puts the
        // row only into the list of the last class in Classes. The Reads getter lists
        // AllKnownPowers.
        r.Member(ObjectKinds.Creature, "power", "ROW|-ROW",
            "a known Force power (spells.2da row) added to the last class slot, or removed from every slot with " +
            "-ROW (the abilities tab's Powers view)")
         .Arg("ROW", "the spells.2da row; negative removes it")
         .Answers("`TAG: powers [...]`")
         .Reads(c => "[" + string.Join(", ", c.Creature().AllKnownPowers) + "]")
         .Runs(c =>
         {
             var who = c.Creature();
             var row = c.Int(0);
             if (row < 0)
                 foreach (var list in who.KnownPowers.Values)
                     list.Remove(-row);
             else if (who.Classes.Count > 0)
             {
                 // Classes[^1] is the most recently added slot. With classes [(3,5),(4,2)], a new
                 // power goes into the list keyed by class 4.
                 var slotClass = who.Classes[^1].Class;
                 if (!who.KnownPowers.TryGetValue(slotClass, out var list))
                     who.KnownPowers[slotClass] = list = [];
                 if (!list.Contains(row))
                     list.Add(row);
             }
             return $"{who}: powers [{string.Join(", ", who.AllKnownPowers)}]";
         });
        r.Member(ObjectKinds.Creature, "form", "ROW",
            "its current form (TSL's CurrentForm, a spells.2da row 258-268, 0 none); with ROW written as the HUD's " +
            "form box writes it (no known or weapon check, no message)")
         .Arg("ROW", "the form's spells.2da row (0 clears it)")
         .Answers("the current form; with ROW `TAG: form ROW`").Cites("forms.md 3")
         .Reads(c => c.Creature().CurrentForm.ToString(Inv))
         .Runs(c =>
         {
             // SetFormFromHud does the writing. The reply reads CurrentForm afterwards, so it
             // shows the form the world left in place rather than echoing ROW.
             var who = c.Creature();
             c.World.SetFormFromHud(who, c.Int(0));
             return $"{who}: form {who.CurrentForm}";
         });
        // Appends a (class, level) tuple directly, with no level records. Hit and Force point
        // maxima are not touched. LEVEL defaults to 1 through c.Int(1, 1).
        r.Member(ObjectKinds.Creature, "class.add", "CLASS [LEVEL]",
            "a bare class slot (classes.2da row) added, e.g. 4 Consular so a soldier pays FP for a power; its " +
            "levels have no level records, so they add no hit or Force points (the player's maxima sum the " +
            "records: `class.levels` takes real levels)")
         .Arg("CLASS", "the classes.2da row")
         .Arg("LEVEL", "its level", "1")
         .Answers("`TAG: classes [CLASS:LEVEL, ...]`, or that it already has the class").Cites("skills-feats-powers.md 8.1")
         .Runs(c =>
         {
             var who = c.Creature();
             var cls = c.Int(0);
             var level = c.Int(1, 1);
             // Only one slot per class is allowed. A repeat is answered with a message and changes
             // nothing, whatever LEVEL was given.
             if (who.Classes.Any(x => x.Class == cls))
                 return $"{who} already has class {cls}";
             who.Classes.Add((cls, level));
             return $"{who}: classes [{string.Join(", ", who.Classes.Select(x => $"{x.Class}:{x.Level}"))}]";
         });
        // Takes real levels: each level is a level record applied through LevelRules.ApplyLevel,
        // so maxima and current values move the way a level-up moves them.
        r.Member(ObjectKinds.Creature, "class.levels", "CLASS COUNT",
            "COUNT levels of a class taken as level records with no choices: a new class's slot as AddMultiClass " +
            "makes it (a second slot, or the second overwritten), then per level the class's hit die and force die " +
            "(ApplyLevel: the maxima, a full heal, current FP + the gain); no skills, feats or powers. So a Soldier " +
            "who becomes a Jedi has the Force points the game gives her")
         .Arg("CLASS", "the classes.2da row")
         .Arg("COUNT", "the levels to take, 1 or more")
         .Answers("`TAG: classes [CLASS:LEVEL, ...], HP CUR/MAX, FP CUR/MAX`").Cites("level-up.md 6.1, 6.2, 6.3")
         .Runs(c =>
         {
             var who = c.Creature();
             var cls = c.Int(0);
             var count = c.Int(1);
             // COUNT is checked before anything is written. A zero or negative COUNT returns the
             // usage text and adds no slot.
             if (count < 1)
                 return "usage: TAG.class.levels CLASS COUNT(1 or more)";
             // A slot is made through AddClassSlot only when the class is missing. Levels in a
             // class the creature already has go into its existing slot.
             if (who.Classes.All(x => x.Class != cls))
                 LevelRules.AddClassSlot(who, cls);
             // A fresh LevelRecord.ForClass is built for every iteration. COUNT 3 applies three
             // separate records, one level each.
             for (var level = 0; level < count; level++)
                 LevelRules.ApplyLevel(c.World.Data, who, LevelRecord.ForClass(c.World.Data, cls));
             // The reply reports classes, HP and FP after all levels have been applied.
             return $"{who}: classes [{string.Join(", ", who.Classes.Select(x => $"{x.Class}:{x.Level}"))}], " +
                 $"HP {who.CurrentHitPoints}/{who.MaxHitPoints}, FP {who.CurrentForcePoints}/{who.MaxForcePoints}";
         });
        r.Member(ObjectKinds.Creature, "skill", "SKILL RANK",
            "a base skill rank (skills.2da row)")
         .Arg("SKILL", "the skill, 0-7")
         .Arg("RANK", "the base rank, 0 or more")
         .Answers("`TAG: base SKILL RANK, rank TOTAL`").Cites("skills-feats-powers.md")
         .Runs(c =>
         {
             // SKILL must be 0 to 7 and RANK must be 0 or more. Both are checked before the write,
             // so a bad value leaves Skills unchanged.
             var who = c.Creature();
             var skill = c.Int(0);
             if (skill < 0 || skill >= 8 || c.Int(1) < 0)
                 return "usage: TAG.skill SKILL(0-7) RANK";
             // c.Int(0) here is the same value as skill above. The stored number is the base rank.
             // The reply's second figure comes from CharacterRules.SkillRank, which can differ
             // from it.
             who.Skills[c.Int(0)] = c.Int(1);
             return $"{who}: base {(Skill)c.Int(0)} {c.Int(1)}, rank " +
                 $"{CharacterRules.SkillRank(c.World, who, (Skill)c.Int(0))}";
         });
        r.Member(ObjectKinds.Creature, "ability", "ABILITY SCORE",
            "a base ability score, e.g. `player.ability wis 30` for a high Wisdom")
         .Arg("ABILITY", "str, dex, con, int, wis or cha (or the full name)")
         .Arg("SCORE", "the base score, 3 or more")
         .Answers("`TAG: base ABILITY SCORE, effective TOTAL`")
         .Runs(c =>
         {
             // AbilityByName turns the name into an ability or null. The `is not { }` pattern
             // covers null and the failed parse in one test.
             var who = c.Creature();
             // SCORE is parsed with NumberStyles.Integer and Inv, and anything below 3 is refused.
             // Both failures return the usage text instead of throwing.
             if (AbilityByName(c.Arg(0)) is not { } ability
                 || !int.TryParse(c.Arg(1), NumberStyles.Integer, Inv, out var score) || score < 3)
                 return "usage: TAG.ability str|dex|con|int|wis|cha SCORE(3+)";
             // The ability's numeric value indexes Abilities. The reply's effective figure comes
             // from EffectiveAbility, so it includes whatever that adds to the base.
             who.Abilities[(int)ability] = score;
             return $"{who}: base {ability} {score}, effective {who.EffectiveAbility(ability)}";
         });
        r.Member(ObjectKinds.Creature, "savebonus", "FORT REF WILL",
            "the creature's template save bonuses (fortbonus/refbonus/willbonus), e.g. -100 0 0 so a poison's " +
            "Fortitude save always fails")
         .Arg("FORT", "Fortitude bonus")
         .Arg("REF", "Reflex bonus")
         .Arg("WILL", "Will bonus")
         .Answers("`TAG: save bonuses fortitude F reflex R will W`")
         .Runs(c =>
         {
             // All three bonuses are written as one tuple, with no range check. Values such as
             // -100 are stored as given, and all three arguments are required.
             var who = c.Creature();
             who.SaveBonuses = (c.Int(0), c.Int(1), c.Int(2));
             return $"{who}: save bonuses fortitude {who.SaveBonuses.Fortitude} reflex {who.SaveBonuses.Reflex} " +
                 $"will {who.SaveBonuses.Will}";
         });
        r.Member(ObjectKinds.Creature, "scriptdamage", "AMOUNT TYPE [SOURCE]",
            "applies EffectDamage(AMOUNT, TYPE) to the creature as a script would, instantly, so OnApplyDamage's " +
            "reaction runs (the flinch, the spasm) with no power's saves or faction test in the way")
         .Arg("AMOUNT", "the damage")
         .Arg("TYPE", "the DAMAGE_TYPE_* value: 128 electrical, 512 dark side, 8 universal")
         .Arg("SOURCE", "the effect's creator, who holds the round's pause", "none")
         .Answers("`TAG: EffectDamage(AMOUNT, TYPE) by SOURCE`").Cites("combat.md 5f.2")
         .Runs(c =>
         {
             // The target must be a creature. SOURCE is resolved only when the third argument is
             // present.
             var target = c.Creature();
             var source = c.Has(2) ? c.Object(2) : null;
             // With no SOURCE, Creator is GameWorld.Invalid. In that case the reply names the
             // source as "nothing".
             var damage = new Effect(EffectTypes.Damage)
             {
                 Creator = source?.Id ?? GameWorld.Invalid,
             };
             // Ints[0] holds the amount and Ints[1] the damage type. The effect is applied as
             // instant with a duration of 0.
             damage.Ints[0] = c.Int(0);
             damage.Ints[1] = c.Int(1);
             c.World.ApplyEffect(target, damage, EffectDuration.Instant, 0f);
             return $"{target}: EffectDamage({c.Int(0)}, {c.Int(1)}) by {source?.ToString() ?? "nothing"}";
         });
        r.Member(ObjectKinds.Creature, "alignment", "N",
            "GoodEvil set directly (0-100), without AdjustAlignment's feedback; the mastery update runs as the " +
            "original's cheats run it (e.g. the portrait tiers)")
         .Arg("N", "GoodEvil, clamped to 0-100")
         .Answers("`TAG: GoodEvil N`").Cites("ui.md §10, effects.md 7")
         .Reads(c => c.Creature().GoodEvil.ToString(Inv))
         .Runs(c =>
         {
             // GoodEvil is clamped to 0..100 before UpdateAlignmentMastery runs, so the update
             // always sees the value that was stored. For example, 140 is stored and used as 100.
             var who = c.Creature();
             who.GoodEvil = Math.Clamp(c.Int(0), 0, 100);
             c.World.UpdateAlignmentMastery(who);
             return $"{who}: GoodEvil {who.GoodEvil}";
         });
        r.Member(ObjectKinds.Creature, "aistyle", "N",
            "the creature's AI style (AIState, GetNPCAIStyle), as the character screen's Scripts selector writes it " +
            "(aiscripts.2da AISTATE: 0 Default attack, 4 Grenadier, 5 Jedi/Droid support; TSL, and K1 with TSL " +
            "Extras: 9 Aggressive, 11 Ranged, 12 Stationary, 13 Jedi Support/Grenadier). The stored value: K1's " +
            "scripts read a party member's TSL style as K1's equivalent (research/ai-styles.md \"K1 with TSL Extras\")")
         .Arg("N", "the style, 0-65535 (stored as 16 bits)")
         .Answers("`TAG: AI style N`").Cites("research/ui.md 21.12, research/script-functions.md 10.1")
         .Reads(c => c.Creature().AiStyle.ToString(Inv))
         .Runs(c =>
         {
             // The cast to ushort keeps only the low 16 bits. In an unchecked context, 65536 is
             // stored as 0 and -1 as 65535.
             var who = c.Creature();
             who.AiStyle = (ushort)c.Int(0);
             return $"{who}: AI style {who.AiStyle}";
         });
        r.Member(ObjectKinds.Creature, "faction", "N",
            "the creature's standard faction (GetStandardFaction), set as ChangeToStandardFaction sets it: check " +
            "tooling, e.g. 5 (Neutral) so a spawned beast walks and runs where it's sent instead of attacking")
         .Arg("N", "a repute.2da row, 1 up to the faction matrix's last (not the Player row 0)")
         .Answers("`TAG: faction N`").Cites("research/combat.md (factions)")
         .Reads(c => c.Creature().Faction.ToString(Inv))
         .Runs(c =>
         {
             // The faction has to be a row from 1 up to one less than FactionMatrix.Count. With a
             // ten-row matrix, 1 to 9 are accepted. Anything else throws the member's usage error
             // instead of returning a string.
             var who = c.Creature();
             var faction = c.Int(0);
             if (faction < 1 || faction >= c.World.FactionMatrix.Count)
                 throw c.Usage();
             who.Faction = faction;
             return $"{who}: faction {who.Faction}";
         });
        r.Member(ObjectKinds.Creature, "immunity", "TYPE",
            "a permanent EffectImmunity of that IMMUNITY_TYPE_* from the leader (0 covers every type)")
         .Arg("TYPE", "IMMUNITY_TYPE_*")
         .Answers("`TAG: immune to type TYPE`").Cites("effects.md")
         .Runs(c =>
         {
             // ImmunityEffect builds the effect for the given type. Creator is set to c.Creator
             // afterwards, and the effect is applied as permanent with no duration.
             var who = c.Creature();
             var immunity = c.World.ImmunityEffect(c.Int(0));
             immunity.Creator = c.Creator;
             c.World.ApplyEffect(who, immunity, EffectDuration.Permanent, 0f);
             return $"{who}: immune to type {c.Int(0)}";
         });
        r.Member(ObjectKinds.Creature, "state", "STATE [SECONDS]",
            "a set-state effect from the leader (with no arguments: the highest state on it)")
         .Arg("STATE", "1 confused, 2 frightened, 4 stunned, 5 paralyzed, 6 asleep, 7 choke, 8 horrified")
         .Arg("SECONDS", "its duration", "6")
         .Answers("`TAG: state STATE applied|refused` (refused: an immunity)").Cites("effects.md")
         .Reads(c => c.Creature().HighestState.ToString(Inv))
         .Runs(c =>
         {
             // The effect is temporary. SECONDS defaults to 6 through c.Float(1, 6f).
             var who = c.Creature();
             var state = new Effect(EffectTypes.SetState) { Creator = c.Creator };
             state.Ints[0] = c.Int(0);
             c.World.ApplyEffect(who, state, EffectDuration.Temporary, c.Float(1, 6f));
             // The reply tests whether any SetState effect with this state value is on the
             // creature after ApplyEffect. A matching effect that was already there also counts as
             // applied.
             var applied = who.Effects.Exists(e => e.Type == EffectTypes.SetState
                 && e.Ints[0] == c.Int(0));
             return $"{who}: state {c.Int(0)} {(applied ? "applied" : "refused")}";
         });
        r.Member(ObjectKinds.Creature, "disguise", "ROW|off [SECONDS]",
            "EffectDisguise from the leader: the creature takes that appearance.2da row (e.g. 181 the environment " +
            "suit, 266 a Sand Person); off removes it")
         .Arg("ROW", "the appearance.2da row, or off")
         .Arg("SECONDS", "temporary for that long", "permanent")
         .Answers("`TAG: appearance ROW (disguised, true ROW)`").Cites("effects.md")
         .Runs(c =>
         {
             // off and a row are exclusive. off removes every Disguise effect, whoever created it,
             // and then returns.
             var who = c.Creature();
             if (c.Is(0, "off"))
             {
                 // The matching effects are copied with ToList first, so the loop does not
                 // enumerate Effects while RemoveEffect changes the creature's effects.
                 foreach (var disguise in who.Effects
                     .Where(e => e.Type == EffectTypes.Disguise).ToList())
                     c.World.RemoveEffect(who, disguise.Id);
                 return $"{who}: appearance {who.AppearanceType}";
             }

             var effect = new Effect(EffectTypes.Disguise) { Creator = c.Creator };
             effect.Ints[0] = c.Int(0);
             // ApplyTimed is given position 1, which is where SECONDS sits in this member's usage.
             // The appearance row is in Ints[0].
             ApplyTimed(c, who, effect, 1);
             // The reply reads AppearanceType after the change. It adds the true appearance only
             // when DisguisedFrom holds a value.
             return $"{who}: appearance {who.AppearanceType}"
                + (who.DisguisedFrom is { } trueAppearance ? $" (disguised, true {trueAppearance})" : "");
         });
        r.Member(ObjectKinds.Creature, "icon", "ROW|off [SECONDS]",
            "a lone type-67 effect icon (effecticon.2da ROW) from the leader, shown as a HUD effect pip on a " +
            "party portrait (Good 1 rows left, Good 0 right); off removes the icons")
         .Arg("ROW", "the effecticon.2da row, or off")
         .Arg("SECONDS", "temporary for that long", "permanent")
         .Answers("`TAG: icons [...]`").Cites("ui.md §12")
         .Runs(c =>
         {
             // off removes every Icon effect. Ids go through Distinct, so an id that appears on
             // more than one entry is removed only once.
             var who = c.Creature();
             if (c.Is(0, "off"))
                 foreach (var id in who.Effects
                     .Where(e => e.Type == EffectTypes.Icon)
                     .Select(e => e.Id).Distinct().ToList())
                     c.World.RemoveEffect(who, id);
             else
             {
                 // Each call adds one more icon effect and never replaces an earlier one. The
                 // reply lists Presentation.EffectIcons rather than the effects.
                 var effect = new Effect(EffectTypes.Icon) { Creator = c.Creator };
                 effect.Ints[0] = c.Int(0);
                 ApplyTimed(c, who, effect, 1);
             }
             return
                 $"{who}: icons [{string.Join(", ", who.Presentation.EffectIcons)}]";
         });
        r.Member(ObjectKinds.Creature, "speed", "PERCENT [SECONDS]",
            "EffectMovementSpeedIncrease from the leader, or Decrease when negative; 0 removes them all")
         .Arg("PERCENT", "the change in percent; negative slows, 0 removes the speed effects")
         .Arg("SECONDS", "temporary for that long", "permanent")
         .Answers("`TAG: movement factor F, run R m/s, walk W m/s`").Cites("movement.md")
         .Runs(c =>
         {
             // PERCENT 0 removes every speed effect of either direction. Ids are collected and
             // deduplicated before any removal.
             var who = c.Creature();
             if (c.Int(0) == 0)
                 foreach (var id in who.Effects.Where(e => e.Type is EffectTypes.MovementSpeedIncrease
                     or EffectTypes.MovementSpeedDecrease).Select(e => e.Id).Distinct().ToList())
                     c.World.RemoveEffect(who, id);
             else
             {
                 // The sign of PERCENT picks Increase or Decrease, and Ints[0] always holds the
                 // size. -30 becomes a MovementSpeedDecrease with 30.
                 var effect = new Effect(c.Int(0) > 0
                     ? EffectTypes.MovementSpeedIncrease
                     : EffectTypes.MovementSpeedDecrease) { Creator = c.Creator };
                 effect.Ints[0] = Math.Abs(c.Int(0));
                 ApplyTimed(c, who, effect, 1);
             }
             // The reply reads the clamped movement factor and the effective run and walk speeds
             // after the change, so it shows the combined result of every speed effect on the
             // creature.
             return $"{who}: movement factor {who.MovementFactorClamped:0.###}, run {who.EffectiveRunSpeed:0.##} " +
                 $"m/s, walk {who.EffectiveWalkSpeed:0.##} m/s";
         });
        r.Member(ObjectKinds.Creature, "deflect", "[reverse|off]",
            "EffectAssuredDeflection from the leader: every real ranged attack the creature can deflect is " +
            "deflected away (8), or returned with reverse (9); off removes it")
         .Arg("MODE", "reverse returns the bolts, off removes the effect", "deflected away")
         .Answers("`TAG: assured deflection (reverse)` or `TAG: no assured deflection`").Cites("combat.md 3a.5")
         .Runs(c =>
         {
             // Every existing AssuredDeflection is removed first, whatever mode follows. As a
             // result, this member leaves at most one such effect on the creature.
             var who = c.Creature();
             foreach (var existing in who.Effects.Where(e => e.Type == EffectTypes.AssuredDeflection).ToList())
                 c.World.RemoveEffect(who, existing.Id);
             // off returns right after that removal and applies nothing.
             if (c.Is(0, "off"))
                 return $"{who}: no assured deflection";
             var effect = new Effect(EffectTypes.AssuredDeflection) { Creator = c.Creator };
             // Only the exact word reverse sets Ints[0] to 1. No argument, or any other word,
             // gives 0. The reply reads AssuredDeflectionReverse from the creature, not from this
             // flag.
             effect.Ints[0] = c.Is(0, "reverse") ? 1 : 0;
             c.World.ApplyEffect(who, effect, EffectDuration.Permanent, 0f);
             return $"{who}: assured deflection{(who.AssuredDeflectionReverse ? " (reverse)" : "")}";
         });
        r.Member(ObjectKinds.Creature, "knockdown", "[SECONDS|off]",
            "EffectKnockdown from the leader, as a script applies it (round held, uncommandable; the fall, the " +
            "knocked-down loop, the get-up at its end); off removes it")
         .Arg("SECONDS", "temporary for that long, or off", "instant: kept until off")
         .Answers("`TAG: knocked down (ID), commandable B` or `TAG: not knocked down`")
         .Cites("effects.md 5c")
         .Runs(c =>
         {
             var who = c.Creature();
             // off removes every Knockdown effect by distinct id. Without off, a new one is
             // applied.
             if (c.Is(0, "off"))
                 foreach (var id in who.Effects.Where(e => e.Type == EffectTypes.Knockdown)
                     .Select(e => e.Id).Distinct().ToList())
                     c.World.RemoveEffect(who, id);
             else
             {
                 var effect = new Effect(EffectTypes.Knockdown) { Creator = c.Creator };
                 // A first argument makes the effect temporary for that many seconds. With none,
                 // it is applied as instant with 0, which the help text says is kept until off.
                 var seconds = c.Has(0);
                 c.World.ApplyEffect(who, effect,
                     seconds ? EffectDuration.Temporary : EffectDuration.Instant, seconds ? c.Float(0) : 0f);
             }
             // The reply tests for any Knockdown effect still present, so a knockdown that was
             // refused reads as not knocked down. It shows ServerAnimation and the Commandable
             // flag.
             return who.Effects.Any(e => e.Type == EffectTypes.Knockdown)
                 ? $"{who}: knocked down ({who.ServerAnimation}), commandable {(who.Commandable ? 1 : 0)}"
                 : $"{who}: not knocked down";
         });
        r.Member(ObjectKinds.Creature, "attackroll", "hit|miss|off",
            "check tooling: every attack roll the creature makes (combat rounds, bashing, touch attacks) is a " +
            "sure hit (no roll, as EffectAssuredHit: no deflection, no critical) or a sure miss (a natural 1, " +
            "before any deflection), so a check doesn't wait on dice; off rolls as written. Not an effect, not " +
            "saved; scripts can't see it (dice.next is the script dice)")
         .Arg("MODE", "hit, miss or off")
         .Answers("`TAG: attack rolls hit|miss|off`").Cites("combat.md 3a.2")
         .Reads(c => AttackRollName(c.Creature().ForcedAttackRoll))
         .Runs(c =>
         {
             var who = c.Creature();
             // The mode is lower-cased, so HIT and Hit are accepted. Any other word throws
             // ConsoleException with the usage text. Reads and the reply both name the mode
             // through AttackRollName.
             who.ForcedAttackRoll = c.Arg(0).ToLowerInvariant() switch
             {
                 "hit" => ForcedAttackRoll.Hit,
                 "miss" => ForcedAttackRoll.Miss,
                 "off" => ForcedAttackRoll.None,
                 _ => throw new ConsoleException("usage: TAG.attackroll hit|miss|off"),
             };
             return $"{who}: attack rolls {AttackRollName(who.ForcedAttackRoll)}";
         });
        r.Member(ObjectKinds.Creature, "sense", "KIND [ARG] [SECONDS] | KIND off",
            "a perception effect from the leader, or off removes that kind")
         .Arg("KIND", "invisible, seeinvisible, ultravision, trueseeing, blind, darkness, silence or deaf")
         .Arg("ARG", "invisible: the invisibility type 1/2/4; blind: 16 or 8", "1 (invisible), 16 (blind)")
         .Arg("SECONDS", "temporary for that long", "permanent")
         .Answers("`TAG: vision flags 0xF, silenced B, invisibility list B`").Cites("perception.md 2, 3")
         .Runs(Sense);
        // Perception rolls are written directly, and the reroll clock is restarted.
        r.Member(ObjectKinds.Creature, "rolls", "SPOT LISTEN [STEALTHSPOT STEALTHLISTEN]",
            "fixes its perception rolls as a reroll would (held 20 s)")
         .Arg("SPOT", "the Spot roll")
         .Arg("LISTEN", "the Listen roll")
         .Arg("STEALTHSPOT", "the stealth Spot roll", "kept")
         .Arg("STEALTHLISTEN", "the stealth Listen roll", "kept")
         .Answers("`TAG: spot S listen L stealth S/L until T s`").Cites("perception.md")
         .Runs(c =>
         {
             var who = c.Creature();
             // MakeConstructorRolls runs first, so the stealth rolls have fresh values when only
             // SPOT and LISTEN are given. The two rolls passed in then overwrite the first pair.
             c.World.MakeConstructorRolls(who);
             who.SpotRoll = c.Int(0);
             who.ListenRoll = c.Int(1);
             // Both stealth rolls are written only when the fourth argument exists. A lone
             // STEALTHSPOT is ignored.
             if (c.Has(3))
             {
                 who.StealthSpotRoll = c.Int(2);
                 who.StealthListenRoll = c.Int(3);
             }

             // The reroll time is set to the current world time. The reply's end time is that time
             // plus 20 seconds.
             who.PerceptionRerollTime = c.World.Time;
             return $"{who}: spot {who.SpotRoll} listen {who.ListenRoll} stealth " +
                 $"{who.StealthSpotRoll}/{who.StealthListenRoll} until {c.World.Time + 20:0.0} s";
         });
        r.Member(ObjectKinds.Creature, "perception", "[OTHER]",
            "its perception rolls, detect mode, ranks, and how it perceives OTHER").NoCheat()
         .Arg("OTHER", "the creature whose perception entry is shown", "the leader")
         .Answers("one line: rolls, facing, detect mode, Awareness and Stealth ranks, combat, and OTHER's entry " +
             "(seen, heard)").Cites("perception.md, stealth.md")
         .Runs(c =>
         {
             var who = c.Creature();
             var world = c.World;
             // OTHER defaults to world.Leader, which may be null. Then the entry is "-", and the
             // Awareness and Stealth ranks are computed with a null OTHER.
             var other = c.Has(0) ? c.Creature(0) : world.Leader;
             // The chain checks for a null OTHER first, then for no entry in Perception ("not
             // listed"). Only then does it spell out the seen, heard and invisible flags.
             var entry = other == null ? "-"
                 : !who.Perception.TryGetValue(other.Id, out var p) ? "not listed"
                 : (p.Seen ? "seen" : "not seen") + ", " + (p.Heard ? "heard" : "not heard")
                     + (p.Invisible ? ", flagged invisible" : "");
             // Facing is stored in radians and printed in degrees, so π/2 prints as 90°. Both
             // skill ranks are computed against OTHER, so they can change with the object asked
             // about.
             return $"{who}: spot {who.SpotRoll} listen {who.ListenRoll} stealth " +
                 $"{who.StealthSpotRoll}/{who.StealthListenRoll} " +
                 $"(rolled at {who.PerceptionRerollTime:0.0} s), " +
                 $"facing {who.Facing * 180 / MathF.PI:0}°, detect mode {world.GetDetectMode(who)}, " +
                 $"{(world.IsStationary(who) ? "stationary" : "moving")}, Awareness " +
                 $"{CharacterRules.SkillRank(world, who, Skill.Awareness, other)}, " +
                 $"Stealth {CharacterRules.SkillRank(world, who, Skill.Stealth, other)}, stealth " +
                 $"{(who.StealthMode ? "on" : "off")}, " +
                 $"{(who.InCombat ? $"in combat (mode {who.CombatStateMode})" : "not in combat")}; " +
                 $"{other}: {entry}";
         });
        r.Member(ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "effects", "",
            "its effects, with the time left of temporary ones, temporary hit points and energy shields").NoCheat()
         .Answers("`TAG: N effects at T s`, then one line per effect").Cites("effects.md")
         .Runs(c =>
         {
             // This works on creatures, doors and placeables. Only a creature adds the temporary
             // hit point figure.
             var target = c.Object();
             var world = c.World;
             // Each effect line shows its spell id and first two Ints. Temporary effects add
             // ExpiresAt minus the current time. An effect expiring at 12.5 s, asked about at 10
             // s, shows 2.50 s left.
             var list = string.Join("\n", target.Effects.Select(e => $"  {e} spell {e.SpellId} "
                 + $"ints {e.Ints[0]},{e.Ints[1]}"
                 + (e.DurationType == EffectDuration.Temporary
                     ? $" {e.ExpiresAt - world.Time:0.00} s left" : "")));
             // Temporary hit points appear only when positive. The shield text is appended only
             // when ShieldSummary returns a non-empty string.
             var hp = target is CreatureObject who && who.TemporaryHitPoints > 0
                 ? $", {who.TemporaryHitPoints} temporary hit points" : "";
             var shield = world.ShieldSummary(target);
             // The per-effect lines, with their leading line break, are added only when there is
             // at least one effect.
             return $"{target}: {target.Effects.Count} effects at {world.Time:0.00} s" + hp
                 + (shield is { Length: > 0 } ? ", " + shield : "") + (target.Effects.Count > 0 ? "\n" + list : "");
         });
        r.Member(ObjectKinds.Creature, "equip", "TEMPLATE [queued]",
            "creates an item from its template and equips it in its first allowed slot (e.g. a creature hide)")
         .Arg("TEMPLATE", "the item's template")
         .Arg("queued", "puts the item in the creature's inventory and queues ActionEquipItem (action 8) " +
             "instead", "equipped at once")
         .Answers("`TAG equips NAME`, `TAG queues the equip of NAME (slot N)`, or why not")
         .Runs(c =>
         {
             var who = c.Creature();
             var world = c.World;
             var template = c.Arg(0);
             // queued creates the item owned by the creature and hands equipping to an action.
             // Without queued, the item is created unowned and equipped immediately.
             if (c.Is(1, "queued"))
             {
                 // A template that creates nothing is answered with the "no item" message before
                 // any slot is looked at.
                 if (ItemRules.Create(world, template, 1, owner: who) is not { } queued)
                     return $"no item '{template}'";
                 // FirstOrDefault(-1) stands for no allowed slot. The `and >= 0` test
                 // short-circuits, so AddEquipItemAction is called only with a real slot. If it
                 // can't be equipped, the created item stays with the creature.
                 return ItemRules.AllowedSlots(world, queued).FirstOrDefault(-1) is var slot and >= 0
                     && world.AddEquipItemAction(who, queued, slot, false, false, false, false)
                         ? $"{who} queues the equip of {queued.Name} (slot {slot})"
                         : $"{template} can't be equipped";
             }

             // This path creates the item with no owner, so it has to be destroyed on failure or
             // it would be left in the world with nowhere to go.
             var created = ItemRules.Create(world, template, 1);
             if (created == null)
                 return $"no item '{template}'";
             if (ItemRules.Equip(world, who, created))
                 return $"{who} equips {created.Name}";
             // This is reached only when ItemRules.Equip returned false.
             world.Destroy(created);
             return $"{template} can't be equipped";
         });
        r.Member(ObjectKinds.Creature, "aipick", "melee|ranged",
            "check tooling: the AI's weapon pick now, as ActionEquipMostDamagingMelee or Ranged(OBJECT_INVALID) " +
            "does it from a script (a ranged pick that finds nothing falls back to the melee one), at a moment a " +
            "check chooses")
         .Arg("melee|ranged", "which pick")
         .Answers("`TAG picks NAME` with the hands as they are after the pick, or `TAG picks nothing`")
         .Cites("research/combat.md 6j.4a")
         .Runs(c =>
         {
             var who = c.Creature();
             var world = c.World;
             // A ranged pick is tried only for the word ranged, and it counts as success when
             // EquipMostDamagingRanged returns nonzero. Otherwise, including a failed ranged pick,
             // the melee pick runs.
             var ranged = c.Is(0, "ranged") && WeaponChoice.EquipMostDamagingRanged(world, who, null) != 0;
             var melee = ranged ? null : WeaponChoice.EquipMostDamagingMelee(world, who, null, false);
             // The right-hand tag is read after the pick, so it shows the hand the pick left.
             var right = who.Equipment.GetValueOrDefault(InventorySlots.RightWeapon)?.Tag ?? "empty";
             // "picks nothing" needs both the ranged pick to fail or not be tried and the melee
             // pick to return null. That is why melee! is non-null on the last line.
             if (!ranged && melee == null)
                 return $"{who} picks nothing, right hand {right}";
             return $"{who} picks {(ranged ? "a ranged weapon" : melee!.Name)}, right hand {right}";
         });
        r.Member(ObjectKinds.Creature, "unequip", "SLOT",
            "takes off what it wears in an equipment slot as the equip tab's None does (UnequipFromGui: an " +
            "unequip queued, done on the next update), the item going back to the inventory")
         .Arg("SLOT", "body, head, hands, right, left, implant, belt, or an inventory slot number " +
             "(InventorySlots)").Answers("`TAG unequips NAME`, or `TAG wears nothing in slot N`").Cites("ui.md 13.4")
         .Runs(c =>
         {
             var who = c.Creature();
             // Only these names are mapped, for example right becomes 4 and belt becomes 10. Any
             // other word is parsed as a slot number through c.Int(0).
             var slot = c.Arg(0).ToLowerInvariant() switch
             {
                 "body" => 1,
                 "head" => 0,
                 "hands" => 3,
                 "right" => 4,
                 "left" => 5,
                 "implant" => 9,
                 "belt" => 10,
                 _ => c.Int(0),
             };
             // An empty slot is reported without calling UnequipFromGui.
             if (!who.Equipment.TryGetValue(slot, out var worn))
                 return $"{who} wears nothing in slot {slot}";
             // UnequipFromGui is called with true. The reply names the item at once, although the
             // help text says the unequip itself happens on the next update.
             c.World.UnequipFromGui(who, worn, true);
             return $"{who} unequips {worn.Name}";
         });
        r.Member(ObjectKinds.Creature, "item.give", "TEMPLATE [COUNT]",
            "creates items in the creature's inventory (the party's, for a party member), as a new acquisition")
         .Arg("TEMPLATE", "the item's template")
         .Arg("COUNT", "the stack size", "1")
         .Answers("`gave NAME`, or `no item 'TEMPLATE'`").Cites("party-inventory.md")
         .Runs(c =>
             ItemRules.Create(c.World, c.Arg(0), c.Int(1, 1), c.Creature(), isNew: true) is { } gave
                 ? $"gave {gave.Name}"
                 : $"no item '{c.Arg(0)}'");
        r.Member(ObjectKinds.Creature, "item.create", "TEMPLATE [COUNT] [HIDE]",
            "CreateItemOnObject as a script calls it: the feedback line, the item events and, on a party member, " +
            "the status summary's item received with the name (TSL: neither when HIDE is 1)")
         .Arg("TEMPLATE", "the item's template")
         .Arg("COUNT", "the stack size", "1")
         .Arg("HIDE", "TSL's nHideMessage", "0")
         .Answers("`created NAME`, or `no item 'TEMPLATE'`").Cites("research/ui.md 7.3a").AfterClose()
         .Runs(c => c.World.CreateItemOnObject(c.Arg(0), c.Int(1, 1), c.Creature(), c.Int(2, 0) != 0) is { } made
             ? $"created {made.Name}"
             : $"no item '{c.Arg(0)}'");
        r.Member(ObjectKinds.Creature, "item.clear", "",
            "destroys every item in its inventory, as k_ptat_spwnkrayt does to the dragon's pearls (its Corpse " +
            "bag is then empty and bashable)")
         .Answers("`N item(s) destroyed`").Cites("remains.md 1f")
         .Runs(c =>
         {
             // Items already marked Destroyed are skipped. The snapshot taken with ToList keeps
             // the loop off the live inventory and gives the count reported.
             var who = c.Creature();
             var items = who.Inventory.Where(i => !i.Destroyed).ToList();
             foreach (var item in items)
                 c.World.Destroy(item);
             return $"{items.Count} item(s) destroyed";
         });
        r.Member(ObjectKinds.Creature, "item.drop", "TEMPLATE [COUNT]",
            "CreateItemOnObject: a Dropable item, left in its body bag when it dies")
         .Arg("TEMPLATE", "the item's template")
         .Arg("COUNT", "the stack size", "1")
         .Answers("`TAG carries NAME (dropable)`").Cites("remains.md 1b")
         .Runs(c =>
         {
             // The work goes through ItemRules.CreateOnObject. A null result means the template
             // made nothing, and the reply then names the template, not an item.
             var who = c.Creature();
             if (ItemRules.CreateOnObject(c.World, c.Arg(0), c.Int(1, 1), who) is not { } dropped)
                 return $"no item '{c.Arg(0)}'";
             return $"{who} carries {dropped.Name} (dropable)";
         });
        r.Member(ObjectKinds.Creature, "xp.add", "N",
            "adds experience to this creature alone (SetExperience: the level-up notice, no party share)")
         .Arg("N", "the experience to add")
         .Answers("`XP` (its new total)").Cites("level-up.md").AfterClose()
         .Runs(c =>
         {
             // The new total is the old Experience plus N, so a negative N lowers it. The reply
             // reads Experience back after SetExperience.
             var who = c.Creature();
             c.World.SetExperience(who, who.Experience + c.Int(0));
             return $"{who.Experience} XP";
         });
        r.Member(ObjectKinds.Creature, "autolevel", "", "AutoLevelUp, with its feedback text")
         .Answers("`TAG +N levels, now L`").Cites("level-up.md")
         .Runs(c =>
         {
             var who = c.Creature();
             // AutoLevelUp is called with true and returns the number of levels gained. The new
             // total is read afterwards from LevelRules.TotalLevel.
             var gained = c.World.AutoLevelUp(who, true);
             return $"{who} +{gained} levels, now {LevelRules.TotalLevel(who)}";
         });
        r.Member(ObjectKinds.Creature, "actions", "",
            "its action queue, combat round, scheduled attacks, Force state and targets, for diagnosing stuck " +
            "creatures").NoCheat()
         .Answers("several lines: position, hp, motion, animation, weapons; actions; scheduled; force; round; " +
             "targets; the leader's perception").Cites("combat.md")
         .Runs(c => Inspect(c.World, c.Creature()));
        // Stalls.Describe gives the report as separate lines, which are joined with line breaks.
        r.Member(ObjectKinds.Creature, "combattrail", "",
            "the combat stall watch's report on demand: its round, queue, scheduled entries, targets and effects, " +
            "then its trail of recent combat events (rounds, events and the queue they left, attacks scheduled, " +
            "taken and started, casts, clears, attacks taken)").NoCheat()
         .Answers("several `[stall]` lines, as the watch logs a stall").Cites("combat.md")
         .Runs(c => string.Join("\n", c.World.Stalls.Describe(c.Creature())));
        r.Member(ObjectKinds.Creature, "jump", "X Y",
            "JumpToLocation at the front of its queue (a safe spot within 20 m), as a script would " +
            "AssignCommand it: queued, so it lands on the next world update (a query in the same frame " +
            "still sees it queued); a spot with no floor or standing room lands on the first sample of " +
            "the safe-spot rings that fits (1 m or more off, maybe past a shut door); then the 0.75 s " +
            "RetryPath wait, and the queue goes on (a follower walks back to its slot unless a fight " +
            "holds it). On the controlled creature it is a script jump: the HUD focus is dropped at the " +
            "next targeting pass and picked afresh, so an object then behind the leader is lost " +
            "(research/ui.md 8e.2 \"Pelbenia: a script jump drops the focus\"); a check that must keep the " +
            "focus walks there with the control channel's `move`")
         .Arg("X", "game X")
         .Arg("Y", "game Y (its own height)")
         .Answers("`TAG jumps to <X, Y, Z>`").Cites("movement.md").AfterClose()
         .Runs(c =>
         {
             var who = c.Creature();
             // Only X and Y come from the arguments. Z is the creature's current height.
             var target = new System.Numerics.Vector3(c.Float(0), c.Float(1), who.Position.Z);
             // AddFirst puts the jump ahead of anything already queued. The reply is sent before
             // the jump has happened.
             who.Actions.AddFirst(new JumpAction(target, null));
             return $"{who} jumps to {target}";
         });
        r.Member(ObjectKinds.Creature, "moveto", "X Y [run]",
            "ActionMoveToLocation at the front of its queue, as a script would AssignCommand it: a path " +
            "walk, or a path run with its ease and the walk standing in near the end (movement.md 1c); " +
            "on the controlled creature the world-driven move")
         .Arg("X", "game X")
         .Arg("Y", "game Y (its own height)")
         .Arg("run", "the word run: a path run (default: a walk)")
         .Answers("`TAG moves to <X, Y, Z>`").Cites("movement.md").AfterClose()
         .Runs(c =>
         {
             var who = c.Creature();
             var target = new System.Numerics.Vector3(c.Float(0), c.Float(1), who.Position.Z);
             // Running needs a third argument equal to exactly "run", compared case-sensitively.
             // Anything else walks. The action goes to the front of the queue.
             who.Actions.AddFirst(new MoveAction(target, c.Has(2) && c.Arg(2) == "run", 0f));
             return $"{who} moves to {target}";
         });
        r.Member(ObjectKinds.Creature, "face", "DEGREES | toward OTHER [DEGREES]",
            "snaps the facing (as a dialogue shot applies it; a follower's look direction too), or faces " +
            "OTHER turned DEGREES counter-clockwise from it")
         .Arg("DEGREES", "game degrees, 0 = +Y, counter-clockwise")
         .Arg("OTHER", "after toward: the object to face")
         .Answers("`TAG faces D°`").Cites("head-tracking.md")
         .Runs(c =>
         {
             var who = c.Creature();
             // toward aims at OTHER plus an optional offset. Any other first word is read as a
             // plain angle in degrees.
             if (c.Is(0, "toward"))
             {
                 var other = c.Object(1);
                 var to = other.Position - who.Position;
                 var offset = c.Float(2, 0f);
                 // The offset is turned from degrees to radians and added to the facing toward
                 // OTHER.
                 var facing = GameGeometry.FacingOf(to) + offset * MathF.PI / 180f;
                 // Atan2 of the sine and cosine brings the sum back into -π..π. A total of 3π/2 is
                 // snapped as -π/2.
                 c.World.SnapFacing(who, MathF.Atan2(MathF.Sin(facing), MathF.Cos(facing)));
                 // The distance shown uses X and Y only, so a height difference does not change
                 // it.
                 return $"{who} faces {who.Facing * 180 / MathF.PI:0.0}° " +
                     $"({offset:0.#}° off {other}, {new System.Numerics.Vector2(to.X, to.Y).Length():0.00} m)";
             }

             // A plain angle is converted to radians and snapped without wrapping. The reply
             // echoes the argument as typed.
             c.World.SnapFacing(who, c.Float(0) * MathF.PI / 180f);
             return $"{who} faces {c.Arg(0)}°";
         });
        r.Member(ObjectKinds.Creature, "anim", "CONSTANT [SECONDS]",
            "ActionPlayAnimation(CONSTANT, 1.0, SECONDS) as the creature: an ANIMATION_* value through the " +
            "script table; a negative SECONDS sets a looping one at once and holds it")
         .Arg("CONSTANT", "the script's ANIMATION_* value")
         .Arg("SECONDS", "its duration; negative loops at once", "0")
         .Answers("`TAG plays constant C (id N) for S s: ANIMATION`").Cites("animation.md").AfterClose()
         .Runs(c =>
         {
             var who = c.Creature();
             // SECONDS defaults to 0. A negative value is passed on unchanged, and the help text
             // says that makes the animation loop.
             var seconds = c.Float(1, 0f);
             c.World.ScriptPlayAnimation(who, c.Int(0), 1.0f, seconds, false);
             // The id comes from AnimationIds.CreatureScriptAnimation for the installed game. A
             // null Animation is reported as queued.
             return $"{who} plays constant {c.Arg(0)} (id {AnimationIds.CreatureScriptAnimation(c.Int(0), c.World.Data.Install.Game)}) for {seconds} s: {who.Animation ?? "queued"}";
         });
        r.Member(ObjectKinds.Creature, "fidget", "SECONDS",
            "the next idle fidget comes after SECONDS of plain pause1 instead of its 60-150 s or 15-30 s wait").NoCheat()
         .Arg("SECONDS", "the pause1 time before the fidget")
         .Answers("`TAG: next fidget after S s of pause1`").Cites("movement.md 1e part 3")
         .Runs(c =>
         {
             var who = c.Creature();
             // Only the delay before the next idle fidget changes, through IdleState.DelayFidget.
             who.IdleState.DelayFidget(c.Float(0));
             return $"{who}: next fidget after {c.Arg(0)} s of pause1";
         });
        TalkMember(r);
        BarkMember(r);
        SoundSetMember(r);
        r.Member(ObjectKinds.Creature, "attack", "TARGET [FEAT]",
            "attacks TARGET as the HUD's target box orders it (combat mode on); a feat.2da row makes it a " +
            "special attack (e.g. 28 Power Attack)")
         .Arg("TARGET", "the object to attack")
         .Arg("FEAT", "a feat.2da row for a special attack", "a plain attack")
         .Answers("`TAG attacks TARGET (with feat F)`").Cites("combat.md").AfterClose()
         .Runs(c =>
         {
             var who = c.Creature();
             var target = c.Object(0);
             // -1 stands for a plain attack. Any FEAT of 0 or more is passed to the scheduled
             // attack and named in the reply.
             var feat = c.Int(1, -1);
             // The attack is ordered before combat mode is switched on.
             c.World.OrderAttack(who, target,
                 new ScheduledAttack(target, Feat: feat));
             c.World.EnterCombatMode(who);
             return $"{who} attacks {target}{(feat >= 0 ? $" with feat {feat}" : "")}";
         });
        r.Member(ObjectKinds.Creature, "disengage", "",
            "the HUD's Disengage (combat mode off, targets cleared)")
         .Answers("`TAG disengaged; combat mode B`").Cites("combat.md").AfterClose()
         .Runs(c =>
         {
             var who = c.Creature();
             c.World.Disengage(who);
             // The reply reads InCombatMode from the world, not from the creature that disengaged.
             return $"{who} disengaged; combat mode {c.World.InCombatMode}";
         });
        r.Member(ObjectKinds.Creature, "cast", "SPELL [TARGET] [cheat]",
            "the creature runs ActionCastSpellAtObject(SPELL, TARGET) as a script would, after the HUD " +
            "order's ClearActionsForCommand when not in combat: the real cast pipeline, class slot, cost, " +
            "feedback line and ImpactScript (actions lists the class slots, FP and known powers)")
         .Arg("SPELL", "the spells.2da row")
         .Arg("TARGET", "the object it's cast at", "the caster itself")
         .Arg("cheat", "bCheat: free, with no class needed", "off")
         .Answers("`TAG casts spell N at TARGET (class slot S, cost C, F FP)`, or why it can't").Cites("skills-feats-powers.md 8.1")
         .AfterClose().Runs(Cast);
        r.Member(ObjectKinds.Creature, "throw", "TEMPLATE TARGET [hud]",
            "throws that grenade at TARGET as ActionUseTalentOnObject(TalentSpell(n)), given one if it carries none")
         .Arg("TEMPLATE", "the grenade's template")
         .Arg("TARGET", "the object thrown at")
         .Arg("hud", "ordered as the HUD's target box 2 orders it (OrderItemUse: combat mode on, at TARGET)",
             "the talent")
         .Answers("`TAG throws NAME (spell N) at TARGET`").Cites("grenades.md 1a, 2a").AfterClose()
         .Runs(Throw);
        r.Member(ObjectKinds.Creature, "useitem", "ITEM TARGET",
            "uses an item it holds or wears (its first property) on TARGET as a droid leader's target box 1 " +
            "entry orders it: combat mode on for a hostile spell, then the UseItem input at TARGET and its " +
            "position (a droid's shock arm, flamethrower or repair kit)")
         .Arg("ITEM", "the item's template or tag (equipped items first, then the inventory)")
         .Arg("TARGET", "the object it's used on")
         .Answers("`TAG uses NAME (spell N) on TARGET: R` (R: UseItem's 0 refused, 1 scheduled)")
         .Cites("skills-feats-powers.md 8.15.4, combat.md 5k").AfterClose()
         .Runs(UseItemOn);
        r.Member(ObjectKinds.Creature, "stealth", "",
            "UseSkill(Stealth) on the creature, as ActionUseSkill (party.stealth is the player's request)")
         .Answers("`TAG: stealth on|off (, forced walk)`").Cites("stealth.md").AfterClose()
         .Runs(c =>
         {
             var who = c.Creature();
             // UseSkill toggles or requests stealth. The reply reads StealthMode and
             // StealthEffectActive afterwards to show the result.
             c.World.UseSkill(who, Skill.Stealth);
             return $"{who}: stealth {(who.StealthMode ? "on" : "off")}"
                 + (who.StealthEffectActive ? ", forced walk" : "");
         });
        r.Member(ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable | ObjectKinds.Store,
            "inventory", "[ITEMTAG]",
            "the items it holds as scripts see them (a party member's are the party's, then its equipment by " +
            "slot); with ITEMTAG, the item GetItemPossessedBy finds").NoCheat()
         .Arg("ITEMTAG", "an item tag to look for", "every item")
         .Answers("`items=N` and `item.N=...` lines (equipped ones `equipped.SLOT=...`), or the one item, or false")
         .Cites("party-inventory.md")
         .Runs(c =>
         {
             // ControlQueries.Inventory fills lines and returns whether the item was found. Lines
             // are joined when there are any. An empty string means found with nothing to list,
             // and "false" means not found.
             List<string> lines = [];
             var found = ControlQueries.Inventory(c.World, c.Object(), c.Has(0) ? c.Arg(0) : null, lines);
             return lines.Count > 0 ? string.Join("\n", lines) : found ? "" : "false";
         });

    }
}
