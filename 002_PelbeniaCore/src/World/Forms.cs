using System.Linq;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The lightsaber forms and the granted force talents, <c>spells.2da</c> rows
/// 258-264 and 265-268. They sit in the creature's power list like any
/// spell, but only one of them is the creature's current form.
/// </summary>
public static class Forms
{
    /// <summary> The "no form" row. </summary>
    public const int None = 0;

    /// <summary> Shii-Cho, the first lightsaber form. </summary>
    public const int ShiiCho = 258;
    /// <summary> Makashi. </summary>
    public const int Makashi = 259;
    /// <summary> Soresu. </summary>
    public const int Soresu = 260;
    /// <summary> Ataru. </summary>
    public const int Ataru = 261;
    /// <summary> Shien. </summary>
    public const int Shien = 262;
    /// <summary> Niman. </summary>
    public const int Niman = 263;
    /// <summary> Juyo, the last lightsaber form. </summary>
    public const int Juyo = 264;
    /// <summary> Force Focus. </summary>
    public const int ForceFocus = 265;
    /// <summary> Force Potency. </summary>
    public const int ForcePotency = 266;
    /// <summary> Force Affinity. </summary>
    public const int ForceAffinity = 267;
    /// <summary> Force Mastery. </summary>
    public const int ForceMastery = 268;

    /// <summary> The first of the forms. </summary>
    public const int First = ShiiCho;
    /// <summary> The last row that is a form at all. </summary>
    public const int Last = ForceMastery;
    /// <summary> The last lightsaber form (Juyo; the granted talents start at 265). </summary>
    public const int LastLightsaberForm = Juyo;

    /// <summary>
    /// The talktable strref of the message for the first form; the other
    /// rows follow in order.
    /// </summary>
    public const int FirstMessageStrRef = 124098;

    /// <summary> How long the message stays up, in seconds. </summary>
    public const float MessageSeconds = 4f;

    /// <summary>
    /// Whether forms are in play at all: TSL data, or the feature switch that
    /// turns TSL forms on.
    /// </summary>
    public static bool Available(GameData data)
        => data.IsTsl || data.Features.TslForms;

    /// <summary> <see cref="Available"/> through the world. </summary>
    public static bool Available(GameWorld world) => Available(world.Data);

    /// <summary>
    /// Whether form rows are kept: <see cref="Available"/>, or the TSL power
    /// rules are on.
    /// </summary>
    public static bool Kept(GameData data)
        => Available(data) || data.Features.TslPowerRules;

    /// <summary>
    /// Whether a form row is out of play: forms are not available, the row is
    /// a form, and no power table names it.
    /// </summary>
    public static bool Dormant(GameData data, int row)
        => !Available(data) && IsForm(row) && !LevelRules.PowerExists(data, row);

    /// <summary> Whether a spells row is a form or granted talent. </summary>
    public static bool IsForm(int row) => row is >= First and <= Last;

    /// <summary> Whether a spells row is a lightsaber form (rather than a granted talent). </summary>
    public static bool IsLightsaberForm(int row) => row is >= First and <= LastLightsaberForm;

    /// <summary>
    /// The talktable strref of a form row's message:
    /// <c>FirstMessageStrRef + row - First</c>.
    /// </summary>
    public static int MessageStrRef(int row) => FirstMessageStrRef + row - First;

    /// <summary>
    /// <see cref="MessageStrRef(int)"/> mapped through the other game's
    /// talktable; <c>0</c> where there is no such string.
    /// </summary>
    public static int MessageStrRef(GameData data, int row)
        => (int)(data.OtherGameStrRef((uint)MessageStrRef(row)) ?? 0);

    /// <summary>
    /// Whether the creature's weapon-slot item is a lightsaber.
    /// </summary>
    public static bool IsWieldingLightsaber(CreatureObject creature)
    {
        // Slot 4 is taken as the weapon slot; an empty slot gives null, so an unarmed creature
        // never counts as wielding a lightsaber.
        var weapon = creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon);
        return weapon != null && CombatRules.IsLightsaber(weapon);
    }

    /// <summary>
    /// Whether the row is the creature's current form and, for a lightsaber
    /// form (row ≤ <see cref="LastLightsaberForm"/>), a lightsaber is wielded.
    /// A granted talent always applies while it is current.
    /// </summary>
    public static bool IsFormActive(CreatureObject creature, int row)
        => creature.CurrentForm == row && (!IsLightsaberForm(row) || IsWieldingLightsaber(creature));

    /// <summary>
    /// The creature's current form or granted-talent row, or <see cref="None"/>
    /// where forms are not available.
    /// </summary>
    public static int Current(GameWorld world, CreatureObject creature)
        => Available(world) ? creature.CurrentForm : None;

    /// <summary>
    /// Whether the creature rides a given force form right now: <see cref="Available"/>,
    /// a known form row, and <see cref="IsFormActive"/>.
    /// </summary>
    public static bool Applies(GameWorld world, CreatureObject creature, int row)
        => Available(world) && IsForm(row) && IsFormActive(creature, row);

    /// <summary>
    /// Whether the creature knows the row at all — in any class's power list.
    /// </summary>
    public static bool Knows(CreatureObject creature, int row)
        => creature.KnownPowers.Values.Any(list => list.Contains(row));

    /// <summary>
    /// The form rows the creature can take up: every known form or
    /// granted-talent row with a <c>forcefriendly</c> value, one row per value,
    /// sorted by that value and then by row. Empty where forms are not
    /// available or the world is in restrict mode.
    /// </summary>
    public static System.Collections.Generic.List<int> KnownForms(GameWorld world, CreatureObject creature)
    {
        // A new list is built on every call, so the caller may keep or change it freely.
        var forms = new System.Collections.Generic.List<int>();
        // Restrict mode and a game without forms both give an empty list, never null.
        if (!Available(world) || world.InRestrictMode) return forms;

        // The spells table is read once here, and each row is checked against its row count before
        // a cell is read.
        var spells = world.Data.Get2DA("spells");
        var keyed = new System.Collections.Generic.List<(int Subscreen, int Row)>();
        // Only classes the creature has are walked, so powers filed under a class it lacks are
        // skipped.
        foreach (var (cls, _) in creature.Classes)
        {
            if (!creature.KnownPowers.TryGetValue(cls, out var list)) continue;
            foreach (var p in list)
            {
                // Rows past the table's end are skipped, so a short spells table drops the later
                // forms instead of failing.
                if (!IsForm(p) || p >= spells.RowCount) continue;
                // A row with an empty forcefriendly cell is never offered as a form.
                if (spells.GetInt(p, "forcefriendly") is not { } s) continue;
                // The first row met with a given forcefriendly value wins; a later row with the
                // same value is dropped even if its row number is lower. Class order therefore
                // decides which row survives.
                if (!keyed.Exists(k => k.Subscreen == s)) keyed.Add((s, p));
            }
        }

        // Sorting by value, then by row, gives a stable order to show, e.g. values 2, 1, 1 become
        // 1, 1, 2.
        keyed.Sort((a, b) => a.Subscreen != b.Subscreen ? a.Subscreen.CompareTo(b.Subscreen)
                                                        : a.Row.CompareTo(b.Row));
        foreach (var (_, row) in keyed) forms.Add(row);
        return forms;
    }

    /// <summary>
    /// Registers the form-related engine functions.
    /// </summary>
    public static EngineFunctionRegistry RegisterForms(this EngineFunctionRegistry r, GameWorld w)
    {
        // GetSpellAcquired(int spell, Creature) -> int.
        r.Register("GetSpellAcquired", c =>
            EngineResult.Of(ScriptArgs.CreatureArg(w, c, 1) is { } creature && Knows(creature, c.GetInt(0)) ? 1 : 0));

        // IsFormActive(Creature, int) -> int. Where forms are not available,
        // only row 0 counts as active.
        r.Register("IsFormActive", c =>
            EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0) is { } creature
                            && (Available(w) ? IsFormActive(creature, c.GetInt(1))
                                             : c.GetInt(1) == 0) ? 1 : 0));

        // GrantSpell(int spell, Creature): TSL only.
        if (w.IsTsl)
        {
            // Registered before the availability check below, so TSL keeps GrantSpell even when
            // forms are switched off.
            r.Register("GrantSpell", c =>
            {
                if (ScriptArgs.CreatureArg(w, c, 1) is { } creature) w.GrantSpell(creature, c.GetInt(0));
                return EngineResult.Void;
            });
        }

        // The form functions below exist only where forms are available; without them, scripts get
        // only the functions registered above.
        if (!Available(w)) return r;

        // GetSpellFormMask(int spell) -> int: the spells.2da column; 0 off range.
        r.Register("GetSpellFormMask", c => EngineResult.Of(SpellFormMask(w.Data, c.GetInt(0))));

        // SetCurrentForm(Creature, int): take up a form or granted talent.
        r.Register("SetCurrentForm", c =>
        {
            // A missing or unknown creature argument does nothing and still returns void.
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) w.SetCurrentForm(creature, c.GetInt(1));
            return EngineResult.Void;
        });

        return r;
    }

    /// <summary> The row's <c>formmask</c> column,
    /// 0 where the cell is empty or the row is off the table. </summary>
    public static int SpellFormMask(GameData data, int row)
    {
        var spells = data.Get2DA("spells");
        // The unsigned compare rejects negative rows and rows past the end in one test, e.g. row
        // -1 becomes a huge uint and fails.
        return (uint)row < (uint)spells.RowCount ? spells.GetInt(row, "formmask") ?? 0 : 0;
    }

}
