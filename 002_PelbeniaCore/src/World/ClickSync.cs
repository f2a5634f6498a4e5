namespace Pelbenia.Core.World;

/// <summary>
/// The pure decisions behind mouse clicking and the two-button mouse-look switch
/// (<c>BWDGUI.c</c>). <see cref="PelbeniaHost"/> does the live reads; these only see
/// the values, so the closed and open branches can be traced without a host.
/// </summary>
public static class MouseControls
{
    /// <summary>
    /// Whether the mouse is in look mode (<c>BWDGUI.c</c>
    /// <c>BWDGUI_Mouse_Set_Looking_State</c>): mouse-look only holds while the option
    /// is on and the user is <em>not</em> holding left-lookabout; toggling the option
    /// flips it.
    /// </summary>
    public static bool MouseLook(bool lookAbout, bool mouseLookOption) =>
        lookAbout != mouseLookOption;

    /// <summary>
    /// The forward axis while mouse-look steers (<c>BWDGUI.c</c>
    /// <c>BWDGUI_Mouse_Set_Looking_State</c>): left-lookabout + forward clamps to one,
    /// so a held left button drives the craft forward as it turns.
    /// </summary>
    public static float ForwardAxis(float forward, bool mouseLook, bool leftHeld) =>
        mouseLook && leftHeld && forward >= 0f ? 1f : forward;

    /// <summary>
    /// A button release (<c>BWDGUI.c</c> <c>BWDGUI_Handle_Mouse_Button_Up</c>): hovering
    /// the thing the button was pressed on acts on it; hovering anything else only
    /// targets it; hovering nothing keeps the current target.
    /// <para>
    /// <paramref name="hovered"/> is what is under the pointer now, and
    /// <paramref name="targetAtPress"/> what was under it when the button went down;
    /// <paramref name="target"/> is the current button target. (Still named
    /// <c>look_about_id</c> in the original.)
    /// </para>
    /// </summary>
    public static ClickResult<T> Release<T>(T? hovered, T? target, T? targetAtPress)
        where T : class
    {
        // Nothing under the pointer: the target stays as it was and nothing acts, whatever was
        // pressed.
        if (hovered == null)
        {
            return new ClickResult<T>(target, false);
        }

        // Acting needs all three to be the same object by reference: a press on one thing and a
        // release over another only retargets.
        if (ReferenceEquals(hovered, target) && ReferenceEquals(targetAtPress, target))
        {
            return new ClickResult<T>(target, true);
        }

        // Hovering something else, or releasing over the target after pressing elsewhere, moves
        // the target to the hovered thing without acting.
        return new ClickResult<T>(hovered, false);
    }
}

/// <summary>
/// The outcome of a button release: which thing was targeted, and whether the click
/// acted on it (see <see cref="MouseControls.Release{T}"/>).
/// </summary>
public readonly record struct ClickResult<T>(T? Target, bool Act) where T : class;
