using System;
using System.Collections.Generic;
using System.Globalization;
using Pelbenia.Core.World.Commands;

namespace Pelbenia.Core.World;

/// <summary>
/// Engine-side actions the developer console dispatches to: verbs of
/// <see cref="ConsoleRegistry"/> that act on the game state directly — no
/// dialogue, no camera, no presenter.
/// </summary>
public static class DebugCommands
{
    /// <summary>The console, with the world's verbs.</summary>
    public static ConsoleRegistry Registry { get; } = ConsoleRegistry.CreateWorld();

    /// <summary>
    /// Runs one console line. Null = the line isn't a command; empty = handled with
    /// nothing to say.
    /// </summary>
    public static string? Execute(GameWorld world, string line) =>
        Registry.Execute(world, line)?.ToString();

    /// <summary>
    /// Sets a declared global: the given name's own declaration decides how
    /// the value is read (a boolean accepts true/false or 0/1, a number an
    /// integer); an undeclared name is guessed from the value itself.
    /// </summary>
    public static string SetGlobal(GlobalVariables globals, string name, string value)
    {
        // The declared type wins. An undeclared value that parses as a boolean is treated as
        // Boolean before Number is tried, so "1" becomes a Number and "true" a Boolean.
        switch ((globals.TypeOf(name) ?? (bool.TryParse(value, out _) ? "Boolean" : int.TryParse(value, out _) ? "Number" : "String")).ToLowerInvariant())
        {
            case "boolean":
                // Anything other than "1" or "true" in any case sets false, including "yes" and
                // "2".
                globals.SetBoolean(name, value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
                return $"{name} = {globals.GetBoolean(name)}";
            case "number":
                // int.Parse throws on a non-integer value given for a declared Number global.
                globals.SetNumber(name, int.Parse(value, CultureInfo.InvariantCulture));
                return $"{name} = {globals.GetNumber(name)}";
            default:
                globals.SetString(name, value);
                return name + " = \"" + value + "\"";
        }
    }

    public static string HandItem(CreatureObject creature, int slot)
    {
        var item = creature.Equipment.GetValueOrDefault(slot);
        // The template is shown in brackets only when it differs from the tag, ignoring case; an
        // empty template shows the tag alone.
        return item == null || item.Destroyed ? "none"
            : item.TemplateResRef.Length > 0 && !item.TemplateResRef.Equals(item.Tag, StringComparison.OrdinalIgnoreCase)
                ? item.Tag + " (" + item.TemplateResRef + ")"
                : item.Tag;
    }

    /// <summary>Reads a global, named by its declared type.</summary>
    public static string GetGlobal(GlobalVariables globals, string name) =>
        globals.TypeOf(name)?.ToLowerInvariant() switch
        {
            "boolean" => $"{name} = {globals.GetBoolean(name)}",
            "number" => $"{name} = {globals.GetNumber(name)}",
            "string" => name + " = \"" + globals.GetString(name) + "\"",
            _ => name + " isn't declared in globalcat.2da"
        };

    /// <summary>
    /// Locks or unlocks <paramref name="obj"/> when it is a door or a placeable;
    /// anything else is left alone.
    /// </summary>
    public static void SetLocked(GameObject obj, bool locked)
    {
        switch (obj)
        {
            case DoorObject door: door.Locked = locked; break;
            case PlaceableObject placeable: placeable.Locked = locked; break;
        }
    }

    /// <summary>
    /// Opens or closes a door or container exactly, whatever its lock says — the
    /// debug command's bypass of key and lockpick, so a scene can be staged
    /// wherever the lock is. Not on a door already blown open: that one's state
    /// is the engine's record of the blast, and restaging it through the setter
    /// wouldn't be an open door.
    /// </summary>
    public static void SetOpen(GameWorld world, GameObject obj, bool open)
    {
        switch (obj)
        {
            case DoorObject door when !door.IsDestroyedState:
                // Opening keeps any open state above zero and uses 1 only when the door is closed;
                // closing always sets 0.
                door.SetAtOnce(open ? Math.Max(1, door.OpenState) : 0);
                break;
            case PlaceableObject placeable:
                placeable.IsOpen = open;
                break;
        }
    }

    /// <summary>
    /// Makes a companion available in a roster slot, spawns them at the leader
    /// and adds them to the party.
    /// </summary>
    public static string AddParty(GameWorld world, int slot, string template)
    {
        // The NPC is made available before the party check, so that step happens even when the
        // slot is already in the party.
        world.MakeNpcAvailable(slot, template);
        if (world.PartyCreature(slot) != null)
        {
            return $"slot {slot} is already in the party";
        }
        if (world.Leader is not { } anchor || world.SpawnAvailableNpc(slot, anchor.Position, anchor.Facing) is not { } member)
        {
            return "can't spawn '" + template + "'";
        }
        world.PlaceNewMember(member, anchor, null);
        if (!world.AddPartyMember(slot, member))
        {
            // The spawned creature is destroyed when the add fails, so no extra copy stays in the
            // area.
            world.Destroy(member);
            return "the party is full";
        }
        return $"{member.Name} joined in slot {slot}";
    }

    /// <summary>
    /// The grenade templates the console hands out.
    /// </summary>
    public static readonly string[] GrenadeTemplates =
    {
        "g_w_fraggren01", "g_w_stungren01", "g_w_thermldet01", "g_w_poisngren01",
        "g_w_sonicgren01", "g_w_adhsvgren001", "g_w_cryobgren001", "g_w_firegren001",
        "g_w_iongren01",
    };
}
