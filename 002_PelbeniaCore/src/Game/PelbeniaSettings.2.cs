/*
 * Wraps a GameOptions store in typed properties: each getter reads the option's stored int or bool
 * through its OptionsSchema key and casts or converts it, and each setter writes the raw value
 * back, so the store itself holds only ints and bools. Options with choice lists keep a choice
 * value in the store; GetChoice maps that stored value to the nearest index, and StepChoice moves
 * by index and writes the matching value back. FrameRateLimit and TextCodePage read through
 * GetChoice and then index ChoiceValues, so they always return a listed value. The two SetDefaults
 * overloads reset keys from different default sources.
 */
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>Typed gameplay accessors over <see cref="GameOptions"/> — the bridge
/// between the Options menu and the game's read points.</summary>
public sealed class PelbeniaSettings
{
  /// <summary>
  /// Every read and write goes to this store; the class keeps no state of its own, so several
  /// instances over one store always see the same values.
  /// </summary>
  private readonly GameOptions options;

  /// <summary>
  /// The reference is stored as given without a null check; a null store fails only when a property
  /// is first used.
  /// </summary>
  public PelbeniaSettings(GameOptions o) => this.options = o;

  public bool Smaa { get => options.GetBool(OptionsSchema.Smaa); set => options.Set(OptionsSchema.Smaa, value); }

  /// <summary>Frame-rate ceiling: the choice value of the frame-rate limit option.</summary>
  public int FrameRateLimit => OptionsSchema.FrameRateLimit.ChoiceValues[GetChoice(OptionsSchema.FrameRateLimit)];

  public bool ConversationNarrowText { get => options.GetBool(OptionsSchema.ConversationNarrowText); set => options.Set(OptionsSchema.ConversationNarrowText, value); }
  public bool SmallerConversationText { get => options.GetBool(OptionsSchema.SmallerConversationText); set => options.Set(OptionsSchema.SmallerConversationText, value); }
  public bool ModernConversation { get => options.GetBool(OptionsSchema.ModernConversation); set => options.Set(OptionsSchema.ModernConversation, value); }

  /// <summary>How dialogue replies are numbered.</summary>
  public ReplyNumbersMode ConversationChoiceNumbers { get => (ReplyNumbersMode)options.GetInt(OptionsSchema.ConversationChoiceNumbers); set => options.Set(OptionsSchema.ConversationChoiceNumbers, (int)value); }

  /// <summary>Throttled skipping through conversation.</summary>
  public bool ThrottleConversationSkip { get => options.GetBool(OptionsSchema.ThrottleConversationSkip); set => options.Set(OptionsSchema.ThrottleConversationSkip, value); }

  public bool ContainerEmptyMarker { get => options.GetBool(OptionsSchema.ContainerEmptyMarker); set => options.Set(OptionsSchema.ContainerEmptyMarker, value); }

  /// <summary>
  /// These enum casts do no validation: a stored int outside the enum's named values comes back as
  /// an unnamed enum value rather than an error.
  /// </summary>
  public CanopyGlassMode CanopyGlass { get => (CanopyGlassMode)options.GetInt(OptionsSchema.CanopyGlass); set => options.Set(OptionsSchema.CanopyGlass, (int)value); }
  public WaterMode Water { get => (WaterMode)options.GetInt(OptionsSchema.Water); set => options.Set(OptionsSchema.Water, (int)value); }
  public WeatherMode Weather { get => (WeatherMode)options.GetInt(OptionsSchema.Weather); set => options.Set(OptionsSchema.Weather, (int)value); }
  public LightsaberBladeMode LightsaberBlades { get => (LightsaberBladeMode)options.GetInt(OptionsSchema.LightsaberBlades); set => options.Set(OptionsSchema.LightsaberBlades, (int)value); }
  public FireEffectsMode FireEffects { get => (FireEffectsMode)options.GetInt(OptionsSchema.FireEffects); set => options.Set(OptionsSchema.FireEffects, (int)value); }
  public HazeMode Haze { get => (HazeMode)options.GetInt(OptionsSchema.Haze); set => options.Set(OptionsSchema.Haze, (int)value); }

  public bool HolsterWeapons { get => options.GetBool(OptionsSchema.HolsterWeapons); set => options.Set(OptionsSchema.HolsterWeapons, value); }
  public bool DatapadsReadOnLoot { get => options.GetBool(OptionsSchema.DatapadsReadOnLoot); set => options.Set(OptionsSchema.DatapadsReadOnLoot, value); }

  public ShadowStyle ShadowStyle { get => (ShadowStyle)options.GetInt(OptionsSchema.ShadowStyle); set => options.Set(OptionsSchema.ShadowStyle, (int)value); }
  /// <summary>
  /// Only a stored 1 reads as high, so a stored 2 reads as false; AdditionalLighting below instead
  /// treats any non-zero value as true.
  /// </summary>
  public bool GrassDistanceHigh { get => options.GetInt(OptionsSchema.GrassDistance) == 1; set => options.Set(OptionsSchema.GrassDistance, value ? 1 : 0); }
  public bool AdditionalLighting { get => options.GetInt(OptionsSchema.AdditionalLighting) != 0; set => options.Set(OptionsSchema.AdditionalLighting, value ? 1 : 0); }

  public GlyphStyle GlyphStyle { get => (GlyphStyle)options.GetInt(OptionsSchema.GlyphStyle); set => options.Set(OptionsSchema.GlyphStyle, (int)value); }

  public TargetWidgetMode TargetWidget { get => (TargetWidgetMode)options.GetInt(OptionsSchema.TargetWidget); set => options.Set(OptionsSchema.TargetWidget, (int)value); }
  public InterfaceFont InterfaceFont { get => (InterfaceFont)options.GetInt(OptionsSchema.InterfaceFont); set => options.Set(OptionsSchema.InterfaceFont, (int)value); }
  /// <summary>The code page the save's 8-bit text is read as.</summary>
  public int TextCodePage => OptionsSchema.TextEncoding.ChoiceValues[GetChoice(OptionsSchema.TextEncoding)];
  /// <summary>
  /// Returns the position in the choice list, not the stored value, unlike TextCodePage above,
  /// which maps the position back to a value.
  /// </summary>
  public int InterfaceLanguageChoice => GetChoice(OptionsSchema.InterfaceLanguage);

  public bool PadInvertCameraY { get => options.GetBool(OptionsSchema.PadInvertCameraY); set => options.Set(OptionsSchema.PadInvertCameraY, value); }
  public bool DisableVerticalCamera { get => options.GetBool(OptionsSchema.DisableVerticalCamera); set => options.Set(OptionsSchema.DisableVerticalCamera, value); }
  public int PadCameraSpeedPercent { get => options.GetInt(OptionsSchema.PadCameraSpeed); set => options.Set(OptionsSchema.PadCameraSpeed, value); }
  public int PadDeadZonePercent { get => options.GetInt(OptionsSchema.PadDeadZone); set => options.Set(OptionsSchema.PadDeadZone, value); }
  public bool ControllerVibration { get => options.GetBool(OptionsSchema.ControllerVibration); set => options.Set(OptionsSchema.ControllerVibration, value); }
  public PadScheme ControllerScheme { get => (PadScheme)options.GetInt(OptionsSchema.ControllerScheme); set => options.Set(OptionsSchema.ControllerScheme, (int)value); }
  public bool ScreenEdgeTurning { get => options.GetBool(OptionsSchema.ScreenEdgeTurning); set => options.Set(OptionsSchema.ScreenEdgeTurning, value); }

  public int TargetRangeMeters { get => options.GetInt(OptionsSchema.TargetRange); set => options.Set(OptionsSchema.TargetRange, value); }
  public StoreConfirmMode StoreConfirmations { get => (StoreConfirmMode)options.GetInt(OptionsSchema.StoreConfirmations); set => options.Set(OptionsSchema.StoreConfirmations, (int)value); }

  public SavesLocation SavesFolder { get => (SavesLocation)options.GetInt(OptionsSchema.SavesFolder); set => options.Set(OptionsSchema.SavesFolder, (int)value); }

  /// <summary>A boolean option.</summary>
  public bool Get(OptionKey key) => options.GetBool(key);
  /// <summary>
  /// Pairs with Get above for boolean options that have no typed property of their own.
  /// </summary>
  public void Set(OptionKey key, bool value) => options.Set(key, value);

  /// <summary>The option's value as an INDEX into its choice list — the nearest
  /// choice value; a key without choice values returns its raw value.</summary>
  public int GetChoice(OptionKey key)
  {
    var value = options.GetInt(key);
    var values = key.ChoiceValues;
    // A null list and an empty list both fall through here, so the result is then the stored value
    // and not an index.
    if (values is not { Count: > 0 }) return value;
    var best = 0;
    // A linear scan for the closest value, with ties keeping the earlier index because the
    // comparison is strict. For values {30, 60, 144} and a stored 100, the distances are 70, 40
    // and 44, so index 1 (60) wins.
    for (var i = 1; i < values.Count; i++)
      if (Math.Abs(values[i] - value) < Math.Abs(values[best] - value)) best = i;
    return best;
  }

  /// <summary>Step a ●/○ option through its choices, wrapping.</summary>
  public void StepChoice(OptionKey key, int step)
  {
    // A key without a Choices list is treated as a two-way on/off option.
    var n = key.Choices?.Count ?? 2;
    // The double modulo keeps the index non-negative when stepping backward: with n = 3, index 0
    // and step -1 give (-1 % 3 + 3) % 3 = 2.
    var next = ((GetChoice(key) + step) % n + n) % n;
    // Writes the choice value at that index when the key has ChoiceValues, and otherwise the index
    // itself; GetChoice maps the stored value back to the same index on the next read.
    options.Set(key, key.ChoiceValues is { } v ? v[next] : next);
  }

  public UiInterface Interface { get => (UiInterface)options.GetInt(OptionsSchema.Interface); set => options.Set(OptionsSchema.Interface, (int)value); }
  /// <summary>
  /// Stored and returned as given; this layer applies no range check to the percentage.
  /// </summary>
  public int UiScalePercent { get => options.GetInt(OptionsSchema.UiScale); set => options.Set(OptionsSchema.UiScale, value); }

  public void SetDefaults()
  {
    // Only keys in PelbeniaKeys are reset, each to the default carried on the key itself.
    foreach (var key in OptionsSchema.PelbeniaKeys)
      //  The control scheme is left as it is on a reset.
      if (key != OptionsSchema.ControllerScheme)
        options.Set(key, key.Default);
  }

  /// <summary>Reset just one group's options to their defaults; other groups'
  /// settings keep their values.</summary>
  public void SetDefaults(PelbeniaOptionGroup group)
  {
    // Unlike the overload above, this one takes each default from the store through DefaultOf
    // rather than from key.Default, and it does not skip the control scheme.
    foreach (var key in group.Keys)
      options.Set(key, options.DefaultOf(key));
  }
}
