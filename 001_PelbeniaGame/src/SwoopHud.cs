using System;
using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game;

/// <summary>
/// The swoop race's cockpit drawn flat over the race's view: the three order lights, the race clock from the
/// camera model's digit asks, the gear, and the speed gauge's needle. It reads a <see cref="RaceHud"/> it owns
/// and redraws only when the display changed. The GUI resources' art and data are handed in by the caller; the
/// flat drawing takes its face and colours from the interface style.
/// </summary>
public partial class SwoopHud : Control
{
    private const float LightRadius = 14f;
    private const float GaugeRadius = 70f;
    /// <summary>How far the needle moves toward the speed's fraction in a second, as a share of the gap.</summary>
    private const float NeedleRate = 8f;

    private static readonly Color[] LightColors = [new(1f, 0.2f, 0.15f), new(1f, 0.85f, 0.2f), new(0.3f, 1f, 0.35f)];

    private RaceHud _race = null!;
    private float _needle;
    private int _drawnVersion = -1;
    private float _drawnNeedle = -1f;
    private float _drawnLights = -1f;

    public static SwoopHud Create(RaceHud race, Func<string, Texture2D?> texture, GameData data)
    {
        var hud = new SwoopHud { Name = "SwoopHud", MouseFilter = MouseFilterEnum.Ignore, _race = race };
        hud.SetAnchorsPreset(LayoutPreset.FullRect);
        return hud;
    }

    /// <summary>Moves the needle toward the speed (held while paused) and redraws when anything shown changed.</summary>
    public void UpdateView(float delta, bool paused)
    {
        if (!paused) _needle += (_race.SpeedFraction - _needle) * Math.Min(1f, delta * NeedleRate);
        float lights = 0f;
        for (int i = 0; i < 3; i++) { var (shown, lit, glow) = _race.Light(i); lights += shown + lit + glow; }
        if (_race.Version == _drawnVersion && MathF.Abs(_needle - _drawnNeedle) < 0.001f && lights == _drawnLights) return;
        _drawnVersion = _race.Version;
        _drawnNeedle = _needle;
        _drawnLights = lights;
        QueueRedraw();
    }

    /// <summary>The clock as the digit places read: m m : s s . h h.</summary>
    private string Clock() => string.Create(CultureInfo.InvariantCulture,
        $"{_race.Digit(0)}{_race.Digit(1)}:{_race.Digit(2)}{_race.Digit(3)}.{_race.Digit(4)}{_race.Digit(5)}");

    public override void _Draw()
    {
        Vector2 size = Size;
        Font font = UiStyle.Font(UiFontRole.Race);
        Color text = UiStyle.Color(UiColorRole.TitleText);

        // The order lights across the top centre, only while the camera carries them.
        if (_race.HasLights)
        {
            for (int i = 0; i < 3; i++)
            {
                var (shown, lit, glow) = _race.Light(i);
                if (shown <= 0f) continue;
                var at = new Vector2(size.X / 2f + (i - 1) * LightRadius * 3f, LightRadius * 3f);
                Color c = LightColors[i];
                if (glow > 0f) DrawCircle(at, LightRadius * 1.6f, new Color(c, glow * 0.35f));
                DrawCircle(at, LightRadius, new Color(c.Darkened(0.7f).Lerp(c, lit), shown));
            }
        }

        // The clock top right, the gear under it.
        DrawString(font, new Vector2(size.X - 220f, 48f), Clock(), HorizontalAlignment.Right, 200f, 32, text);
        if (_race.Gear >= 0)
            DrawString(font, new Vector2(size.X - 220f, 84f), $"G{_race.Gear}", HorizontalAlignment.Right, 200f, 24, text);

        // The gauge bottom right: its scale as an arc, the needle from 225 degrees round to -45.
        var centre = new Vector2(size.X - GaugeRadius - 40f, size.Y - GaugeRadius - 40f);
        float start = Mathf.DegToRad(135f), sweep = Mathf.DegToRad(270f);
        DrawArc(centre, GaugeRadius, start, start + sweep, 48, UiStyle.Color(UiColorRole.FadedBorder), 3f);
        float angle = start + sweep * Math.Clamp(_needle, 0f, 1f);
        DrawLine(centre, centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (GaugeRadius - 8f), UiStyle.Color(UiColorRole.Accent), 3f);
        DrawString(font, centre + new Vector2(-GaugeRadius, GaugeRadius * 0.6f), ((int)_race.Speed).ToString(CultureInfo.InvariantCulture),
            HorizontalAlignment.Center, GaugeRadius * 2f, 20, text);
    }

    /// <summary>The cockpit's state for the console.</summary>
    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"clock={Clock()} gear={_race.Gear} meter={_race.Meter} speed={_race.Speed:0} needle={_needle:0.00} lights={(_race.HasLights ? 1 : 0)} shown={_race.LightsShown:0.00} hits={_race.Hits}");

    public override void _ExitTree()
    {
        // The race HUD listens to the camera model; it goes with the cockpit.
        _race.Dispose();
    }
}
