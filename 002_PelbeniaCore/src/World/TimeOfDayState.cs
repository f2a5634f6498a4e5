namespace Pelbenia.Core.World;

/// <summary>
/// The four states Object::UpdateFromTime settles into on the dt the step carries a model past one of its
/// thresholds.
/// <para>
/// None is the render flag being clear: CNWSObject::CanUpdateLighting refuses an object off every player's
/// m_bActivateTimeLight list (an area object is a switch led only where someone stands), and the fixture refreshes
/// at daytime, where UpdateFadeInPause returns 0 and the flag strips instead of fading.  An observer that records a
/// state per fixture per tick would read Day over the whole frozen door, so the value has to say the step refused
/// it.
/// </para>
/// </summary>
public enum TimeOfDayState
{
    /// <summary>
    /// None is zero, so an object whose step was refused reads None instead of Day.
    /// </summary>
    None,
    Day,
    Night,
    Dawn,
    Dusk,
}
