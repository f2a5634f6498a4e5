namespace Pelbenia.Core.Scripting;

/// <summary>
/// Pelbenia's own script functions: capabilities past anything NWScript exposes.
/// They are numbered after the game's own function table.
/// </summary>
public static class PelbeniaScriptFunctions
{
    /// <summary>PELBENIA_POSE_NONE: no held pose.</summary>
    public const int PoseNone = 0;

    /// <summary>PELBENIA_POSE_DISABLED: the disabled pose.</summary>
    public const int PoseDisabled = 1;

    /// <summary>The first function index past K1's own table.</summary>
    public const int K1GameFunctions = 772;

    /// <summary>The first function index past TSL's own table.</summary>
    public const int TslGameFunctions = 877;

    /// <summary>The engine's declaration, and the one the generator substitutes for it in the vanilla sources.</summary>
    public const string BadDeclaration = "void SetAvailableNPCId(INT nNPC, OBJECT_ID oidNPC);";
    /// <summary>
    /// Uses the lower-case standard type names that NwTypes.Parse also accepts.
    /// </summary>
    public const string GoodDeclaration = "void SetAvailableNPCId(int nNPC, object oidNPC);";

    /// <summary>The absolute index of Brotorscript relative function <paramref name="index"/> in <paramref name="game"/>'s table.</summary>
    public static int Number(Game.GameKind game, int index)
        => (game == Game.GameKind.TSL ? TslGameFunctions : K1GameFunctions) + index;

    /// <summary>
    /// The text of Brotorscript: <paramref name="vanilla"/> with the declaration compilers
    /// reject replaced by a standard spelling, and the constants and functions below appended.
    /// </summary>
    public static string Generate(string vanilla)
    {
        // The replacement runs before appending so only the vanilla text is changed.
        var text = new System.Text.StringBuilder(vanilla.Replace(BadDeclaration, GoodDeclaration));
        // Lines are joined with CRLF to match the vanilla sources.
        text.Append("\r\n\r\n// Pelbenia's functions (generated). Scripts using them run only in Pelbenia.\r\n\r\n");
        foreach (string constant in Constants) text.Append(constant).Append("\r\n");
        foreach (var (description, declaration) in Functions)
            text.Append("\r\n// ").Append(description).Append("\r\n").Append(declaration).Append("\r\n");
        return text.ToString();
    }

    /// <summary>The functions Brotorscript adds, in table order: description and declaration.</summary>
    public static readonly IReadOnlyList<(string Description, string Declaration)> Functions =
    [
        ("Holds oCreature in a pose (PELBENIA_POSE_*) with no effect on it: it stays commandable, and every script sees it as before. A held pose ends with PELBENIA_POSE_NONE, or when a party member's conversation ends.",
         "void PelbeniaSetHeldPose(object oCreature, int nPose);"),
        ("In a rule hook: the rule's name (\"XpAward\"). \"\" outside one.",
         "string PelbeniaGetRuleName();"),
        ("In a rule hook: the rule's int input sName (names compared without case). 0 without one, or outside a hook.",
         "int PelbeniaGetRuleInt(string sName);"),
        ("In a rule hook: the rule's float input sName. 0.0 without one, or outside a hook.",
         "float PelbeniaGetRuleFloat(string sName);"),
        ("In a rule hook: the rule's object input sName. OBJECT_INVALID without one, or outside a hook.",
         "object PelbeniaGetRuleObject(string sName);"),
        ("In a rule hook: the rule's value as the hooks before this one left it (a float rule's truncated). 0 outside a hook.",
         "int PelbeniaGetRuleValue();"),
        ("In a rule hook: the rule's value as a float. 0.0 outside a hook.",
         "float PelbeniaGetRuleValueFloat();"),
        ("In a rule hook: sets the rule's value, which the next hook sees and the engine uses after the last. Nothing outside a hook.",
         "void PelbeniaSetRuleValue(int nValue);"),
        ("In a rule hook: sets the rule's value from a float (an int rule's truncated toward zero). Nothing outside a hook.",
         "void PelbeniaSetRuleValueFloat(float fValue);"),
        ("In a rule hook or a mod event: the string input sName (an event's tag). \"\" without one, or outside a hook.",
         "string PelbeniaGetRuleString(string sName);"),
        ("The party table slot (NPC_*, 0-31) of party member oMember. -1 for the player character, a creature not in the party or OBJECT_INVALID.",
         "int PelbeniaGetPartyMemberSlot(object oMember);"),
        ("Stands the party in formation around its leader, each member at a safe spot, as when a module starts.",
         "void PelbeniaPlacePartyInFormation();"),
    ];

    /// <summary>The constants the functions above are called with, declared in every generated source.</summary>
    public static readonly IReadOnlyList<string> Constants =
    [
        $"int PELBENIA_POSE_NONE = {PoseNone};",
        $"int PELBENIA_POSE_DISABLED = {PoseDisabled};",
    ];
}
