/*
 * Exposes the six autopause toggles of a shared GameOptions store, both as named bool properties
 * and by OptionKey. Every getter and setter goes straight to o.GetBool or o.Set, so this object
 * holds no state of its own and several wrappers over the same store stay in step. Keys lists the
 * same six keys, and SetDefaults walks that list to write each key's schema Default.
 */
using System.Collections.Generic;

namespace Pelbenia.Core.Game;

/// <summary>
/// The Autopause tab's six independent toggles.
/// </summary>
public sealed class AutopauseSettings(GameOptions o)
{
    public bool EndOfCombatRound { get => o.GetBool(OptionsSchema.EndOfCombatRound); set => o.Set(OptionsSchema.EndOfCombatRound, value); }

    public bool EnemySighted { get => o.GetBool(OptionsSchema.EnemySighted); set => o.Set(OptionsSchema.EnemySighted, value); }

    public bool MineSighted { get => o.GetBool(OptionsSchema.MineSighted); set => o.Set(OptionsSchema.MineSighted, value); }

    public bool PartyKilled { get => o.GetBool(OptionsSchema.PartyKilled); set => o.Set(OptionsSchema.PartyKilled, value); }

    public bool ActionMenu { get => o.GetBool(OptionsSchema.ActionMenu); set => o.Set(OptionsSchema.ActionMenu, value); }

    public bool NewTargetSelected { get => o.GetBool(OptionsSchema.NewTargetSelected); set => o.Set(OptionsSchema.NewTargetSelected, value); }

    /// <summary>
    /// This accepts any OptionKey, not only the six in Keys, so it can read or write other boolean
    /// options in the store as well.
    /// </summary>
    public bool Get(OptionKey key) => o.GetBool(key);
    public void Set(OptionKey key, bool value) => o.Set(key, value);

    /// <summary>Restores every autopause key to its schema default.</summary>
    public void SetDefaults() { foreach (OptionKey k in Keys) o.Set(k, k.Default); }

    /// <summary>
    /// SetDefaults restores only what is listed here, so a new toggle needs an entry in this list
    /// as well as a property, or its default is never restored.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> Keys =
    [
        OptionsSchema.EndOfCombatRound, OptionsSchema.EnemySighted, OptionsSchema.MineSighted,
        OptionsSchema.PartyKilled, OptionsSchema.ActionMenu, OptionsSchema.NewTargetSelected,
    ];
}
