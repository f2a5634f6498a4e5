namespace Pelbenia.Core.Mods;

/// <summary>a <c>NWNX_ACTIONS=</c> action — an entry for an action bar or the Creature
/// Actions tab (ModActions.ts <c>ActionEntry</c>).</summary>
public sealed record ModActionEntry(
    string Id, int Box, uint? NameStrRef, string NameText, string Icon, string Script, string ShownIf);

/// <summary>a script to run when a rule or event hook fires — every rule when
/// <c>RULE</c> empty/absent, one specific event otherwise (ModActions.ts <c>RuleHook</c>).</summary>
public sealed record ModRuleHook(string Rule, string Script)
{
    /// <summary>the wording used in validation/report messages (ModActions.ts
    /// <c>kind</c>).</summary>
    public string Kind => IsEvent ? "event" : "rule";
    /// <summary>
    /// init-only and outside the positional list, so it is false unless set in an object
    /// initializer, which makes Kind "rule". It still counts in record equality but is left out of
    /// deconstruction.
    /// </summary>
    public bool IsEvent { get; init; }
}
