using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>
/// The blueprint behind a placeable (PLC), decoded from a .utp template: its static
/// properties — locked, lock DC, key, useable, container state, conversation, appearance and
/// starting animation.
/// </summary>
public sealed record PlaceableTemplate(
    string Name, bool Useable, bool HasInventory, bool Locked, bool Static,
    string Conversation, string OnUsed, int? InitialAnimation,
    // lock mechanics — the DCs and key a session's lockpick and key checks read
    int OpenLockDC = 0, bool KeyRequired = false, string KeyName = "", bool AutoRemoveKey = false,
    bool Plot = false,
    bool DieWhenEmpty = false, int Appearance = 0, int BodyBag = 0, int CloseLockDC = 0,
    bool Open = false, bool UtpStatic = false)
{
    public const int AnimationDefault = 10000;
    public const int AnimationDead = 10072;
    public const int AnimationOn = 10073;
    public const int AnimationOff = 10074;
    public const int AnimationOpen = 10075;
    public const int AnimationClosed = 10076;

    /// <summary>Reads a .utp template. Only a saved object keeps its Static flag, and a saved
    /// static object is treated as a plot object.</summary>
    public static PlaceableTemplate Read(GffStruct utp, GameData data, bool savedObject = false)
    {
        bool useable = utp.GetBool("Useable", false);
        // Static defaults to the opposite of Useable, so a template that names neither flag reads
        // as static and not useable.
        bool utpStatic = utp.GetBool("Static", !useable);
        // A template's Static flag alone never makes the object static; only a saved object keeps
        // it, so fresh spawns stay interactive.
        bool isStatic = savedObject && utpStatic;
        // A missing LocName yields an empty name rather than null.
        string name = utp.GetLocString("LocName")?.Resolve(data.Tlk) ?? "";
        return new PlaceableTemplate(name, useable, utp.GetBool("HasInventory", false),
            utp.GetBool("Locked", false), isStatic, utp.GetString("Conversation"),
            utp.GetString("OnUsed"), InitialAnimationOf(utp), utp.GetInt("OpenLockDC"),
            utp.GetBool("KeyRequired", false), utp.GetString("KeyName"),
            utp.GetBool("AutoRemoveKey", false),
            isStatic || utp.GetBool("Invulnerable", utp.GetBool("Plot", false)),
            utp.GetBool("DieWhenEmpty", false), utp.GetInt("Appearance"), utp.GetInt("BodyBag"),
            utp.GetInt("CloseLockDC"), utp.GetBool("Open", false), utpStatic);
    }

    /// <summary>The animation a placeable starts in: open when flagged open, else an explicit
    /// Animation, else one mapped from AnimationState; null when the template names none.</summary>
    public static int? InitialAnimationOf(GffStruct utp)
    {
        // Open wins over any Animation or AnimationState field, so an open placeable always starts
        // in the open pose.
        if (utp.GetInt("Open") == 1)
            return AnimationOpen;
        if (utp.Contains("Animation"))
            return utp.GetInt("Animation");
        if (!utp.Contains("AnimationState"))
            return null;
        // AnimationState values outside 1 to 5, including 0, fall back to the default animation
        // rather than null.
        return utp.GetInt("AnimationState") switch
        {
            1 => AnimationOpen,
            2 => AnimationClosed,
            3 => AnimationDead,
            4 => AnimationOn,
            5 => AnimationOff,
            _ => AnimationDefault
        };
    }

    /// <summary>The model clip name for an animation constant, or null when there is none.</summary>
    public static string? ClipFor(int? animation) => animation switch
    {
        AnimationDefault => "default",
        AnimationDead => "dead",
        AnimationOn => "on",
        AnimationOff => "off",
        AnimationOpen => "open",
        AnimationClosed => "close",
        _ => null
    };
}

/// <summary>The blueprint behind a creature, decoded from a .utc template: its name, hit points,
/// conversation and faction.</summary>
public sealed record CreatureTemplate(string Name, int CurrentHitPoints, int MaxHitPoints,
    string Conversation, int Faction, string FirstName = "", string LastName = "")
{
    public static CreatureTemplate Read(GffStruct utc, GameData data)
    {
        string first = utc.GetLocString("FirstName")?.Resolve(data.Tlk) ?? "";
        string last = utc.GetLocString("LastName")?.Resolve(data.Tlk) ?? "";
        // Trim drops the joining space when either part is empty, so "Bob" plus "" gives "Bob";
        // both empty gives "".
        return new CreatureTemplate((first + " " + last).Trim(), utc.GetInt("CurrentHitPoints"),
            utc.GetInt("MaxHitPoints"), utc.GetString("Conversation"), utc.GetInt("FactionID"),
            first, last);
    }
}

public static class InteractionRules
{
    /// <summary>
    /// A static door offers nothing even when locked; a non-static door reports Locked before
    /// checking whether it is open.
    /// </summary>
    public static InteractionAction ForDoor(DoorTemplate door, bool locked, bool isOpen) =>
        !door.Static
            ? locked ? InteractionAction.Locked : isOpen ? InteractionAction.None : InteractionAction.Open
            : InteractionAction.None;

    /// <summary>
    /// Placeables with an inventory toggle between Open and Close on the open state; those without
    /// one only offer Use.
    /// </summary>
    public static InteractionAction ForPlaceable(PlaceableTemplate placeable, bool isOpen) =>
        placeable.Useable && !placeable.Static
            ? placeable.HasInventory
                ? isOpen ? InteractionAction.Close : InteractionAction.Open
                : InteractionAction.Use
            : InteractionAction.None;

    /// <summary>Runtime placeables: a corpse without an inventory answers only to a bash —
    /// unless it is a plot object, or restrict mode is on.</summary>
    public static InteractionAction ForPlaceable(PlaceableObject placeable, bool restrictMode)
    {
        // This bash rule applies only to inventory-less corpses; corpses with an inventory fall
        // through to the normal container rules.
        if (placeable is { IsCorpse: true, Template.HasInventory: false })
            return !(placeable.Plot || restrictMode) ? InteractionAction.Bash : InteractionAction.None;
        return ForPlaceable(placeable.Template, placeable.InventoryOpen);
    }

    /// <summary>
    /// Actions without a label, such as None, map to an empty string.
    /// </summary>
    public static string Label(InteractionAction action) => action switch
    {
        InteractionAction.Attack => "Attack",
        InteractionAction.Open => "Open",
        InteractionAction.Close => "Close",
        InteractionAction.Locked => "Locked",
        InteractionAction.Use => "Use",
        InteractionAction.Talk => "Talk",
        InteractionAction.Bash => "Bash",
        _ => ""
    };
}
