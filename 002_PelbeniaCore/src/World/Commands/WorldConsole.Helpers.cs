/*
 * Console helpers: one command records an inventory disturbance on an object and hands it to Fire
 * under the "OnInvDisturbed" name, and the rest are small formatters and predicates for
 * conversations, vision state, effects, items and filtered name/value listings.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole
{
    private static string InvDisturbed(ConsoleCall c, GameObject o)
    {
        if (c.Object(1) is not ItemObject a) throw new ConsoleException($"'{c.Arg(1)}' isn't an item");
        // A missing argument 2 means "removed" (1), and any other word gives -1, meaning argument
        // 2 is not a disturbance type.
        int b = c.Has(2) ? c.Arg(2).ToLowerInvariant() switch { "added" => 0, "removed" => 1, "stolen" => 2, _ => -1 } : 1;
        // If argument 2 was not a type word, it names the disturber. So "item stolen thief" gives
        // type 2 with the disturber at 3, while "item thief" gives the disturber at 2 and falls
        // back to removed.
        var d = b < 0 ? WhoAt(c, 2) : WhoAt(c, 3);
        if (b < 0) b = 1;
        o.LastDisturber = d.Id; o.LastDisturbType = b; o.LastDisturbedItem = a.Id;
        return Fire(c.World, o, "OnInvDisturbed", null, $"{a} {(b switch { 0 => "added", 1 => "removed", _ => "stolen" })} by {d}");
    }

    /// <summary>The index of a conversation's current entry node, or "" when there is none.</summary>
    static string EntryIndex(Conversation t) => t?.Entry?.Index.ToString(Inv) ?? "";

    static string VisionSummary(CreatureObject cr, GameWorld world) =>
        $"{cr}: vision flags 0x{cr.VisionFlags:x}, silenced {cr.Silenced}, invisibility list {world.InInvisibilityList(cr)}";

    static bool IsExposedOfType(Effect e, int type) => e.Type == type && e.Exposed;

    /// <summary>
    /// Destroyed items never match, even when the name matches.
    /// </summary>
    static bool MatchesTemplateOrTag(ItemObject i, string name) =>
        !i.Destroyed && (i.TemplateResRef.Equals(name, StringComparison.OrdinalIgnoreCase) || i.Tag.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An empty filter accepts every name.
    /// </summary>
    static bool MatchesFilter(string name, string filter) =>
        filter.Length == 0 || name.Contains(filter, StringComparison.OrdinalIgnoreCase);

    static bool IsSetAndMatches(KeyValuePair<string, bool> kv, string filter) => kv.Value && MatchesFilter(kv.Key, filter);

    static bool IsNonZeroAndMatches(KeyValuePair<string, int> kv, string filter) => kv.Value != 0 && MatchesFilter(kv.Key, filter);
}
