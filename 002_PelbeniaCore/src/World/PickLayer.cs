namespace Pelbenia.Core.World;

/// <summary>
/// The layers the click-priority sweep walks, front to back.  g_nInputPriorityStart is 1 and the loop is
/// for (i = __PRIORITY_LAYER_START + 1; i < __PRIORITY_LAYER_END; i++), so layer 0 is never offered
/// (CNWGUINWSGuiManager::IsInPriorityLayer).  None is the sweep having worked the
/// ray layer all the way down, and on a click with no priority layer raised it is the whole story.
/// </summary>
public enum PickLayer
{
    /// <summary>
    /// None is zero and is never a raised layer, since the sweep starts at 1; the order front to
    /// back follows the numbers.
    /// </summary>
    None = 0,
    NamePanel = 1,
    ActionBox = 2,
    Ray = 3,
    Fallback = 4,
}
