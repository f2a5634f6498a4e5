/*
 * Defines one fixed ModHookEdit for each content hook a mod can set, giving its name, the JSON
 * keys it accepts, a sample JSON line and an optional short note, and gathers all eight in All. In
 * every entry the name is also the first key, and the sample uses exactly the listed keys.
 */
namespace Pelbenia.Core.Mods;

/// <summary>The content settings every mod can change, with a sample line for each.</summary>
public static class ModHookEdits
{
    /// <summary>
    /// Rule and Event carry a null note; the other six carry a text one.
    /// </summary>
    public static readonly ModHookEdit Rule = new("rule", new[] { "rule", "script" },
        "{ \"rule\": \"XpAward\", \"script\": \"dbl_xp_k1\" }", null);

    public static readonly ModHookEdit Event = new("event", new[] { "event", "script" },
        "{ \"event\": \"Damaged\", \"script\": \"my_dmg\" }", null);

    public static readonly ModHookEdit FeatUse = new("featUse", new[] { "featUse", "script" },
        "{ \"featUse\": 300, \"script\": \"my_burst\" }", "Script runs in place of the feat's attack");

    /// <summary>
    /// The sample's feat order 302, 301, 300 follows the note's best-first rule.
    /// </summary>
    public static readonly ModHookEdit TargetFeat = new("targetFeat", new[] { "targetFeat", "weapons" },
        "{ \"targetFeat\": [302, 301, 300], \"weapons\": \"melee\" }", "Best first; weapons melee, ranged or any");

    public static readonly ModHookEdit ActionEntry = new("actionEntry",
        new[] { "actionEntry", "box", "name", "icon", "script", "shownIf" },
        "{ \"actionEntry\": \"burst\", \"box\": 2, \"name\": \"Burst Fire\", \"icon\": \"i_burst\", \"script\": \"my_use\", \"shownIf\": \"my_show\" }",
        "box 0 to 3; name a StrRef or text");

    public static readonly ModHookEdit FeatGroup = new("featGroup",
        new[] { "featGroup", "caption", "order", "picks", "exclusive" },
        "{ \"featGroup\": \"talents\", \"caption\": 48000, \"order\": 20, \"picks\": 1, \"exclusive\": true }",
        "Feats join it in feat.2da pelbenia_group");

    public static readonly ModHookEdit FeatCredential = new("featCredential", new[] { "featCredential", "grantedBy" },
        "{ \"featCredential\": 100, \"grantedBy\": [200, 201] }", "HasFeat counts the granting feats");

    public static readonly ModHookEdit LevelCap = new("levelCap", new[] { "levelCap" },
        "{ \"levelCap\": 40 }", "1 to 50");

    /// <summary>
    /// Static initializers run top to bottom, so each field above is already set when this list
    /// reads it.
    /// </summary>
    public static readonly IReadOnlyList<ModHookEdit> All =
    [
        Rule, Event, FeatUse, TargetFeat, ActionEntry, FeatGroup, FeatCredential, LevelCap,
    ];
}
