using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// An area's ambient sound point. The instance half: its template (.uts) holds the clips and the
/// defaults, and the state the scripts change — active, volume, pitch — lives here, per area.
/// </summary>
public sealed class SoundObject : GameObject
{
    public SoundObject(uint id, string tag) : base(id, ObjectKind.Sound, tag) { }

    public SoundTemplate Template { get; init; } = null!;

    /// <summary>The object's own active flag — the one a script sets.</summary>
    public bool Active { get; set; }

    /// <summary>Current volume, 0-127. Template's until a SoundObjectSetVolume call.</summary>
    public int Volume { get; set; }

    /// <summary>> 0: a SoundObjectFadeAndStop is pending — reaches silence in this long, then stops.</summary>
    public float FadeSeconds { get; set; }

    /// <summary>How many times SoundObjectPlay has started this object.</summary>
    public int Restarts { get; set; }

    /// <summary>Current pitch variance, 0 = none.</summary>
    public float PitchVariance { get; set; }

    /// <summary>How many pitch writes changed a value; writes of the value already held are not
    /// counted.</summary>
    public int PitchChanges { get; set; }

    /// <summary>Whether the last counted pitch write was the fixed variance (else the pitch
    /// variance).</summary>
    public bool LastPitchChangeFixed { get; set; }

    /// <summary>The fixed variance. Starts at the template's value and is replaced by script
    /// calls.</summary>
    public float FixedVariance { get; set; } = 1f;
}

/// <summary>
/// The script actions for sound objects: play, stop, fade and stop, volume (clamped to 0-127),
/// position, and the two pitch variances; and those for the area's music and ambient bed.
/// </summary>
public static class SoundObjectFunctions
{
    public static EngineFunctionRegistry RegisterSoundObjects(this EngineFunctionRegistry r, GameWorld w)
    {
        SoundObject? Get(EngineCall c) => w.Get<SoundObject>(c.GetObject(0));
        EngineResult Change(EngineCall c, Action<SoundObject> change)
        {
            // A call whose object is missing, or is not a sound object, does nothing and raises no
            // change event.
            if (Get(c) is { } s) { change(s); w.RaiseSoundObjectChanged(s); }
            return EngineResult.Void;
        }
        // Play clears any pending fade, so a fade started earlier does not stop the restarted
        // sound.
        r.Register("SoundObjectPlay", c => Change(c, s => { s.Active = true; s.FadeSeconds = 0; s.Restarts++; }));
        r.Register("SoundObjectStop", c => Change(c, s => { s.Active = false; s.FadeSeconds = 0; }));
        // A negative fade time becomes 0. That reads as no fade pending, so the sound stops at
        // once.
        r.Register("SoundObjectFadeAndStop", c => Change(c, s => { s.Active = false; s.FadeSeconds = Math.Max(0, c.GetFloat(1)); }));
        // The volume is clamped rather than rejected. For example, 200 is stored as 127 and -5 as
        // 0.
        r.Register("SoundObjectSetVolume", c => Change(c, s => s.Volume = Math.Clamp(c.GetInt(1), 0, 127)));
        r.Register("SoundObjectSetPosition", c => Change(c, s => s.Position = c.GetVector(1)));
        // A missing object reads as volume 0, the same as a silent sound.
        r.Register("SoundObjectGetVolume", c => EngineResult.Of(Get(c)?.Volume ?? 0));
        // Pitch setters: a write only counts, and only notifies, when it changed the value.
        EngineResult Pitch(EngineCall c, bool isFixed)
        {
            if (Get(c) is not { } s) return EngineResult.Void;
            float v = c.GetFloat(1);
            // The comparison is exact float equality. Writing the value already held changes
            // neither PitchChanges nor LastPitchChangeFixed and raises no event.
            if (v == (isFixed ? s.FixedVariance : s.PitchVariance)) return EngineResult.Void;
            if (isFixed) s.FixedVariance = v;
            else s.PitchVariance = v;
            s.LastPitchChangeFixed = isFixed;
            s.PitchChanges++;
            w.RaiseSoundObjectChanged(s);
            return EngineResult.Void;
        }
        r.Register("SoundObjectSetPitchVariance", c => Pitch(c, false));
        r.Register("SoundObjectSetFixedVariance", c => Pitch(c, true));
        r.Register("SoundObjectGetPitchVariance", c => EngineResult.Of(Get(c)?.PitchVariance ?? 0));
        r.Register("SoundObjectGetFixedVariance", c => EngineResult.Of(Get(c)?.FixedVariance ?? 0));
        // The area's music and ambient bed: argument 0 is the area, and the current area's AreaMusic
        // answers whatever area is given; with no area loaded a call does nothing.
        EngineResult Music(Action<Audio.AreaMusic> change) { if (w.Music is { } m) change(m); return EngineResult.Void; }
        r.Register("MusicBackgroundPlay", _ => Music(m => m.BackgroundPlay()));
        r.Register("MusicBackgroundStop", _ => Music(m => m.BackgroundStop()));
        r.Register("MusicBackgroundChangeDay", c => Music(m => m.BackgroundChangeDay(c.GetInt(1))));
        r.Register("MusicBackgroundChangeNight", c => Music(m => m.BackgroundChangeNight(c.GetInt(1))));
        r.Register("MusicBattlePlay", _ => Music(m => m.BattlePlay()));
        r.Register("MusicBattleStop", _ => Music(m => m.BattleStop()));
        r.Register("MusicBattleChange", c => Music(m => m.BattleChange(c.GetInt(1))));
        r.Register("AmbientSoundPlay", _ => Music(m => m.AmbientPlay()));
        r.Register("AmbientSoundStop", _ => Music(m => m.AmbientStop()));
        r.Register("AmbientSoundChangeDay", c => Music(m => m.AmbientChangeDay(c.GetInt(1))));
        r.Register("AmbientSoundChangeNight", c => Music(m => m.AmbientChangeNight(c.GetInt(1))));
        r.Register("AmbientSoundSetDayVolume", c => Music(m => m.AmbientSetDayVolume(c.GetInt(1))));
        r.Register("AmbientSoundSetNightVolume", c => Music(m => m.AmbientSetNightVolume(c.GetInt(1))));
        // The controller's vibration: 1 when queued or stopped, 0 otherwise or with no rumble.
        r.Register("PlayRumblePattern", c => EngineResult.Of(w.Rumble?.Queue(c.GetInt(0)) ?? 0));
        r.Register("StopRumblePattern", c => EngineResult.Of(w.Rumble?.Stop(c.GetInt(0)) ?? 0));
        return r;
    }
}

/// <summary>
/// Builds a sound object from an area's GIT entry and its .uts template: the instance starts
/// with the template's active flag, volume and pitch values.
/// </summary>
internal static class AreaPopulatorSounds
{
    internal static SoundObject Create(GameWorld world, Game.GitObject instance, GffStruct uts)
    {
        SoundTemplate template = SoundTemplate.Read(uts);
        // The tag comes from the template struct, not from the GIT entry. A template with no tag
        // gives an empty one.
        return world.Add<SoundObject>(id => new SoundObject(id, uts.GetString("Tag", ""))
        {
            TemplateResRef = instance.TemplateResRef,
            Template = template,
            Active = template.Active,
            Volume = template.Volume,
            PitchVariance = template.PitchVariation,
            FixedVariance = template.FixedVariance,
        });
    }
}
