using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
namespace Pelbenia.Core.World;

/// <summary>Represents a location where a creature can stand. Used internally
/// for functions such as GetLocation and ActionJumpToLocation</summary>
/// <remarks>Saving a location copies all its values, so changing a 
/// creature's status with those functions will not retroactively change the 
/// location created prior. Unlike objects, locations are created like values,
/// like integer and string literals, and remain absolute.</remarks>
public sealed record ScriptLocation(System.Numerics.Vector3 Position, float Facing, uint Area)
{
    /// <summary>The saved game data this location was loaded from, if any.</summary>
    /// <remarks>Not part of equality.</remarks>
    public GffStruct? Saved { get; init; }

    /// <summary>
    /// Saved is left out so that a location loaded from a save equals one built from the same
    /// values. Facing uses Equals, so two NaN facings still compare equal.
    /// </summary>
    public bool Equals(ScriptLocation? other)
    {
        return other is not null && Position == other.Position && Facing.Equals(other.Facing) && Area == other.Area;
    }

    /// <summary>
    /// Must hash exactly the fields Equals compares, or equal locations would land in different
    /// hash buckets.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Position, Facing, Area);
    }
}
/// <summary>Represents an attempt to change to another module.</summary>
/// <param name="Module">The module to change to.</param>
/// <param name="Waypoint">The name of the waypoint to spawn in at the new module.</param>
/// <param name="Movies">The movies to play during the change.</param>
public sealed record ModuleChange(string Module, string Waypoint, IReadOnlyList<string> Movies)
{
}
/// <summary>Represents an event as scheduled in the game.</summary>
/// <remarks>Events are identified by their UserDefinedNumber alone; two
/// events with the same number are equal.</remarks>
/// <param name="UserDefinedNumber">The event number the possibly
/// subsequently registered script declares itself as for.
/// </param>
public sealed record ScriptEvent(int UserDefinedNumber)
{
    /// <summary>If this is a freshly loaded save, this contains the data
    /// the queued event was created with.</summary>
    public GffStruct? Saved { get; init; }

    /// <summary>
    /// Only the number counts, so a set or dictionary holds one event per number, and any Saved
    /// data on a duplicate is ignored.
    /// </summary>
    public bool Equals(ScriptEvent? other)
    {
        return other is not null && UserDefinedNumber == other.UserDefinedNumber;
    }

    public override int GetHashCode()
    {
        // The number itself is a valid hash and stays consistent with Equals.
        return UserDefinedNumber;
    }
}
