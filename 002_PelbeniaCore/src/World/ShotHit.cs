namespace Pelbenia.Core.World;

/// <summary>
/// What the priority trace decided about the last bolt, for the one who-shot-whom sighting the live game refreshes
/// off the movers.  The distinction matters only past the first mover: a TestGuiObjectPressed miss skips the next
/// still-overlapping room and lands the bolt on the wall behind it, sighting nobody, where the game sights the lit
/// model.
/// </summary>
public enum ShotHit
{
    /// <summary>
    /// None is zero: no trace result, so no sighting.
    /// </summary>
    None,

    /// <summary>The cursor was over an enabled room: that room shot the bolt, whatever lay nearer.</summary>
    Room,
    /// <summary>
    /// Model is the lit model taking the bolt when no enabled room was under the cursor.
    /// </summary>
    Model,
}
