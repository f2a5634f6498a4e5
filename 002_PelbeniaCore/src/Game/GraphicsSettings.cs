using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Game;

/// <summary>
/// The Graphics options tab's settings, with the saved display mode and its
/// validity gate.
/// </summary>
public sealed class GraphicsSettings(GameOptions o)
{
    public int Brightness { get => o.GetInt(OptionsSchema.Brightness); set => o.Set(OptionsSchema.Brightness, value); }

    /// <summary>The gamma derived from <see cref="Brightness"/>.</summary>
    public float Gamma => BrightnessCurve.Gamma(Brightness);

    public bool Shadows
    {
        get => o.GetBool(OptionsSchema.Shadows);
        set => o.Set(OptionsSchema.Shadows, value);
    }

    public bool SoftShadows
    {
        get => o.GetBool(OptionsSchema.SoftShadows);
        set => o.Set(OptionsSchema.SoftShadows, value);
    }

    /// <summary>The key-level composition (<see cref="ShadowsLevels"/>).</summary>
    public ShadowsLevel ShadowsLevel
    {
        // The style key is only consulted when shadows are on and soft; otherwise the level is Off
        // or Low whatever the style says.
        get => ShadowsLevels.From(Shadows, SoftShadows, (ShadowStyle)o.GetInt(OptionsSchema.ShadowStyle));
        set
        {
            // Off leaves the style key untouched, so a later level change or
            // DropPelbeniaStyleUnlessSoft decides what the style becomes.
            if (value == ShadowsLevel.Off) { Shadows = false; SoftShadows = false; }
            else
            {
                // The style is written before the switches; Shadows is set last so the level is
                // only read as on once style and softness match.
                o.Set(OptionsSchema.ShadowStyle, (int)ShadowsLevels.Style(value));
                SoftShadows = ShadowsLevels.Soft(value);
                Shadows = true;
            }
        }
    }

    /// <summary>Resets the shadow style to Original unless shadows are on and soft.</summary>
    public void DropPelbeniaStyleUnlessSoft()
    {
        // The style is reset only when needed, so no write happens when it is already 0.
        if ((!Shadows || !SoftShadows) && o.GetInt(OptionsSchema.ShadowStyle) != 0)
            o.Set(OptionsSchema.ShadowStyle, 0);
    }

    public bool Grass { get => o.GetBool(OptionsSchema.Grass); set => o.Set(OptionsSchema.Grass, value); }

    public int TextureQuality { get => o.GetInt(OptionsSchema.TextureQuality); set => o.Set(OptionsSchema.TextureQuality, value); }

    /// <summary>The texture quality, with 4 and above mapped to pack 0.</summary>
    public int TexturePack => TextureQuality >= 4 ? 0 : TextureQuality;

    public int AntiAliasing { get => o.GetInt(OptionsSchema.AntiAliasing); set => o.Set(OptionsSchema.AntiAliasing, value); }

    public int Anisotropy { get => o.GetInt(OptionsSchema.Anisotropy); set => o.Set(OptionsSchema.Anisotropy, value); }

    public bool FrameBuffer { get => o.GetBool(OptionsSchema.FrameBuffer); set => o.Set(OptionsSchema.FrameBuffer, value); }

    /// <summary>
    /// SSAO is stored as an int and read as on for any nonzero value, not only 1.
    /// </summary>
    public bool Ssao { get => o.GetInt(OptionsSchema.Ssao) != 0; set => o.Set(OptionsSchema.Ssao, value ? 1 : 0); }

    public bool VSync
    {
        get => o.GetBool(OptionsSchema.VSync);
        set => o.Set(OptionsSchema.VSync, value);
    }

    public SpeedBlurMode ForceSpeed { get => (SpeedBlurMode)o.GetInt(OptionsSchema.ForceSpeed); set => o.Set(OptionsSchema.ForceSpeed, (int)value); }

    /// <summary>Read-only here.</summary>
    public bool FullScreen => o.GetBool(OptionsSchema.FullScreen);

    /// <summary>Read-only here.</summary>
    public bool AllowWindowedMode => o.GetBool(OptionsSchema.AllowWindowedMode);

    /// <summary>Full screen when the option says so, or when neither the caller nor the allow-windowed option asks for a window.</summary>
    public bool StartsFullScreen(bool windowedByDefault) =>
        FullScreen || (!windowedByDefault && !AllowWindowedMode);

    /// <summary>Read-only here.</summary>
    public bool EnableHardwareMouse => o.GetBool(OptionsSchema.EnableHardwareMouse);

    /// <summary>
    /// The saved display mode, falling back to 800x600 at 60 Hz when no
    /// width is saved, to 800x600 for a size outside <see cref="Resolutions"/>
    /// and to 60 Hz for a refresh rate below 60, or above 85 unless high
    /// monitor frequencies are allowed.
    /// </summary>
    public (int Width, int Height, int RefreshRate) DisplayMode
    {
        get
        {
            // A missing width key alone causes the full fallback; a saved width with no height
            // still goes through the size check.
            if (o.Ini.Get(OptionsSchema.Width.Section, OptionsSchema.Width.Key) is null)
                return (800, 600, 60);

            (int Width, int Height) size = (o.GetInt(OptionsSchema.Width), o.GetInt(OptionsSchema.Height));
            // Only the exact pairs in Resolutions pass, so 1024x600 falls back to 800x600.
            if (!Resolutions.Contains(size))
                size = (800, 600);

            int frequency = o.GetInt(OptionsSchema.RefreshRate);
            // && binds tighter than ||, so a rate below 60 is always replaced, while above 85 is
            // replaced only when high frequencies are not allowed. For example, 100 Hz stays only
            // with that option on.
            if (frequency < 60 || frequency > 85
                && !o.GetBool(OptionsSchema.AllowHighMonitorFrequency))
                frequency = 60;

            return (size.Width, size.Height, frequency);
        }
    }

    /// <summary>Toggles shadows; turning them off also drops soft shadows.</summary>
    public void ToggleShadows()
    {
        Shadows = !Shadows;
        if (!Shadows)
            SoftShadows = false;
        // Turning shadows on leaves SoftShadows as stored, so the Pelbenia style survives only if
        // soft shadows were already on.
        DropPelbeniaStyleUnlessSoft();
    }

    /// <summary>Soft shadows demand the master switch.</summary>
    public void EnforceShadowRule()
    {
        // Soft shadows are never turned off here; the rule is kept by turning the master switch
        // on.
        if (SoftShadows)
            Shadows = true;
    }

    /// <summary>
    /// Restores the graphics defaults: brightness 57, shadows, grass and SSAO
    /// on, and the remaining effect keys and shadow style at their defaults.
    /// </summary>
    public void SetGraphicsDefaults()
    {
        // Brightness 57 is a literal and does not follow the schema default.
        Brightness = 57;
        Shadows = true;
        Grass = true;
        ForceSpeed = (SpeedBlurMode)(int)o.DefaultOf(OptionsSchema.ForceSpeed);
        Ssao = true;
        o.Set(OptionsSchema.AdditionalLighting, (int)o.DefaultOf(OptionsSchema.AdditionalLighting));
        o.Set(OptionsSchema.Water, (int)o.DefaultOf(OptionsSchema.Water));
        o.Set(OptionsSchema.Weather, (int)o.DefaultOf(OptionsSchema.Weather));
        o.Set(OptionsSchema.FireEffects, (int)o.DefaultOf(OptionsSchema.FireEffects));
        o.Set(OptionsSchema.Haze, (int)o.DefaultOf(OptionsSchema.Haze));
        o.Set(OptionsSchema.ShadowStyle, (int)o.DefaultOf(OptionsSchema.ShadowStyle));
    }

    /// <summary>Writes the window size and full-screen flag at once, and allows windowed mode when not full screen; false if any write failed.</summary>
    public bool WriteWindowMode(int width, int height, bool fullScreen)
    {
        bool saved = true;
        // Every write runs even after a failure, since &= does not short-circuit, so the remaining
        // keys are still attempted.
        saved &= o.WriteNow(OptionsSchema.Width, width);
        saved &= o.WriteNow(OptionsSchema.Height, height);
        saved &= o.WriteNow(OptionsSchema.FullScreen, fullScreen ? 1 : 0);
        // AllowWindowedMode is never cleared here when full screen is chosen.
        if (!fullScreen)
            saved &= o.WriteNow(OptionsSchema.AllowWindowedMode, 1d);
        return saved;
    }

    /// <summary>The saved window size, or null when no width is saved.</summary>
    public (int Width, int Height)? WindowSize => o.Ini.Get(OptionsSchema.Width.Section, OptionsSchema.Width.Key) is not null
        ? (o.GetInt(OptionsSchema.Width), o.GetInt(OptionsSchema.Height)) : null;

    /// <summary>Writes the display mode at once; false if any write failed.</summary>
    public bool WriteDisplayMode(int width, int height, int refreshRate)
    {
        bool saved = true;
        saved &= o.WriteNow(OptionsSchema.Width, width);
        saved &= o.WriteNow(OptionsSchema.Height, height);
        saved &= o.WriteNow(OptionsSchema.RefreshRate, refreshRate);
        return saved;
    }

    /// <summary>
    /// The order of this list is not used by DisplayMode, which only checks membership.
    /// </summary>
    public static readonly IReadOnlyList<(int Width, int Height)> Resolutions =
    [
        (800, 600), (1024, 768), (1280, 960), (1280, 1024), (1600, 1200),
    ];
}
