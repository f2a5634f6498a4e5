using System.Runtime.CompilerServices;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>The AI behaviour choices of the party bar, built from the aiscripts.2da rows. Display
/// strings come from the rows' StrRefs in the dialog table, else the row label.</summary>
public static class AiBehaviours
{
    /// <summary>Duration of the behaviour feedback message.</summary>
    public const float MessageSeconds = 4f;
    public const int TooltipStrRef = 125001;

    /// <summary>StrRef looked up in the other game's table for the non-Jedi row 4 label.</summary>
    public const int GrenadierStrRef = 126053;

    /// <summary>aiscripts.2da AiState values.</summary>
    public const int Aggressive = 9;
    /// <summary>
    /// AiState values 9..14 are contiguous; only Defensive and Remote are not box styles.
    /// </summary>
    public const int Defensive = 10;
    public const int Ranged = 11;
    public const int Stationary = 12;
    public const int Support = 13;
    public const int Remote = 14;

    /// <summary>AiState given to rows that are not box styles.</summary>
    public const int UnknownStyle = -2147483648;

    /// <summary>
    /// Same index as the row 4 that Entries relabels for non-Jedi leaders.
    /// </summary>
    public const int SupportRow = 4;

    /// <summary>Slot returned for an unknown style.</summary>
    public const int UnknownTutorial = 255;

    // One entry per GameData, recomputed when its engine feature set changes.
    private static readonly ConditionalWeakTable<GameData, ShownEntry> ShownCache = new();

    /// <summary>Aggressive, Ranged, Stationary and Support are box styles.</summary>
    public static bool IsBoxStyle(int style) => style is Aggressive or Ranged or Stationary or Support;

    /// <summary>The icon for an AiState; Support shows the Jedi icon for Jedi and the grenadier icon
    /// otherwise. Null when no icon applies.</summary>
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

    /// <summary>True when the creature's last class is a Jedi class.</summary>
    public static bool IsJedi(GameData data, CreatureObject creature) =>
        creature.Classes.Count > 0 && LevelRules.IsJediClass(data, creature.Classes[^1].Class);

    /// <summary>Whether the behaviour bar is shown, cached per engine feature set.</summary>
    public static bool Shown(GameData data)
    {
        // A new entry has null Features, so the first call always computes. Entries live only as
        // long as their GameData.
        ShownEntry entry = ShownCache.GetOrCreateValue(data);
        EngineFeatures features = data.Features;
        // Reference comparison: a new EngineFeatures instance forces a recompute even when equal,
        // while changes made to the same instance do not.
        if (!ReferenceEquals(entry.Features, features))
        {
            // The && skips the texture scan when the feature is off.
            entry.Shown = TslRules.AiBehaviours(data) && ComputeShown(data);
            entry.Features = features;
        }

        return entry.Shown;
    }

    public static bool Shown(GameWorld world) => Shown(world.Data);

    private static bool ComputeShown(GameData data)
    {
        // The bar shows if any row has an existing icon texture, for either Jedi or non-Jedi.
        foreach (var row in ScriptSelectRules.Rows(data.TryGet2DA("aiscripts")))
        {
            foreach (bool jedi in new[] { true, false })
            {
                if (Icon(row.AiState, jedi) is { } icon && data.TextureExists(icon))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>The bar entries, aiscripts.2da row by row: the localized StrRef, else the row label.
    /// With the behaviour feature on, the Defensive row is dropped, row 4 of a non-Jedi leader takes
    /// the other game's label and styles that are not box styles become UnknownStyle.</summary>
    public static List<ActionBarEntry> Entries(GameWorld world, CreatureObject leader)
    {
        var data = world.Data;
        var game = data.Install.Game;
        // A leader with no classes is not Jedi.
        bool jedi = IsJedi(data, leader);
        bool features = TslRules.AiBehaviours(data);
        var rows = ScriptSelectRules.Rows(data.TryGet2DA("aiscripts"));
        var entries = new List<ActionBarEntry>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            int state = row.AiState;
            int stringRef = row.NameStrRef;
            if (features)
            {
                // Skipping Defensive shifts entry positions off the row indices; i stays the row
                // index for the row 4 check.
                if (state == Defensive)
                {
                    continue;
                }

                if (i == SupportRow && !jedi)
                {
                    // The row's own StrRef remains when the other table gives none.
                    stringRef = (int?)data.OtherGameStrRef(GrenadierStrRef) ?? stringRef;
                }

                if (!IsBoxStyle(state))
                {
                    state = UnknownStyle;
                }
            }

            // A zero or negative StrRef falls back to the row label.
            string name = stringRef > 0
                ? GameText.Display(game, data.Tlk.GetString((uint)stringRef))
                : row.Label;
            entries.Add(new ActionBarEntry(null, name, true, 0)
            {
                AiState = state,
                Icon = Icon(state, jedi),
            });
        }

        return entries;
    }

    /// <summary>Feedback StrRef and slot for a chosen style; Support differs for Jedi and non-Jedi.</summary>
    public static (int Strref, int Slot) UseFeedback(int style, bool jedi)
    {
        // An unknown style gives StrRef 0 and slot 255.
        return style switch
        {
            Aggressive => (123708, 61),
            Ranged => (123710, 63),
            Stationary => (123711, 64),
            Support => jedi ? (126014, 65) : (126054, 66),
            _ => (0, UnknownTutorial),
        };
    }

    /// <summary>The low byte of the row's base force points.</summary>
    public static int SpellBaseForcePointCost(GameData data, int row)
    {
        // For example, a base cost of 300 gives 44.
        return ForcePowers.BaseForcePoints(data, row) & 0xFF;
    }

    /// <summary>The preset key of a style; null under the behaviour rules for styles outside
    /// Aggressive..Support.</summary>
    public static object? PresetKey(bool tslRules, int style) =>
        tslRules && style is < Aggressive or > Support ? null : ActionBarMemory.BehaviourKey(style);

    /// <summary>
    /// Reads the feature flag on every call; unlike Shown, nothing is cached. Defensive, inside
    /// 9..13, still gets a key.
    /// </summary>
    public static object? PresetKey(GameData data, int style) =>
        PresetKey(TslRules.AiBehaviours(data), style);

    private sealed class ShownEntry
    {
        public EngineFeatures? Features;
        public bool Shown;
    }
}
