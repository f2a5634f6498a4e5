using System;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>"Saving" in the corner of the screen. A control fixed in the chrome, never in a
/// window: a window only exists <em>while open</em>.</summary>
public static class SaveIndicator
{
    /// <summary>Shown for at least this long — otherwise a quick save becomes an invisible blink.</summary>
    public const double MinShownSeconds = 1.0;
    public const double FadeSeconds = 0.2;

    /// <summary>
    /// A value of -1 means hidden, with no fade running.
    /// </summary>
    static double _shownAt = -1;
    static bool _busy;
    static double _endedAt;

    /// <summary>The clock, in seconds. Tests swap it.</summary>
    public static Func<double> Clock { get; set; } = () => Godot.Time.GetTicksMsec() / 1000.0;

    public static void Begin()
    {
        double now = Clock();
        // While the indicator is still visible, the original start time is kept, so a new save
        // does not restart the fade-in.
        if (Alpha(now) <= 0) _shownAt = now; // nothing is in view: it appears now
        _busy = true;
    }

    public static void End()
    {
        _busy = false;
        _endedAt = Clock();
    }

    /// <summary>0 to 1 for <paramref name="now"/>. Resets after the fade-out and marks that it stopped showing.</summary>
    public static float Alpha(double now)
    {
        if (_shownAt < 0) return 0;
        double fadeIn = Math.Clamp((now - _shownAt) / FadeSeconds, 0, 1);
        if (_busy) return (float)fadeIn;
        // If it is shown at 10 s and End comes at 10.3 s, it stays until 11 s and is fully faded
        // out at 11.2 s.
        double offAt = Math.Max(_endedAt, _shownAt + MinShownSeconds);
        if (now < offAt) return (float)fadeIn;
        double fadeOut = 1 - (now - offAt) / FadeSeconds;
        // Alpha changes state here: once the fade-out completes it resets to hidden, so the next
        // Begin fades in from zero.
        if (fadeOut <= 0) { _shownAt = -1; return 0; }
        return (float)Math.Min(fadeIn, fadeOut);
    }

    public static bool Shown => Alpha(Clock()) > 0;
}

/// <summary>
/// The autosave indicator: "Saving" with a spinning arc — indeterminate, because only the save
/// knows when it ends, and it sends no progress at all (a race on the synchronous connection).
/// Fixed over the whole screen; its visibility comes from <see cref="SaveIndicator"/>.
/// Below <em>any</em> notice — it is the least useful thing on the screen.
/// </summary>
[Tool]
public partial class UiSaveSpinner : UiControl
{
    public const float Icon = 22f;
    public const float TextSize = 18f;
    public const float Gap = 8f;

    public static string Label => GameStrings.Get(new GameStrRef(LoadScreen.SavingStrRef, "Saving"));

    public static Vector2 ReferenceSize => new(100, Icon);

    public UiSaveSpinner()
    {
        // Always keeps the arc spinning while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        CustomMinimumSize = ReferenceSize;
    }

    float _alpha;

    public override void _Process(double delta)
    {
        float a = SaveIndicator.Alpha(SaveIndicator.Clock());
        // Once alpha reaches zero it is stored and one last redraw clears the drawing; after that,
        // frames are skipped.
        if (a <= 0 && _alpha <= 0) return;
        _alpha = a;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_alpha <= 0 || Engine.IsEditorHint()) return;
        var d = UiDraw.Begin(this);
        var text = Label;
        float w = d.Px(Size.X), h = d.Px(Size.Y);
        float icon = d.Px(Icon);
        float radius = icon / 2 - d.Px(2f);
        var center = new Vector2(w - icon / 2, h / 2);
        int stroke = Math.Max(2, d.Stroke(3f));
        // The arc makes 1.2 turns per second, and the modulo keeps the angle within 0..2π.
        float spin = (float)(SaveIndicator.Clock() * Math.PI * 2 * 1.2 % (Math.PI * 2));
        var track = UiStyle.Color(UiColorRole.Accent);
        track.A = _alpha;
        var arc = track;
        // The full ring is drawn at a quarter of the current alpha, under the moving segment.
        arc.A = _alpha * 0.25f;
        DrawArc(center, radius, 0, Mathf.Tau, 32, arc, stroke, true);
        DrawArc(center, radius, spin, spin + Mathf.Pi * 0.6f, 16, track, stroke, true);
        // The label is right-aligned and ends 8 px before the icon.
        var labelRect = new Rect2(0, 0, w - icon - d.Px(8f), h);
        d.Text(labelRect, text, UiFonts.Body, d.FontPx(TextSize), track,
            HorizontalAlignment.Right);
    }
}
