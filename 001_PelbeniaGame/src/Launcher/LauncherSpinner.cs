using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// A slow ring that stands in for an indeterminate amount of work.
/// <para>
/// Everything that can show a number shows one — <see cref="ProgressBar"/>, <c>%</c> on a button,
/// a pip count — except the jobs with no knowable count: downloading a mod build, detecting the
/// game's install, waiting on a process. All of those sit on the panel's single status line as a
/// word that stops moving, which reads as an answer rather than as "still going".
/// <para>
/// The colour is <see cref="LauncherTheme.Accent"/>, the one thing on screen that means "in
/// motion".
/// </para>
/// </para>
/// </summary>
public partial class LauncherSpinner : Control
{
    const float Radius = 22f;
    const float Width = 4f;
    const float Speed = 1.1f;

    float _angle;

    public LauncherSpinner()
    {
        CustomMinimumSize = new Vector2(52f, 52f);
        MouseFilter = MouseFilterEnum.Ignore;   // it must never sit on top of the button it is replacing
    }

    /// <summary>
    /// Runs every frame while the control exists; an invisible spinner skips both the angle step
    /// and the redraw, so a hidden ring costs nothing and resumes where it stopped.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        // Speed is in turns per second: at 1.1 and 60 fps each frame adds about 0.115 rad. The
        // modulo keeps the angle inside one turn so it never grows without bound.
        _angle = (_angle + (float)delta * Speed * Mathf.Tau) % Mathf.Tau;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var centre = Size / 2f;
        // The faint full circle is the track; the amber arc drawn after it covers 28% of a turn
        // (about 101 degrees) and is the only part that moves.
        DrawArc(centre, Radius, 0f, Mathf.Tau, 48, new Color(1f, 1f, 1f, 0.10f), Width, true);
        DrawArc(centre, Radius, _angle, _angle + Mathf.Tau * 0.28f, 24, LauncherTheme.Accent, Width, true);
    }
}
