using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.TwoDa;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>The party AI behaviour panel. It holds the behaviour styles and their icons, and the
/// panel entries named from the <c>aiscripts</c> table. It also decides whether the panel is
/// shown and what feedback a selected style plays.</summary>
public static class AiBehaviours
{
    // The box AI styles.
    public const int Aggressive = 9;
    public const int Defensive = 10;
    public const int Ranged = 11;
    public const int Stationary = 12;
    public const int Support = 13;
    public const int Remote = 14;

    /// <summary>The style given to a panel row whose state is not a box style; it is active on no entry.</summary>
    public const int UnknownStyle = int.MinValue;

    /// <summary>The aiscripts row that is renamed to the grenadier label for a non-Jedi leader.</summary>
    public const int SupportRow = 4;

    public const int GrenadierStrRef = 126053;
    public const int TooltipStrRef = 125001;
    public const float MessageSeconds = 4f;

    /// <summary>The tutorial id used when a style has no tutorial message.</summary>
    public const int UnknownTutorial = 255;

    /// <summary>Whether the panel is shown. The result is cached per game data until its engine
    /// features change.</summary>
    private static readonly ConditionalWeakTable<GameData, ShownEntry> ShownCache = new();

    private sealed class ShownEntry
    {
        public EngineFeatures? Features;
        public bool Shown;
    }

    /// <summary>Whether a style is one of the box styles: Aggressive, Ranged, Stationary or Support.</summary>
    public static bool IsBoxStyle(int style) => style is Aggressive or (>= Ranged and <= Support);

    public static bool Shown(GameData data)
    {
        // The cache is keyed weakly on the game data, so an entry lives only as long as its
        // GameData. It is recomputed when the Features reference changes; a mutated-in-place
        // feature set keeps the old answer.
        var entry = ShownCache.GetOrCreateValue(data);
        var mods = data.Features;
        if (!ReferenceEquals(entry.Features, mods))
        {
            // Under non-TSL rules the aiscripts table is never scanned and the panel is hidden.
            entry.Shown = TslRules.AiBehaviours(data) && ComputeShown(data);
            entry.Features = mods;
        }

        return entry.Shown;
    }

    public static bool Shown(GameWorld world) => Shown(world.Data);

    /// <summary>The panel is shown when any aiscripts row resolves to an existing Jedi or non-Jedi icon.</summary>
    private static bool ComputeShown(GameData data)
    {
        foreach (var row in ScriptSelectRules.Rows(data.TryGet2DA("aiscripts")))
            foreach (var jedi in (ReadOnlySpan<bool>)[true, false])
            {
                var texture = Icon(row.AiState, jedi);
                if (texture != null && data.TextureExists(texture)) return true;
            }

        return false;
    }

    /// <summary>The icon texture for an AI style. The support style shows the Jedi-support icon
    /// for a Jedi and the grenadier icon otherwise. A null return means the style has no icon.</summary>
    public static string? Icon(int aiState, bool jedi) => aiState switch
    {
        0 or Aggressive => "ib_aggressive",
        Ranged => "ib_ranged",
        Stationary => "ib_stationary",
        Support => jedi ? "ib_jedisupport" : "ib_grenadier",
        4 => "ib_grenadier",
        5 => "ib_jedisupport",
        _ => null,
    };

    /// <summary>Whether the creature's last class is a Jedi class.</summary>
    public static bool IsJedi(GameData data, CreatureObject creature)
    {
        // A creature with no classes is never Jedi; the last class added decides, not the highest
        // level.
        if (creature.Classes.Count <= 0) return false;
        return LevelRules.IsJediClass(data, creature.Classes[^1].ClassId);
    }

    /// <summary>The panel entries, one per aiscripts row. Under the TSL rules the Defensive row is
    /// skipped. The support row takes the grenadier label when the leader is not a Jedi, and any
    /// style that is not a box style becomes <see cref="UnknownStyle"/>. A row without a name
    /// string keeps its label.</summary>
    public static List<ActionBarEntry> Entries(GameWorld world, CreatureObject leader)
    {
        var data = world.Data;
        var game = data.Install.Game;
        bool jedi = IsJedi(data, leader);
        bool tsl = TslRules.AiBehaviours(data);
        var rows = ScriptSelectRules.Rows(data.TryGet2DA("aiscripts"));
        var entries = new List<ActionBarEntry>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            int style = row.AiState;
            int strRef = row.NameStrRef;
            if (tsl)
            {
                // Skipping rows keeps the entry list shorter than the row count, so entry
                // positions need not match row indices.
                if (style == Defensive) continue;
                // The check uses the row index, not the style, so the grenadier rename follows
                // whatever row sits at index 4.
                if (i == SupportRow && !jedi)
                    strRef = (int?)data.OtherGameStrRef(GrenadierStrRef) ?? strRef;
                // This runs after the label swap, so a renamed row still gets its label even when
                // its style is cleared.
                if (!IsBoxStyle(style)) style = UnknownStyle;
            }

            // A name string of zero or less falls back to the raw row label.
            string name = strRef > 0 ? GameText.Display(game, data.Tlk.GetString((uint)strRef)) : row.Label;
            entries.Add(new ActionBarEntry((ItemObject?)null, name, true, 0) { AiState = style, Icon = Icon(style, jedi) });
        }

        return entries;
    }

    /// <summary>The message string and tutorial id played when a style is selected.</summary>
    public static (int, int) UseFeedback(int style, bool jedi) => style switch
    {
        Aggressive => (123708, 61),
        Ranged => (123710, 63),
        Stationary => (123711, 64),
        Support => jedi ? (126014, 65) : (126054, 66),
        _ => (0, UnknownTutorial),
    };

    /// <summary>The remembered-selection key for a style. Under the TSL rules a style outside the
    /// box range has none.</summary>
    public static object? PresetKey(bool tslRules, int style)
    {
        // Aggressive through Support is 9 to 13, so Defensive (10) still gets a key here even
        // though the panel skips it, while Remote (14) gets none.
        if (tslRules && (style < Aggressive || style > Support)) return null;
        return ActionBarMemory.BehaviourKey(style);
    }

    public static object? PresetKey(GameData data, int style) => PresetKey(TslRules.AiBehaviours(data), style);

    /// <summary>A spell row's base force point cost, taken as its low byte.</summary>
    public static int SpellBaseForcePointCost(GameData data, int row) => ForcePowers.BaseForcePoints(data, row) & 0xFF;
}
