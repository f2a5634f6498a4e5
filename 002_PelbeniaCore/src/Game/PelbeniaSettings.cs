using Pelbenia.Core.Audio;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>
/// A typed window onto the engine's options. Every accessor reads the engine's <see cref="GameOptions"/>
/// store, so this holds no state of its own.
/// </summary>
public sealed class PelbeniaSettings
{
    private readonly GameOptions _o;
    public PelbeniaSettings(GameOptions o) => _o = o;

    // ── Graphics ────────────────────────────────────────────────────────────────────────────────────
    /// <summary>Post-process anti-aliasing.</summary>
    public bool Smaa { get => _o.GetBool(OptionsSchema.Smaa); set => _o.Set(OptionsSchema.Smaa, value); }
    /// <summary>The frame-rate cap.</summary>
    public int FrameRateLimit => OptionsSchema.FrameRateLimit.ChoiceValues[GetChoice(OptionsSchema.FrameRateLimit)];

    // ── Conversation ────────────────────────────────────────────────────────────────────────────────
    public bool ConversationNarrowText     { get => _o.GetBool(OptionsSchema.ConversationNarrowText);     set => _o.Set(OptionsSchema.ConversationNarrowText, value); }
    public bool SmallerConversationText    { get => _o.GetBool(OptionsSchema.SmallerConversationText);    set => _o.Set(OptionsSchema.SmallerConversationText, value); }
    public bool ModernConversation         { get => _o.GetBool(OptionsSchema.ModernConversation);         set => _o.Set(OptionsSchema.ModernConversation, value); }
    /// <summary>
    /// An enum cast does not check the stored int, so a number that is not a defined
    /// ReplyNumbersMode member comes through as is. The same holds for every enum-typed accessor
    /// here.
    /// </summary>
    public ReplyNumbersMode ConversationChoiceNumbers { get => (ReplyNumbersMode)_o.GetInt(OptionsSchema.ConversationChoiceNumbers); set => _o.Set(OptionsSchema.ConversationChoiceNumbers, (int)value); }
    public bool ThrottleConversationSkip   { get => _o.GetBool(OptionsSchema.ThrottleConversationSkip);   set => _o.Set(OptionsSchema.ThrottleConversationSkip, value); }

    // ── Containers ──────────────────────────────────────────────────────────────────────────────────
    public bool ContainerEmptyMarker { get => _o.GetBool(OptionsSchema.ContainerEmptyMarker); set => _o.Set(OptionsSchema.ContainerEmptyMarker, value); }

    // ── Video ───────────────────────────────────────────────────────────────────────────────────────
    public CanopyGlassMode    CanopyGlass    { get => (CanopyGlassMode)_o.GetInt(OptionsSchema.CanopyGlass);       set => _o.Set(OptionsSchema.CanopyGlass, (int)value); }
    public WaterMode          Water          { get => (WaterMode)_o.GetInt(OptionsSchema.Water);                   set => _o.Set(OptionsSchema.Water, (int)value); }
    public WeatherMode        Weather        { get => (WeatherMode)_o.GetInt(OptionsSchema.Weather);               set => _o.Set(OptionsSchema.Weather, (int)value); }
    public LightsaberBladeMode LightsaberBlades { get => (LightsaberBladeMode)_o.GetInt(OptionsSchema.LightsaberBlades); set => _o.Set(OptionsSchema.LightsaberBlades, (int)value); }
    public FireEffectsMode    FireEffects    { get => (FireEffectsMode)_o.GetInt(OptionsSchema.FireEffects);       set => _o.Set(OptionsSchema.FireEffects, (int)value); }
    public HazeMode           Haze           { get => (HazeMode)_o.GetInt(OptionsSchema.Haze);                     set => _o.Set(OptionsSchema.Haze, (int)value); }
    public bool               HolsterWeapons { get => _o.GetBool(OptionsSchema.HolsterWeapons);                    set => _o.Set(OptionsSchema.HolsterWeapons, value); }
    public bool HideWeaponsWhenSeated { get => _o.GetBool(OptionsSchema.HideWeaponsWhenSeated); set => _o.Set(OptionsSchema.HideWeaponsWhenSeated, value); }
    public bool DatapadsReadOnLoot     { get => _o.GetBool(OptionsSchema.DatapadsReadOnLoot);     set => _o.Set(OptionsSchema.DatapadsReadOnLoot, value); }
    public bool ChooseMedicalTarget    { get => _o.GetBool(OptionsSchema.ChooseMedicalTarget);    set => _o.Set(OptionsSchema.ChooseMedicalTarget, value); }
    public ShadowStyle ShadowStyle { get => (ShadowStyle)_o.GetInt(OptionsSchema.ShadowStyle); set => _o.Set(OptionsSchema.ShadowStyle, (int)value); }
    /// <summary>Grass draw distance — true when the stored value is 1.</summary>
    public bool  GrassDistanceHigh     { get => _o.GetInt(OptionsSchema.GrassDistance) == 1; set => _o.Set(OptionsSchema.GrassDistance, value ? 1 : 0); }
    /// <summary>On whenever the stored value is non-zero; written as 1 or 0.</summary>
    public bool  AdditionalLighting     { get => _o.GetInt(OptionsSchema.AdditionalLighting) != 0; set => _o.Set(OptionsSchema.AdditionalLighting, value ? 1 : 0); }

    public GlyphStyle GlyphStyle { get => (GlyphStyle)_o.GetInt(OptionsSchema.GlyphStyle); set => _o.Set(OptionsSchema.GlyphStyle, (int)value); }

    /// <summary>What the target widget shows.</summary>
    public TargetWidgetMode TargetWidget { get => (TargetWidgetMode)_o.GetInt(OptionsSchema.TargetWidget); set => _o.Set(OptionsSchema.TargetWidget, (int)value); }

    // ── Gameplay ────────────────────────────────────────────────────────────────────────────────────
    public bool ShowFps         { get => _o.GetBool(OptionsSchema.ShowFps);         set => _o.Set(OptionsSchema.ShowFps, value); }
    public InterfaceFont InterfaceFont { get => (InterfaceFont)_o.GetInt(OptionsSchema.InterfaceFont); set => _o.Set(OptionsSchema.InterfaceFont, (int)value); }

    // ── Text encoding ────────────────────────────────────────────────────────────────────────────────
    // The code page of the selected text-encoding choice.
    public int TextCodePage     => OptionsSchema.TextEncoding.ChoiceValues[GetChoice(OptionsSchema.TextEncoding)];

    // ── Language ────────────────────────────────────────────────────────────────────────
    public int InterfaceLanguageChoice => GetChoice(OptionsSchema.InterfaceLanguage);

    // ── Controller ──────────────────────────────────────────────────────────────────────
    public bool PadInvertCameraY        { get => _o.GetBool(OptionsSchema.PadInvertCameraY);        set => _o.Set(OptionsSchema.PadInvertCameraY, value); }
    public bool DisableVerticalCamera   { get => _o.GetBool(OptionsSchema.DisableVerticalCamera);   set => _o.Set(OptionsSchema.DisableVerticalCamera, value); }
    public int  PadCameraSpeedPercent   { get => _o.GetInt(OptionsSchema.PadCameraSpeed);           set => _o.Set(OptionsSchema.PadCameraSpeed, value); }
    public int  PadDeadZonePercent      { get => _o.GetInt(OptionsSchema.PadDeadZone);              set => _o.Set(OptionsSchema.PadDeadZone, value); }
    public bool ControllerVibration     { get => _o.GetBool(OptionsSchema.ControllerVibration);     set => _o.Set(OptionsSchema.ControllerVibration, value); }
    public PadScheme ControllerScheme   { get => (PadScheme)_o.GetInt(OptionsSchema.ControllerScheme); set => _o.Set(OptionsSchema.ControllerScheme, (int)value); }
    public bool ScreenEdgeTurning        { get => _o.GetBool(OptionsSchema.ScreenEdgeTurning);        set => _o.Set(OptionsSchema.ScreenEdgeTurning, value); }
    /// <summary>The soft-target search radius, in metres.</summary>
    public int  TargetRangeMeters       { get => _o.GetInt(OptionsSchema.TargetRange);               set => _o.Set(OptionsSchema.TargetRange, value); }

    // ── Game ────────────────────────────────────────────────────────────────────────────────────
    /// <summary>Which store trades ask for confirmation.</summary>
    public StoreConfirmMode StoreConfirmations { get => (StoreConfirmMode)_o.GetInt(OptionsSchema.StoreConfirmations); set => _o.Set(OptionsSchema.StoreConfirmations, (int)value); }
    /// <summary>Which saves folder the load/save screen uses.</summary>
    public SavesLocation SavesFolder { get => (SavesLocation)_o.GetInt(OptionsSchema.SavesFolder); set => _o.Set(OptionsSchema.SavesFolder, (int)value); }

    // ── Sound ───────────────────────────────────────────────────────────────────────
    public SpeakerSetup SpeakerSetup { get => (SpeakerSetup)_o.GetInt(OptionsSchema.SpeakerSetup); set => _o.Set(OptionsSchema.SpeakerSetup, (int)value); }
    public bool MonoAudio            { get => _o.GetBool(OptionsSchema.MonoAudio);                 set => _o.Set(OptionsSchema.MonoAudio, value); }

    // ── Raw key access ──────────────────────────────────────────────────────────────────────────────
    public bool Get(OptionKey key) => _o.GetBool(key);
    /// <summary>
    /// This writes a bool into any key, even one the typed accessors read as an int.
    /// </summary>
    public void Set(OptionKey key, bool value) => _o.Set(key, value);

    /// <summary>
    /// An enum-valued option as its INDEX into <see cref="OptionKey.ChoiceValues"/>: the stored value is
    /// matched to the nearest choice value. A key without choice values returns the stored value as is.
    /// </summary>
    public int GetChoice(OptionKey key)
    {
        int raw = _o.GetInt(key);
        var values = key.ChoiceValues;
        // A null or empty ChoiceValues list returns the raw stored value, not an index. Callers
        // then get whatever was written.
        if (values is not { Count: > 0 }) return raw;
        // Ties keep the lower index because the comparison is strict. For example, with choice
        // values 30, 60 and 120 and a stored 90, both 60 and 120 are 30 away, so index 1 is
        // returned.
        int nearest = 0;
        for (int i = 1; i < values.Count; i++)
            if (Math.Abs(values[i] - raw) < Math.Abs(values[nearest] - raw)) nearest = i;
        return nearest;
    }

    /// <summary>Steps an enum option to the previous/next choice, wrapping at both ends. The store is
    /// written with the choice's value, or with its index when the key has no choice values.</summary>
    public void StepChoice(OptionKey key, int step)
    {
        // With no Choices list the option is treated as having two choices, 0 and 1.
        int count = key.Choices?.Count ?? 2;
        // Without ChoiceValues this is the raw stored value. The first wrap below brings it into
        // 0..count-1.
        int cur = GetChoice(key);
        // A step of 0 gives left 0, so the loop never runs and the current choice is written back.
        // That snaps the stored value onto the nearest choice value.
        int dir = Math.Sign(step);
        // Skip choices the key doesn't offer.
        for (int left = Math.Abs(step), tried = 0; left > 0 && tried < count * Math.Max(1, left); tried++)
        {
            // Adding count before the second modulo keeps the result in 0..count-1 when stepping
            // down. For example, cur 0, dir -1 and count 3 give (-1 % 3 + 3) % 3 = 2.
            cur = ((cur + dir) % count + count) % count;
            // A key with no Offered filter accepts every choice. A rejected choice is passed over
            // without using up a step, and the try cap in the loop header stops the loop if
            // nothing is offered.
            if (key.Offered?.Invoke(cur) ?? true) left--;
        }
        // The value is written rather than the index, so that GetChoice matches it back to the
        // same index on the next read.
        _o.Set(key, key.ChoiceValues is { } values ? values[cur] : cur);
    }

    /// <summary>The interface variant.</summary>
    public UiInterface Interface
    {
        get => (UiInterface)_o.GetInt(OptionsSchema.Interface);
        set => _o.Set(OptionsSchema.Interface, (int)value);
    }

    /// <summary>The menu scale, percent (see <see cref="OptionsSchema.UiScale"/>). Stored unclamped.</summary>
    public int UiScalePercent { get => _o.GetInt(OptionsSchema.UiScale); set => _o.Set(OptionsSchema.UiScale, value); }

    // ── Defaults ─────────────────────────────────────────────────────────────────────────────────
    /// <summary>
    /// Puts every option in <see cref="OptionsSchema.PelbeniaKeys"/> back to its <see cref="OptionKey.Default"/>.
    /// </summary>
    public void SetDefaults()
    {
        foreach (var key in OptionsSchema.PelbeniaKeys)
        {
            // The controller scheme is left as it is.
            if (key == OptionsSchema.ControllerScheme) continue;
            // This writes the key's own Default, while the group reset asks the store's DefaultOf.
            // The ControllerScheme skip applies only here, not to a group that contains it.
            _o.Set(key, key.Default);
        }
    }

    /// <summary>
    /// Resets ONE option group — every key in it goes back to the store's default for that key.
    /// </summary>
    public void SetDefaults(PelbeniaOptionGroup group)
    {
        foreach (var key in group.Keys)
        {
            // Every key in the group is written, including ControllerScheme if the group holds it.
            _o.Set(key, _o.DefaultOf(key));
        }
    }
}
