/*
 * Holds the template field labels under which script resrefs are stored for each object kind, and
 * maps an object kind to its user-defined and heartbeat slot. Every label starts with "On",
 * "Script" or "Mod_On", the three prefixes GameObject.LoadScripts copies into Scripts. Script(evt)
 * looks these names up ordinally, so each constant must match its stored label exactly, including
 * case.
 */
namespace Pelbenia.Core.World;

// The script-slot names shared by the object kinds: the template field labels the script
// resrefs are stored under, per object kind.
public static class ScriptEvents
{
    // ---- creatures ----

    public const string CreatureSpawn = "ScriptSpawn";
    public const string CreatureHeartbeat = "ScriptHeartbeat";
    public const string CreatureUserDefined = "ScriptUserDefine";
    public const string CreatureDialogue = "ScriptDialogue";
    public const string CreatureNotice = "ScriptOnNotice";
    public const string CreatureDamaged = "ScriptDamaged";
    public const string CreatureAttacked = "ScriptAttacked";
    public const string CreatureEndRound = "ScriptEndRound";
    public const string CreatureDeath = "ScriptDeath";
    public const string CreatureBlocked = "ScriptOnBlocked";
    public const string CreatureSpellAt = "ScriptSpellAt";
    /// <summary>
    /// From here on, the labels use the plain "On" prefix rather than the creature "Script" prefix.
    /// </summary>
    public const string Open = "OnOpen";
    public const string Closed = "OnClosed";
    public const string FailToOpen = "OnFailToOpen";
    public const string Unlock = "OnUnlock";
    public const string Lock = "OnLock";
    public const string Click = "OnClick";
    public const string Used = "OnUsed";
    /// <summary>
    /// Heartbeat and UserDefined are what HeartbeatFor and UserDefinedFor return for any kind other
    /// than creature, trigger or module.
    /// </summary>
    public const string Heartbeat = "OnHeartbeat";
    public const string UserDefined = "OnUserDefined";
    public const string Damaged = "OnDamaged";
    public const string Death = "OnDeath";
    public const string MeleeAttacked = "OnMeleeAttacked";
    public const string SpellCastAt = "OnSpellCastAt";
    public const string TriggerEnter = "ScriptOnEnter";
    public const string TriggerExit = "ScriptOnExit";
    /// <summary>
    /// Trigger and creature heartbeat slots are the same string, and so are the two user-defined
    /// slots below, so both kinds read the same field label.
    /// </summary>
    public const string TriggerHeartbeat = "ScriptHeartbeat";
    public const string TriggerUserDefined = "ScriptUserDefine";
    public const string EncounterEntered = "OnEntered";
    /// <summary>
    /// EncounterExit and AreaExit are both "OnExit", so the constant name alone tells which kind is
    /// meant.
    /// </summary>
    public const string EncounterExit = "OnExit";
    public const string EncounterExhausted = "OnExhausted";
    public const string AreaEnter = "OnEnter";
    public const string AreaExit = "OnExit";
    /// <summary>
    /// Module labels are abbreviated forms such as "Mod_OnAcquirItem"; because the lookup is
    /// ordinal, any change in spelling or case makes Script return null.
    /// </summary>
    public const string ModuleLoad = "Mod_OnModLoad";
    public const string ModuleClientEnter = "Mod_OnClientEntr";
    public const string ModuleHeartbeat = "Mod_OnHeartbeat";
    public const string ModuleUserDefined = "Mod_OnUsrDefined";
    public const string ModuleAcquireItem = "Mod_OnAcquirItem";
    public const string ModuleUnacquireItem = "Mod_OnUnAqreItem";
    public const string ModulePlayerLevelUp = "Mod_OnPlrLvlUp";
    public const string ModulePlayerDeath = "Mod_OnPlrDeath";
    public const string InventoryDisturbed = "OnInvDisturbed";
    public const string Dialogue = "OnDialog";

    // The user-defined script slot for an object kind.
    public static string UserDefinedFor(ObjectKind kind) => kind switch
    {
        ObjectKind.Creature => CreatureUserDefined,
        ObjectKind.Trigger => TriggerUserDefined,
        ObjectKind.Module => ModuleUserDefined,
        _ => UserDefined,
    };

    // ... and the heartbeat one.
    public static string HeartbeatFor(ObjectKind kind) => kind switch
    {
        ObjectKind.Creature => CreatureHeartbeat,
        ObjectKind.Trigger => TriggerHeartbeat,
        ObjectKind.Module => ModuleHeartbeat,
        _ => Heartbeat,
    };
}
