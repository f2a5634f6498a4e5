using System;

namespace Pelbenia.Core.Game;

/// <summary>An RGB color with 0..1 components.</summary>
public readonly record struct RgbColor(float R, float G, float B);

/// <summary>The message line of the party HUD: the shown strref, its color and its show timer.</summary>
public sealed class HudMessageLine
{
    public const int PathFailedStrRef = 47859;
    public const int TimedGreenStrRef = 42478;
    public const int MovingStrRef = 42476;
    public const int BlueStrRef = 42477;
    public const int DebilitatedStrRef = 47915;
    /// <summary>K1 dialog.tlk 48208; TSL dialog.tlk 111303.</summary>
    public const int K1EngagedStrRef = 48208;
    public const int TslEngagedStrRef = 111303;
    public const int SharedEngagedStrRef = 42475;

    public const string DisengageToken = "<bbutton>";
    public const float TimedSeconds = 2.5f;

    public static readonly RgbColor Magenta = new(0.95f, 0f, 0.85f);
    public static readonly RgbColor Green = new(0.28f, 0.92f, 0.11f);
    public static readonly RgbColor Orange = new(0.98f, 0.45f, 0f);
    public static readonly RgbColor DarkRed = new(0.74f, 0.11f, 0f);
    public static readonly RgbColor GuiBlue = new(0f, 0.659f, 0.98f);
    /// <summary>TSL entry color.</summary>
    public static readonly RgbColor TslColor = new(0.7f, 0.7f, 0.6f);

    /// <summary>The engaged line's strref for <paramref name="game"/>: TSL has its own, every other
    /// install kind uses K1's.</summary>
    public static int EngagedStrRefFor(GameKind game) => game == GameKind.TSL ? TslEngagedStrRef : K1EngagedStrRef;

    public HudMessageLine(GameKind game = GameKind.K1)
    {
        Game = game;
        EngagedStrRef = EngagedStrRefFor(game);
        // The TSL colour applies from construction on, even before any Set call.
        if (game == GameKind.TSL)
            Color = TslColor;
    }

    public GameKind Game { get; }
    public int EngagedStrRef { get; }
    public int StrRef { get; private set; }
    public RgbColor Color { get; private set; } = GuiBlue;
    /// <summary>Seconds a timed line still shows; <c>-1</c> when the line is not timed.</summary>
    public float Timer { get; private set; } = -1f;

    public bool Timed => Timer >= 0f;

    /// <summary>Timed lines fade out over the last half of their show time; other lines stay at 1.</summary>
    public float Alpha => Timer < 0f ? 1f : MathF.Min(1f, 2f * Timer / TimedSeconds);

    /// <summary>Shows a strref: refused while a timed line runs, and for auto-pauses the moving, blue
    /// and path-failed lines are skipped.</summary>
    public bool Set(int strRef, bool autoPaused = false)
    {
        // A running timed line blocks every other line until it expires or Timer is reset to -1.
        if (Timed)
            return false;
        if (autoPaused && (strRef is MovingStrRef or BlueStrRef or PathFailedStrRef))
            return false;
        // Any strref not listed here becomes a timed blue line that lasts TimedSeconds.
        var (color, timed) = strRef switch
        {
            PathFailedStrRef => (Magenta, true),
            TimedGreenStrRef => (Green, true),
            MovingStrRef => (Green, false),
            BlueStrRef => (GuiBlue, false),
            DebilitatedStrRef => (Orange, false),
            _ when strRef == EngagedStrRef => (DarkRed, false),
            _ => (GuiBlue, true),
        };
        StrRef = strRef;
        // TSL always uses its own entry color.
        Color = Game == GameKind.TSL ? TslColor : color;
        Timer = timed ? TimedSeconds : -1f;
        return true;
    }

    public void Tick(float dt)
    {
        if (Timer < 0f)
            return;
        Timer -= dt;
        // Clamping to -1 rather than leaving a small negative value ends the line, so Timed turns
        // false and Alpha returns to 1.
        if (Timer <= 0f)
            Timer = -1f;
    }

    /// <summary>Panel hide: clears a pending timed line.</summary>
    public void PanelHidden() => Timer = -1f;

    /// <summary>Panel show: restores the engaged line.</summary>
    public void PanelShown() => Set(EngagedStrRef);

    /// <summary>Un-pause: overrides any timed line with the engaged line.</summary>
    public void Engage()
    {
        // The timer is cleared first, or Set would refuse while a timed line is pending.
        Timer = -1f;
        Set(EngagedStrRef);
    }

    /// <summary>The party pass: a debilitated leader shows the debilitated line (re-set every pass);
    /// once nobody is debilitated the line reverts to engaged whenever it is not a pending timer.</summary>
    public void UpdateParty(bool leaderDebilitated, bool anyDebilitated)
    {
        // This runs on every pass, so the debilitated line reappears unless a timed line is
        // pending.
        if (leaderDebilitated)
            Set(DebilitatedStrRef);
        // A pending timed line is left to finish; the reversion to engaged only happens on a later
        // pass.
        if (!anyDebilitated && StrRef == DebilitatedStrRef && !Timed)
            Set(EngagedStrRef);
    }
}
