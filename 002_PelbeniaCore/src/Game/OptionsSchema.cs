/*
 * Describes options.ini entries as OptionKey values: section, key, value kind, default, writer,
 * optional range, and for menu entries labels and choices. Helpers fill in the section for game,
 * autopause, graphics and sound entries, while Pelbenia entries call the constructor directly so
 * they can set menu properties. Reflection gathers the public static OptionKey fields plus the
 * generated Movies Shown entries into All, which the static constructor then numbers by position.
 * Ordered lists pick subsets for writing and menus. Find scans All for an exact section and key
 * and returns null when nothing matches. Keymapping keys are built on demand as Action plus the
 * event number and an optional axis letter.
 */
using System.Reflection;
using Pelbenia.Core.Ui;
using Pelbenia.Core.Localization;
namespace Pelbenia.Core.Game;

/// <summary>
/// Every setting in the options.ini the game ships with, by section and key, the
/// default each arrives at, and where Pelbenia writes it.
/// </summary>
public static class OptionsSchema
{
    /// <summary>
    /// Each constant is the exact bracketed section header. Find and PelbeniaScreenKeysFor compare
    /// sections with ordinal, case-sensitive string equality, so a changed space or capital letter
    /// makes those lookups miss.
    /// </summary>
    public const string GameSection = "Game Options";
    public const string AutopauseSection = "Autopause Options";
    public const string GraphicsSection = "Graphics Options";
    public const string SoundSection = "Sound Options";
    public const string MoviesShownSection = "Movies Shown";
    public const string KeymappingSection = "Keymapping";
    /// <summary>
    /// PelbeniaScreenKeysFor keeps only group keys whose Section equals this value. A key from
    /// another section placed in an option group stays in the groups but is dropped from that
    /// method's result.
    /// </summary>
    public const string PelbeniaSection = "Pelbenia";

    /// <summary>
    /// Builds a Game Options entry with writer defaulting to Save and min and max to null, so
    /// callers pass only what differs. DifficultyLevel names Save explicitly, which has the same
    /// effect as leaving it out.
    /// </summary>
    static OptionKey G(string key, OptionKind kind, double def, OptionWriter writer = OptionWriter.Save,
        double? min = null, double? max = null)
        => new OptionKey(GameSection, key, kind, def, writer, min, max);
    /// <summary>
    /// Every autopause entry comes from here, so each one is a Flag written with Save; only the key
    /// and default vary.
    /// </summary>
    static OptionKey A(string key, double def) => new OptionKey(AutopauseSection, key, OptionKind.Flag, def, OptionWriter.Save);
    /// <summary>
    /// Takes no min or max, and object initializers cannot follow a method call. Graphics entries
    /// with a range or menu properties, such as ForceSpeed, Ssao and AllowSoftShadows, therefore
    /// call the OptionKey constructor directly.
    /// </summary>
    static OptionKey Gr(string key, OptionKind kind, double def, OptionWriter writer = OptionWriter.Save)
        => new OptionKey(GraphicsSection, key, kind, def, writer);
    /// <summary>
    /// Same shape as G but for Sound Options; the two voice-count entries use its min and max to
    /// bound their values.
    /// </summary>
    static OptionKey S(string key, OptionKind kind, double def, OptionWriter writer = OptionWriter.Save,
        double? min = null, double? max = null)
        => new OptionKey(SoundSection, key, kind, def, writer, min, max);

    // ---- Game Options ------------------------------------------------------
    public static readonly OptionKey DifficultyLevel = G("Difficulty Level", OptionKind.Byte, 1, OptionWriter.Save);
    /// <summary>
    /// Flag entries here take defaults of 0 or 1. The declaration order has no effect on writing,
    /// because SaveOrder fixes the order the Game Options keys are written in.
    /// </summary>
    public static readonly OptionKey AutoLevelUpNpcs = G("Auto Level Up NPCs", OptionKind.Flag, 0);
    public static readonly OptionKey MouseLook = G("Mouse Look", OptionKind.Flag, 0);
    public static readonly OptionKey AutoSave = G("AutoSave", OptionKind.Flag, 1);
    public static readonly OptionKey ReverseMinigameYAxis = G("Reverse Minigame YAxis", OptionKind.Flag, 0);
    public static readonly OptionKey CombatMovement = G("Combat Movement", OptionKind.Flag, 1);
    /// <summary>
    /// Byte and Int entries without min or max, such as this default of 44, carry no range in the
    /// schema.
    /// </summary>
    public static readonly OptionKey MouseSensitivity = G("Mouse Sensitivity", OptionKind.Byte, 44);
    public static readonly OptionKey EnableMouseTeleporting = G("Enable Mouse Teleporting To Buttons", OptionKind.Int, 1);
    /// <summary>
    /// The only entry written with SaveAndImmediate; it is still listed in SaveOrder like the Save
    /// entries around it.
    /// </summary>
    public static readonly OptionKey ReverseMouseButtons = G("Reverse Mouse Buttons", OptionKind.Int, 0, OptionWriter.SaveAndImmediate);
    public static readonly OptionKey HideUnequippable = G("Hide Unequippable", OptionKind.Flag, 0);
    public static readonly OptionKey TutorialPopups = G("Tutorial Popups", OptionKind.Flag, 1);
    public static readonly OptionKey Subtitles = G("Subtitles", OptionKind.Flag, 1);
    public static readonly OptionKey MiniMap = G("Mini Map", OptionKind.Flag, 1);
    public static readonly OptionKey FloatingNumbers = G("Floating Numbers", OptionKind.Flag, 1);
    public static readonly OptionKey StatusSummary = G("Status Summary", OptionKind.Flag, 1);
    public static readonly OptionKey UseSmallFonts = G("Use Small Fonts", OptionKind.Flag, 0);
    public static readonly OptionKey HideInGameGui = G("Hide InGame GUI", OptionKind.Flag, 0);
    public static readonly OptionKey EnableTooltips = G("Enable Tooltips", OptionKind.Flag, 1);
    /// <summary>
    /// Float defaults for keyboard camera movement. SaveOrder writes these three and EnableTooltips
    /// last, after the Movies Shown entries.
    /// </summary>
    public static readonly OptionKey KeyboardCameraDps = G("Keyboard Camera DPS", OptionKind.Float, 200);
    public static readonly OptionKey KeyboardCameraAcceleration = G("Keyboard Camera Acceleration", OptionKind.Float, 500);
    public static readonly OptionKey KeyboardCameraDeceleration = G("Keyboard Camera Deceleration", OptionKind.Float, 2000);
    public static readonly OptionKey EnableScreenShot = G("EnableScreenShot", OptionKind.Byte, 0);
    public static readonly OptionKey GuisInScreenShot = G("GUIsInScreenShot", OptionKind.Flag, 1);
    /// <summary>
    /// Built directly because the helpers cannot pass the constructor's eighth argument;
    /// AllowSoftShadows and Bias2D3D pass the same false. It uses the Startup writer and is absent
    /// from SaveOrder.
    /// </summary>
    public static readonly OptionKey TooltipDelaySec = new OptionKey(GameSection, "TooltipDelay Sec", OptionKind.Int, 0, OptionWriter.Startup, null, null, false);
    /// <summary>
    /// These four Never-writer entries are not in SaveOrder, but as public static fields they are
    /// still collected into All, numbered, and returned by Find.
    /// </summary>
    public static readonly OptionKey EnableCheats = G("EnableCheats", OptionKind.Int, 0, OptionWriter.Never);
    public static readonly OptionKey EnableReleaseLogging = G("EnableReleaseLogging", OptionKind.Bool, 0, OptionWriter.Never);
    public static readonly OptionKey DisableMovies = G("Disable Movies", OptionKind.Int, 0, OptionWriter.Never);
    public static readonly OptionKey GameCompleted = G("GameCompleted", OptionKind.Int, 0, OptionWriter.Never);
    /// <summary>
    /// Uses the Immediate writer, shared with Width, Height and RefreshRate; none of these four is
    /// in SaveOrder.
    /// </summary>
    public static readonly OptionKey UnlockedPlanetSongs = G("UnlockedPlanetSongs", OptionKind.Int, 0, OptionWriter.Immediate);
    /// <summary>
    /// The five TslOnly entries from here to TextureVariation are exactly the contents of
    /// TslMainMenuKeys, in the same order.
    /// </summary>
    public static readonly OptionKey CurSithLord = G("CurSithLord", OptionKind.Byte, 0, OptionWriter.TslOnly);
    public static readonly OptionKey PcGender = G("PCGender", OptionKind.Byte, 0, OptionWriter.TslOnly);
    public static readonly OptionKey AppearanceType = G("AppearanceType", OptionKind.Int, 177, OptionWriter.TslOnly);
    public static readonly OptionKey BodyVariation = G("BodyVariation", OptionKind.Byte, 0, OptionWriter.TslOnly);
    public static readonly OptionKey TextureVariation = G("TextureVariation", OptionKind.Byte, 1, OptionWriter.TslOnly);
    /// <summary>
    /// Built directly so it can set Label and Description, which G's result cannot take. SaveTsl is
    /// shared only with ForceSpeed and Ssao, and those three entries make up ExtendedKeys.
    /// </summary>
    public static readonly OptionKey ReverseIngameYAxis = new OptionKey(GameSection, "Reverse Ingame YAxis", OptionKind.Flag, 1, OptionWriter.SaveTsl)
        { Label = "Reverse Mouse Y Axis", Description = "Move the mouse down to tilt the view upwards." };

    // ---- Autopause Options -------------------------------------------------
    public static readonly OptionKey EndOfCombatRound = A("End Of Combat Round", 0);
    /// <summary>
    /// SaveOrder writes the autopause keys in a different order from this declaration:
    /// NewTargetSelected, ActionMenu, PartyKilled, EnemySighted, MineSighted, EndOfCombatRound.
    /// </summary>
    public static readonly OptionKey EnemySighted = A("Enemy Sighted", 1);
    public static readonly OptionKey MineSighted = A("Mine Sighted", 1);
    public static readonly OptionKey PartyKilled = A("Party Killed", 1);
    public static readonly OptionKey ActionMenu = A("Action Menu", 0);
    public static readonly OptionKey NewTargetSelected = A("New Target Selected", 1);

    // ---- Graphics Options --------------------------------------------------
    public static readonly OptionKey Brightness = Gr("Brightness", OptionKind.Byte, 57);
    /// <summary>
    /// SaveOrder writes Shadows, SoftShadows and Grass but skips AllowSoftShadows, which sits
    /// between them here with writer Never.
    /// </summary>
    public static readonly OptionKey Shadows = Gr("Shadows", OptionKind.Int, 1);
    public static readonly OptionKey AllowSoftShadows = new OptionKey(GraphicsSection, "AllowSoftShadows", OptionKind.Int, 0, OptionWriter.Never, null, null, false);
    public static readonly OptionKey SoftShadows = Gr("Soft Shadows", OptionKind.Int, 1);
    public static readonly OptionKey Grass = Gr("Grass", OptionKind.Int, 1);
    public static readonly OptionKey TextureQuality = Gr("Texture Quality", OptionKind.Byte, 0);
    /// <summary>
    /// The game's own anti-aliasing value; the SMAA entry in the Pelbenia section is a separate
    /// key.
    /// </summary>
    public static readonly OptionKey AntiAliasing = Gr("Anti Aliasing", OptionKind.Byte, 0);
    /// <summary>
    /// SaveOrder writes FrameBuffer before Anisotropy, the reverse of this declaration order.
    /// </summary>
    public static readonly OptionKey Anisotropy = Gr("Anisotropy", OptionKind.Int, 1);
    public static readonly OptionKey FrameBuffer = Gr("Frame Buffer", OptionKind.Int, 1);
    public static readonly OptionKey VSync = Gr("V-Sync", OptionKind.Int, 0);
    /// <summary>
    /// Width, Height and RefreshRate default to an 800 by 600 mode at 60. They use the Immediate
    /// writer, so SaveOrder leaves them out.
    /// </summary>
    public static readonly OptionKey Width = Gr("Width", OptionKind.Int, 800, OptionWriter.Immediate);
    public static readonly OptionKey Height = Gr("Height", OptionKind.Int, 600, OptionWriter.Immediate);
    public static readonly OptionKey RefreshRate = Gr("RefreshRate", OptionKind.Int, 60, OptionWriter.Immediate);
    public static readonly OptionKey AllowHighMonitorFrequency = Gr("AllowHighMonitorFrequency", OptionKind.Bool, 0, OptionWriter.Never);
    /// <summary>
    /// Uses the Startup writer, like EnableHardwareMouse, TooltipDelaySec and several sound
    /// entries; none of them is in SaveOrder.
    /// </summary>
    public static readonly OptionKey FullScreen = Gr("FullScreen", OptionKind.Bool, 0, OptionWriter.Startup);
    public static readonly OptionKey AllowWindowedMode = Gr("AllowWindowedMode", OptionKind.Bool, 0, OptionWriter.Never);
    public static readonly OptionKey EnableHardwareMouse = Gr("EnableHardwareMouse", OptionKind.Bool, 1, OptionWriter.Startup);
    /// <summary>
    /// The Level3 kind with the 0 to 2 range gives three levels. Choice 2 is labelled Pelbenia.
    /// </summary>
    public static readonly OptionKey ForceSpeed = new OptionKey(GraphicsSection, "ForceSpeed", OptionKind.Level3, 2, OptionWriter.SaveTsl, 0, 2)
    {
        Label = "Speed Blur Effects",
        Choices = ["Off", "Original", "Pelbenia"],
        Description = "Controls the quality of the blur used for force speed and swoop races. The original uses the same texture overlay for both, but Pelbenia uses custom shaders that treat the two differently.",
    };
    /// <summary>
    /// An Int with a 0 to 1 range and two choices, default 1 (On). It is built directly to carry
    /// its range and menu text, and it is one of the three ExtendedKeys.
    /// </summary>
    public static readonly OptionKey Ssao = new OptionKey(GraphicsSection, "SSAO", OptionKind.Int, 1, OptionWriter.SaveTsl, 0, 1)
    {
        Label = "SSAO",
        Choices = ["Off", "On"],
        Description = "Screen-space ambient occlusion adds soft shading to where characters, objects, and doors meet the floor and walls, giving a bit of additional depth to the scene. Performance impact: minimal.",
    };

    // ---- Sound Options -----------------------------------------------------
    public static readonly OptionKey MusicVolume = S("Music Volume", OptionKind.Byte, 85);
    /// <summary>
    /// SaveOrder writes the four volumes in reverse of this declaration, with MovieVolume first and
    /// MusicVolume last.
    /// </summary>
    public static readonly OptionKey VoiceoverVolume = S("Voiceover Volume", OptionKind.Byte, 85);
    public static readonly OptionKey SoundEffectsVolume = S("Sound Effects Volume", OptionKind.Byte, 85);
    public static readonly OptionKey MovieVolume = S("Movie Volume", OptionKind.Byte, 100);
    /// <summary>
    /// Uses the Startup writer, like the voice counts and bias below; these sound entries are not
    /// in SaveOrder.
    /// </summary>
    public static readonly OptionKey DisableSound = S("Disable Sound", OptionKind.Bool, 0, OptionWriter.Startup);
    public static readonly OptionKey SoundInit = S("Sound Init", OptionKind.Int, 0, OptionWriter.Startup);
    /// <summary>
    /// The default of 24 sits at the bottom of the 24 to 64 range; Number3DVoices likewise defaults
    /// to its minimum of 16.
    /// </summary>
    public static readonly OptionKey Number2DVoices = S("Number 2D Voices", OptionKind.Byte, 24, OptionWriter.Startup, 24, 64);
    public static readonly OptionKey Number3DVoices = S("Number 3D Voices", OptionKind.Byte, 16, OptionWriter.Startup, 16, 64);
    /// <summary>
    /// Built directly to pass the eighth constructor argument as false, with a Float range running
    /// from 0.1 to 1.9.
    /// </summary>
    public static readonly OptionKey Bias2D3D = new OptionKey(SoundSection, "2D3D Bias", OptionKind.Float, 0, OptionWriter.Startup, 0.1, 1.9, false);
    /// <summary>
    /// Uses the Never writer, so it is absent from SaveOrder, like the streaming entry below; both
    /// are still collected into All.
    /// </summary>
    public static readonly OptionKey EnvironmentEffectsNonstreaming = S("Environment Effects Nonstreaming", OptionKind.Int, 1, OptionWriter.Never);
    public static readonly OptionKey EnvironmentEffectsStreaming = S("Environment Effects Streaming", OptionKind.Int, 1, OptionWriter.Never);

    // ---- Movies Shown ------------------------------------------------------
    public const int MovieShownBytes = 11;
    /// <summary>
    /// The ,2 alignment right-aligns the index in two characters. Index 3 gives "Movie 3" and index
    /// 10 gives "Movie10".
    /// </summary>
    public static string MovieShownKey(int index) => $"Movie{index,2}";
    /// <summary>
    /// Eleven Byte entries, indices 0 to 10, each defaulting to 0 and written with Save. They live
    /// in a list rather than in fields, so reflection misses them and All and SaveOrder concatenate
    /// this list explicitly. SaveOrder places them between the volumes and the keyboard camera
    /// entries.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> MoviesShown = Enumerable.Range(0, MovieShownBytes)
        .Select(i => new OptionKey(MoviesShownSection, MovieShownKey(i), OptionKind.Byte, 0, OptionWriter.Save)).ToArray();

    // ---- Keymapping --------------------------------------------------------
    public static string KeymappingKey(int inputEvent, char? axis = null) => $"Action{inputEvent}{axis}";

    // ---- Pelbenia ------------------------------------------------------------
    // In [Pelbenia], which the game ignores.
    public static readonly OptionKey Smaa = new OptionKey(PelbeniaSection, "SMAA", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { GraphicsPage = true, Label = "SMAA Anti-Aliasing", Description = "Smooths jagged edges that multisampling misses, such as foliage and railings. Performance impact: minimal." };
    /// <summary>
    /// ChoiceValues pair with Choices by position, so "Unlimited" stores -1 and "Refresh Rate"
    /// stores the default 0. The minimum of -1 admits the Unlimited value, and 1000 bounds the
    /// rest.
    /// </summary>
    public static readonly OptionKey FrameRateLimit = new OptionKey(PelbeniaSection, "Frame Rate Limit", OptionKind.Int, 0, OptionWriter.Pelbenia, -1, 1000)
    {
        GraphicsPage = true, Label = "Frame Rate Limit",
        Choices = ["Refresh Rate", "30 fps", "60 fps", "120 fps", "144 fps", "165 fps", "240 fps", "Unlimited"],
        ChoiceValues = [0, 30, 60, 120, 144, 165, 240, -1],
        Description = "The game will target this number of frames per second. The \"Refresh Rate\" option is whatever your monitor's refresh rate is.",
    };
    /// <summary>
    /// Bool Pelbenia entries default to 0 unless stated and carry no Choices. Their order in menus
    /// and in the file comes from PelbeniaKeys, not from this declaration.
    /// </summary>
    public static readonly OptionKey ConversationNarrowText = new OptionKey(PelbeniaSection, "Conversation Narrow Text", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { Label = "Narrow Conversation Text", Description = "Keeps conversation text at 4:3 width on wide screens, so lines stay easy to read." };
    public static readonly OptionKey SmallerConversationText = new OptionKey(PelbeniaSection, "Smaller Conversation Text", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { Label = "Smaller Conversation Text", Description = "Draws conversation text smaller." };
    public static readonly OptionKey ModernConversation = new OptionKey(PelbeniaSection, "Modern Conversation", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { Label = "Modern Conversation Interface", Description = "Shows conversations as subtitles and a reply panel, without the black bars." };
    /// <summary>
    /// The three choices cover the three values of the 0 to 2 range; no ChoiceValues are given
    /// here.
    /// </summary>
    public static readonly OptionKey ConversationChoiceNumbers = new OptionKey(PelbeniaSection, "Conversation Choice Numbers", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 2)
        { Label = "Conversation Choice Numbers", Choices = ["Never", "On Keyboard", "Always"], Description = "Shows which number key picks each conversation reply. On Keyboard shows them only while you play with the keyboard." };
    /// <summary>
    /// Defaults to 1, one of several Bool entries in this section that start enabled.
    /// </summary>
    public static readonly OptionKey ThrottleConversationSkip = new OptionKey(PelbeniaSection, "Throttle Conversation Skip", OptionKind.Bool, 1, OptionWriter.Pelbenia)
        { Label = "Throttle Conversation Skip", Description = "Waits a half-second before allowing a dialogue line to be skipped, like in the Xbox versions." };
    public static readonly OptionKey ContainerEmptyMarker = new OptionKey(PelbeniaSection, "Container Empty Marker", OptionKind.Bool, 1, OptionWriter.Pelbenia)
        { Label = "Empty Container Marker", Description = "Ports back the TSL feature that shows \"Empty\" or \"Nothing\" on containers that have nothing in them." };
    /// <summary>
    /// The default of 2 selects the last of the three choices, Enhanced.
    /// </summary>
    public static readonly OptionKey CanopyGlass = new OptionKey(PelbeniaSection, "Canopy Glass", OptionKind.Int, 2, OptionWriter.Pelbenia, 0, 2)
    {
        Label = "Turret Canopy Glass",
        Choices = ["Off", "Original", "Enhanced"],
        Description = "Uses redrawn scratches for the canopy glass in the turret minigames, to replace the original's stretched out textures.",
    };
    /// <summary>
    /// GraphicsPage is set on this entry and on Smaa, FrameRateLimit, Weather, FireEffects, Haze,
    /// GrassDistance, ShadowStyle and AdditionalLighting.
    /// </summary>
    public static readonly OptionKey Water = new OptionKey(PelbeniaSection, "Water", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
    {
        GraphicsPage = true, Label = "Water",
        Choices = ["Original", "Enhanced"],
        Description = "Custom water shader with reflection, or the original's flat appearance. Performance impact: moderate.",
    };
    public static readonly OptionKey Weather = new OptionKey(PelbeniaSection, "Weather", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
    {
        GraphicsPage = true, Label = "Weather",
        Choices = ["Original", "Enhanced"],
        Description = "Snow and rain fill the distance.",
    };
    /// <summary>
    /// No GraphicsPage flag here, unlike Water, Weather and the other visual entries around it.
    /// </summary>
    public static readonly OptionKey LightsaberBlades = new OptionKey(PelbeniaSection, "Lightsaber Blades", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
    {
        Label = "Lightsaber Blades",
        Choices = ["Original", "Round"],
        Description = "Pelbenia has custom rounded lightsaber blades to replace the original's flat planes.",
    };
    public static readonly OptionKey FireEffects = new OptionKey(PelbeniaSection, "Fire Effects", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
    {
        GraphicsPage = true, Label = "Fire Effects",
        Choices = ["Original", "Enhanced"],
        Description = "Draws flames, burning bodies and the fire grenade's blast as 3D fire.",
    };
    public static readonly OptionKey Haze = new OptionKey(PelbeniaSection, "Haze", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
    {
        GraphicsPage = true, Label = "Haze",
        Choices = ["Original", "Enhanced"],
        Description = "Draws mist and smoke layers as soft 3D haze.",
    };
    public static readonly OptionKey HolsterWeapons = new OptionKey(PelbeniaSection, "Holster Weapons", OptionKind.Bool, 1, OptionWriter.Pelbenia)
        { Label = "Holster Weapons", Description = "Lightsabers and blaster pistols show holstered on the belt after combat ends and are unholstered as combat starts." };
    /// <summary>
    /// ChoiceWords maps choice positions 0 and 1 to GameWords entries, so both choices of this
    /// entry have one.
    /// </summary>
    public static readonly OptionKey GrassDistance = new OptionKey(PelbeniaSection, "Grass Distance", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
    {
        GraphicsPage = true, Label = "Grass Distance",
        Choices = ["Low", "High"],
        ChoiceWords = new Dictionary<int, GameStrRef> { [0] = GameWords.Low, [1] = GameWords.High },
        Description = "Controls the distance where grass fades into view. Performance impact: moderate.",
    };
    /// <summary>
    /// LabelWord gives a GameWords entry for the label alongside the Label text. The two choices
    /// cover the 0 to 1 range, with default 0 (Original).
    /// </summary>
    public static readonly OptionKey ShadowStyle = new OptionKey(PelbeniaSection, "Shadow Style", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 1)
    {
        GraphicsPage = true, Label = "Shadows", LabelWord = GameWords.Shadows,
        Choices = ["Original", "Pelbenia"],
        Description = "How characters and objects cast shadows. Medium and Low follow the original game, with soft or hard edges. High is Medium with more detailed shadows: characters cast the shape of their bodies and heads instead of the original's rough stand-ins, and large objects such as speeders cast in sunlight. Off turns shadows off. Performance impact: minimal.",
    };
    /// <summary>
    /// Default 1 selects the On choice.
    /// </summary>
    public static readonly OptionKey AdditionalLighting = new OptionKey(PelbeniaSection, "Additional Lighting", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
    {
        GraphicsPage = true, Label = "Additional Lighting",
        Choices = ["Off", "On"],
        Description = "Glowing lamps, pulsing wall lights and lit lightsabers cast their light onto the walls, floors and smoke around them. Performance impact: minimal.",
    };
    public static readonly OptionKey DatapadsReadOnLoot = new OptionKey(PelbeniaSection, "Datapads Read On Loot", OptionKind.Bool, 1, OptionWriter.Pelbenia)
        { Label = "Read Looted Datapads", Description = "A datapad you loot shows its text the first time you pick it up." };
    /// <summary>
    /// Default 1 selects Pelbenia, and the 0 to 1 range matches its two choices.
    /// </summary>
    public static readonly OptionKey Interface = new OptionKey(PelbeniaSection, "Interface", OptionKind.Int, 1, OptionWriter.Pelbenia, 0, 1)
        { Label = "Interface", Choices = ["Original", "Pelbenia"], Description = "Pelbenia's custom drawn UI or the original's where possible." };
    /// <summary>
    /// Stores the percentage itself, not a choice position: ChoiceValues maps "110%" to 110, and
    /// the 80 to 150 range spans the smallest and largest values. The default of 100 is the third
    /// choice. ChoicesTranslated is false for these percentage labels.
    /// </summary>
    public static readonly OptionKey UiScale = new OptionKey(PelbeniaSection, "UI Scale", OptionKind.Int, 100, OptionWriter.Pelbenia, 80, 150)
    {
        Label = "Interface Scale",
        Choices = ["80%", "90%", "100%", "110%", "125%", "150%"],
        ChoicesTranslated = false,
        ChoiceValues = [80, 90, 100, 110, 125, 150],
        Description = "The size of Pelbenia's interface. 100% is sized for your screen's resolution.",
    };
    /// <summary>
    /// Three choices over a 0 to 2 range, with default 0 (Dynamic).
    /// </summary>
    public static readonly OptionKey TargetWidget = new OptionKey(PelbeniaSection, "Target Widget", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 2)
        { Label = "Target Widget", Choices = ["Dynamic", "Always Floating", "Always Cornered"], Description = "Where the target's name and health show. Dynamic floats them with the mouse and keeps them in the corner with a controller." };
    /// <summary>
    /// Five choices over a 0 to 4 range, with default 0 (Auto).
    /// </summary>
    public static readonly OptionKey GlyphStyle = new OptionKey(PelbeniaSection, "Glyph Style", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 4)
        { Label = "Controller Button Glyphs", Choices = ["Auto", "Xbox", "PlayStation", "Nintendo", "Steam Deck"], Description = "Which controller type's buttons the on-screen prompts show. Auto will detect automatically, if possible." };
    /// <summary>
    /// ChoiceWords has an entry only for choice 0; choice 1 has none in this map.
    /// </summary>
    public static readonly OptionKey InterfaceFont = new OptionKey(PelbeniaSection, "Interface Font", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 1)
        { Label = "Interface Font", Choices = ["Default", "Dyslexic-friendly"], ChoiceWords = new Dictionary<int, GameStrRef> { [0] = GameWords.Default }, Description = "The font of Pelbenia's interface." };
    /// <summary>
    /// Stores a Windows code page number. ChoiceValues maps Western to 1252, Cyrillic to 1251,
    /// Central European to 1250 and Auto to 0, so the maximum is 1252. Live is set false only here
    /// and on InterfaceLanguage.
    /// </summary>
    public static readonly OptionKey TextEncoding = new OptionKey(PelbeniaSection, "Text Encoding", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 1252)
    {
        Label = "Text Encoding",
        Choices = ["Auto", "Western", "Cyrillic", "Central European"],
        ChoiceValues = [0, 1252, 1251, 1250],
        Description = "The alphabet the game's text is written in. Auto detects it.",
        Live = false,
    };
    /// <summary>
    /// The maximum is the count of InterfaceLanguages.All, read when this class initializes, so
    /// adding a language widens the range. Choices come from ChoiceLabels. ChoicesTranslated is
    /// false, while TranslatedChoices names choice 0 as the exception.
    /// </summary>
    public static readonly OptionKey InterfaceLanguage = new OptionKey(PelbeniaSection, "Interface Language", OptionKind.Int, 0, OptionWriter.Pelbenia,
        0, Localization.InterfaceLanguages.All.Count)
    {
        Label = "Interface Language",
        Choices = Localization.InterfaceLanguages.ChoiceLabels(),
        ChoicesTranslated = false,
        TranslatedChoices = new HashSet<int> { 0 },
        Description = "The language of Pelbenia's own menus and messages. Auto uses the game's language.",
        Live = false,
    };
    /// <summary>
    /// GameplayPage is set only on this entry, DisableVerticalCamera and ScreenEdgeTurning.
    /// </summary>
    public static readonly OptionKey PadInvertCameraY = new OptionKey(PelbeniaSection, "Pad Invert Camera Y", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { GameplayPage = true, Label = "Reverse Controller Y Axis", Description = "Pushing the right stick up tilts the view down, as in a flight game." };
    public static readonly OptionKey DisableVerticalCamera = new OptionKey(PelbeniaSection, "Disable Vertical Camera", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { GameplayPage = true, Label = "Disable Vertical Camera Movement", Description = "The mouse and right stick turn the camera but don't tilt it." };
    /// <summary>
    /// Stores the percentage: ChoiceValues maps "150%" to 150 within the 50 to 200 range, with
    /// default 100, the third choice.
    /// </summary>
    public static readonly OptionKey PadCameraSpeed = new OptionKey(PelbeniaSection, "Pad Camera Speed", OptionKind.Int, 100, OptionWriter.Pelbenia, 50, 200)
    {
        Label = "Controller Camera Speed",
        Choices = ["50%", "75%", "100%", "125%", "150%", "200%"],
        ChoicesTranslated = false,
        ChoiceValues = [50, 75, 100, 125, 150, 200],
        Description = "How fast the right stick turns the camera.",
    };
    /// <summary>
    /// Nine steps of 5 from 5 to 45, matching the range; the default of 25 is the fifth choice.
    /// </summary>
    public static readonly OptionKey PadDeadZone = new OptionKey(PelbeniaSection, "Pad Dead Zone", OptionKind.Int, 25, OptionWriter.Pelbenia, 5, 45)
    {
        Label = "Controller Stick Dead Zone",
        Choices = ["5%", "10%", "15%", "20%", "25%", "30%", "35%", "40%", "45%"],
        ChoicesTranslated = false,
        ChoiceValues = [5, 10, 15, 20, 25, 30, 35, 40, 45],
        Description = "How far a stick must move before it counts, so a worn stick doesn't drift.",
    };
    /// <summary>
    /// Hidden keeps this entry out of the menus, though it is still listed in PelbeniaKeys.
    /// </summary>
    public static readonly OptionKey ControllerScheme = new OptionKey(PelbeniaSection, "Controller Scheme", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 1)
        { Label = "Button Scheme", Choices = ["Scheme 1", "Scheme 2"], Description = "Scheme 1: LB pauses, Back turns solo mode on or off. Scheme 2: LB and RB change party member as in the menus, Back pauses, L3 turns solo mode on or off.", Hidden = true };
    /// <summary>
    /// LabelWord is built inline from a number and text rather than taken from GameWords.
    /// </summary>
    public static readonly OptionKey ControllerVibration = new OptionKey(PelbeniaSection, "Controller Vibration", OptionKind.Bool, 1, OptionWriter.Pelbenia)
        { Label = "Controller Vibration", LabelWord = new(42284, "Controller Vibration"), Description = "The controller rumbles for explosions, critical hits and other big moments." };
    /// <summary>
    /// Bool with default 0, so edge turning starts off.
    /// </summary>
    public static readonly OptionKey ScreenEdgeTurning = new OptionKey(PelbeniaSection, "Screen Edge Turning", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { GameplayPage = true, Label = "Screen Edge Camera Turning", Description = "Moving the mouse to the left or right screen edge turns the camera." };
    /// <summary>
    /// Stores metres: ChoiceValues maps "20 m" to 20 within the 5 to 30 range, with default 10.
    /// ChoicesTranslated is left unset here, unlike the percentage entries.
    /// </summary>
    public static readonly OptionKey TargetRange = new OptionKey(PelbeniaSection, "Target Range", OptionKind.Int, 10, OptionWriter.Pelbenia, 5, 30)
    {
        Label = "Target Range",
        Choices = ["5 m", "10 m", "15 m", "20 m", "25 m", "30 m"],
        ChoiceValues = [5, 10, 15, 20, 25, 30],
        Description = "Ports the Xbox feature that controls how far away neutral targets can be selected.",
    };
    public static readonly OptionKey ShowFps = new OptionKey(PelbeniaSection, "Show FPS", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { Label = "Show FPS", Description = "Shows the frame rate in a corner of the screen." };
    public static readonly OptionKey HideWeaponsWhenSeated = new OptionKey(PelbeniaSection, "Hide Weapons When Seated", OptionKind.Bool, 1, OptionWriter.Pelbenia)
        { Label = "Hide Weapons When Seated", Description = "Characters who sit down don't show their weapons." };
    /// <summary>
    /// The only entry that sets OnlyIn; PelbeniaKeysFor passes every key in PelbeniaKeys through
    /// AppliesTo for the requested game.
    /// </summary>
    public static readonly OptionKey ChooseMedicalTarget = new OptionKey(PelbeniaSection, "Choose Medical Target", OptionKind.Bool, 1, OptionWriter.Pelbenia)
        { Label = "Choose Medical Target", Description = "Using a medical item asks which party member it is for.", OnlyIn = GameKind.TSL };
    /// <summary>
    /// Surround is offered only while the output device is not reported to lack it.
    /// </summary>
    public static readonly OptionKey SpeakerSetup = new OptionKey(PelbeniaSection, "Speaker Setup", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 3)
    {
        Label = "Speaker Setup",
        Choices = ["Auto", "Headphones", "Stereo", "Surround"],
        Offered = choice => Audio.SpeakerSetupRules.Offered((Audio.SpeakerSetup)choice, Audio.SpeakerSetupRules.DeviceSurround),
        Description = "How sound is mixed for your speakers. Auto follows the output device.",
    };
    /// <summary>
    /// Bool with default 0, so mono mixing starts off.
    /// </summary>
    public static readonly OptionKey MonoAudio = new OptionKey(PelbeniaSection, "Mono Audio", OptionKind.Bool, 0, OptionWriter.Pelbenia)
        { Label = "Mono Audio", Description = "Mixes all sound into one channel." };
    /// <summary>
    /// Three choices over a 0 to 2 range, with default 0 (Vanilla).
    /// </summary>
    public static readonly OptionKey StoreConfirmations = new OptionKey(PelbeniaSection, "Store Confirmations", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 2)
        { Label = "Store Confirmations", Choices = ["Vanilla", "Expensive Items", "Never"], Description = "Asks before you buy or sell a costly item. Expensive Items asks only for the costliest ones." };
    /// <summary>
    /// Hidden as well. Choice 0 is labelled Pelbenia.
    /// </summary>
    public static readonly OptionKey SavesFolder = new OptionKey(PelbeniaSection, "Saves Folder", OptionKind.Int, 0, OptionWriter.Pelbenia, 0, 1)
        { Label = "Save Folder", Choices = ["Pelbenia", "Original"], Description = "Where saves are kept: Pelbenia's own folder, or the game's, shared with the original game.", Hidden = true };

    /// <summary>
    /// Reflection picks up every public static OptionKey field, including ones not listed in
    /// SaveOrder or PelbeniaKeys. MoviesShown is a list, not an OptionKey field, so it is appended
    /// explicitly. The GetFields order is not guaranteed by the runtime, so Index values should not
    /// be persisted.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> All = typeof(OptionsSchema)
        .GetFields(BindingFlags.Static | BindingFlags.Public)
        .Where(f => f.FieldType == typeof(OptionKey))
        .Select(f => (OptionKey)f.GetValue(null)!)
        .Concat(MoviesShown).ToArray();

    // The order the game writes them in.
    public static readonly IReadOnlyList<OptionKey> SaveOrder = new List<OptionKey>
    {
        CombatMovement, ReverseMinigameYAxis, ReverseMouseButtons, EnableScreenShot,
        GuisInScreenShot, AutoSave, MouseLook, AutoLevelUpNpcs, DifficultyLevel,
        MouseSensitivity, EnableMouseTeleporting, StatusSummary, FloatingNumbers,
        MiniMap, Subtitles, TutorialPopups, HideUnequippable, UseSmallFonts,
        HideInGameGui, NewTargetSelected, ActionMenu, PartyKilled, EnemySighted,
        MineSighted, EndOfCombatRound,
        Brightness, Shadows, SoftShadows, Grass, TextureQuality, AntiAliasing,
        FrameBuffer, Anisotropy, VSync,
        MovieVolume, SoundEffectsVolume, VoiceoverVolume, MusicVolume,
    }.Concat(MoviesShown).Concat(new[] { KeyboardCameraDps, KeyboardCameraAcceleration, KeyboardCameraDeceleration, EnableTooltips })
     .ToArray();

    /// <summary>
    /// Exactly the three SaveTsl entries, in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> ExtendedKeys = [ReverseIngameYAxis, ForceSpeed, Ssao];

    /// <summary>
    /// Exactly the five TslOnly entries, in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> TslMainMenuKeys =
    [CurSithLord, PcGender, AppearanceType, BodyVariation, TextureVariation];

    /// <summary>
    /// A plain string, not an OptionKey. It is in neither All nor any schema list, so Find cannot
    /// return it.
    /// </summary>
    public const string RemovedSpeedBlurKey = "Speed Blur";

    /// <summary>
    /// Seven key names held only as strings. None has an OptionKey, so Find returns null for each
    /// and no schema list contains them.
    /// </summary>
    public static readonly IReadOnlyList<string> RemovedGameplayKeys =
    [ "Level Up Cancel", "Poison Survives Reload", "AI Draws For First Attack",
      "AI Ignores Cutscene Frozen", "Ranged Companion Feats", "Pazaak TSL Rules", "Weapon Sets" ];

    /// <summary>
    /// This is the menu and write order for the [Pelbenia] section. A new Pelbenia key must be added
    /// here as well as declared, or PelbeniaKeysFor will not return it.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> PelbeniaKeys =
    [
        Smaa, FrameRateLimit, ConversationNarrowText, SmallerConversationText,
        ModernConversation, ConversationChoiceNumbers, ThrottleConversationSkip, ContainerEmptyMarker,
        CanopyGlass, Water, Weather, LightsaberBlades, FireEffects, Haze, HolsterWeapons,
        GrassDistance, AdditionalLighting, ShadowStyle, DatapadsReadOnLoot,
        Interface, UiScale, TargetWidget, GlyphStyle, InterfaceFont, TextEncoding, InterfaceLanguage,
        PadInvertCameraY, DisableVerticalCamera, PadCameraSpeed, PadDeadZone, ControllerScheme, ControllerVibration,
        ScreenEdgeTurning, TargetRange, StoreConfirmations, SavesFolder,
        ShowFps, HideWeaponsWhenSeated, ChooseMedicalTarget, SpeakerSetup, MonoAudio,
    ];

    /// <summary>
    /// Runs after every static field initializer, which C# executes in textual order, so All is
    /// complete here. All must stay declared after the last OptionKey field and after MoviesShown.
    /// A field declared later would still be reflected but read as null, and the loop below would
    /// then throw.
    /// </summary>
    static OptionsSchema()
    {
        // Index is the position in All, so the MoviesShown entries take the last eleven values.
        // The same instances sit in SaveOrder and the other lists, so an Index read through any of
        // them agrees with All.
        for (int i = 0; i < All.Count; i++)
            All[i].Index = i;
    }

    /// <summary>
    /// The Pelbenia keys that apply to the given game.
    /// </summary>
    public static IEnumerable<OptionKey> PelbeniaKeysFor(GameKind game) => PelbeniaKeys.Where(k => k.AppliesTo(game));

    /// <summary>
    /// The Pelbenia-section keys of the option groups shown in the Original view, in group order.
    /// </summary>
    public static IEnumerable<OptionKey> PelbeniaScreenKeysFor(GameKind game)
        => PelbeniaOptionGroups.For(game, PelbeniaOptionsView.Original)
            .SelectMany(g => g.Keys)
            .Where(k => k.Section == PelbeniaSection);

    // ---- Lookup ------------------------------------------------------------
    public static OptionKey? Find(string section, string key)
        => All.FirstOrDefault(k => k.Section == section && k.Key == key);
}
