namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// Which board button the cursor rests on.  A stale pick after the screen flips reads None: DoControls' row
/// generator no longer has a matching payload and g_eControlMode has swapped.
/// </summary>
public enum PazaakButton
{
    /// <summary>
    /// None is zero, also read for a stale pick.
    /// </summary>
    None,
    EndTurn,
    Stand,
}
