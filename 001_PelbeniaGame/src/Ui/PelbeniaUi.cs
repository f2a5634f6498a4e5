using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Ui;

///<summary>The game's UI: which screens speak it, the registry that decides it, and the
///option-reacting. A call site asks Uses.</summary>
internal static class PelbeniaUi
{
    ///<summary>The game options the interface choice reads.</summary>
    private static GameOptions? _options;
    public static GameOptions? Options
    {
        get => _options;
        set
        {
            // Unhooks the previous options first, so only the current options drive the font and
            // the log, and assigning the same options twice leaves a single handler.
            if (_options is not null) _options.Changed -= OnOptionChanged;
            _options = value;
            if (_options is not null) _options.Changed += OnOptionChanged;
            // The font is applied at assignment too, not only on change; with options cleared to
            // null it falls back to Default.
            UiFonts.Face = _options?.Pelbenia.InterfaceFont ?? InterfaceFont.Default;
        }
    }

    ///<summary>Follows a changed interface font and logs a changed interface.</summary>
    private static void OnOptionChanged(OptionKey key)
    {
        // Only the font needs pushing here. Interface is read afresh on every Uses call, so an
        // interface change takes effect on the next request and is only logged.
        if (key == OptionsSchema.InterfaceFont && _options is not null)
        {
            UiFonts.Face = _options.Pelbenia.InterfaceFont;
            ConsoleLog.Print($"ui: font {UiFonts.Face}");
        }
        else if (key == OptionsSchema.Interface)
        {
            ConsoleLog.Print($"ui: interface {Interface}");
        }
    }

    ///<summary>Every routable screen, each registered to the Pelbenia interface.</summary>
    private static UiScreenRegistry NewRegistry()
    {
        var registry = new UiScreenRegistry();
        registry.RegisterPelbenia(UiScreen.HoloMap);
        registry.RegisterPelbenia(UiScreen.MessageBox);
        registry.RegisterPelbenia(UiScreen.Tutorial);
        registry.RegisterPelbenia(UiScreen.Datapad);
        registry.RegisterPelbenia(UiScreen.Container);
        registry.RegisterPelbenia(UiScreen.Store);
        registry.RegisterPelbenia(UiScreen.Journal);
        registry.RegisterPelbenia(UiScreen.Conversation);
        registry.RegisterPelbenia(UiScreen.ComputerPanel);
        registry.RegisterPelbenia(UiScreen.Bark);
        registry.RegisterPelbenia(UiScreen.DialogueLog);
        registry.RegisterPelbenia(UiScreen.LetterText);
        registry.RegisterPelbenia(UiScreen.HelpBook);
        registry.RegisterPelbenia(UiScreen.PartySelection);
        registry.RegisterPelbenia(UiScreen.Upgrade);
        registry.RegisterPelbenia(UiScreen.ItemStation);
        registry.RegisterPelbenia(UiScreen.GalaxyMap);
        registry.RegisterPelbenia(UiScreen.Pazaak);
        registry.RegisterPelbenia(UiScreen.Flash);
        registry.RegisterPelbenia(UiScreen.LevelUp);
        registry.RegisterPelbenia(UiScreen.Credits);
        registry.RegisterPelbenia(UiScreen.InlineMovie);
        registry.RegisterPelbenia(UiScreen.ArchetypeChoice);
        registry.RegisterPelbenia(UiScreen.SaveLoad);
        registry.RegisterPelbenia(UiScreen.SaveLoad);
        registry.RegisterPelbenia(UiScreen.CharacterCreation);
        registry.RegisterPelbenia(UiScreen.ClassSelection);
        registry.RegisterPelbenia(UiScreen.CharGenMain);
        registry.RegisterPelbenia(UiScreen.CharGenPortrait);
        registry.RegisterPelbenia(UiScreen.CharGenName);
        registry.RegisterPelbenia(UiScreen.CharGenSteps);
        registry.RegisterPelbenia(UiScreen.Hud);
        registry.RegisterPelbenia(UiScreen.LoadingScreen);
        registry.RegisterPelbenia(UiScreen.StatusSummary);
        registry.RegisterPelbenia(UiScreen.SwoopHud);
        registry.RegisterPelbenia(UiScreen.MainMenu);
        registry.RegisterPelbenia(UiScreen.GameMenu);
        registry.RegisterPelbenia(UiScreen.Options);
        return registry;
    }

    ///<summary>The interface design the options choose. Defaults to Original with no
    ///options yet.</summary>
    public static UiInterface Interface => Options?.Pelbenia.Interface ?? UiInterface.Original;

    ///<summary>The reply-number mode: whether numbers are shown for choosing a reply,
    ///given the option and the current input mode.</summary>
    public static bool ShowsReplyNumbers =>
        ReplySelection.ShowsNumbers(Options?.Pelbenia.ConversationChoiceNumbers ?? ReplyNumbersMode.OnKeyboard,
            InputMode.Instance?.Mode ?? Pelbenia.Core.Input.InputModeKind.MouseKeyboard);

    ///<summary>Whether a screen speaks Pelbenia (the registry's verdict).</summary>
    public static bool Uses(UiScreen screen) => Registry.Choose(Interface, screen) == UiInterface.Pelbenia;

    ///<summary>The UI scale setting, a whole percent. Defaults 100 with no options yet.</summary>
    public static int ScalePercent => Options?.Pelbenia.UiScalePercent ?? 100;

    ///<summary>The UI's scale factor for a viewport (Core's UiScale.Factor).</summary>
    public static float Scale(Viewport viewport)
    {
        // The visible rect is what gets measured, not the window size, so all three helpers scale
        // to the area actually shown.
        Vector2 size = viewport.GetVisibleRect().Size;
        // ScalePercent is read on every call, so a changed scale option applies at the next layout
        // without any event.
        return UiScale.Factor(size.X, size.Y, ScalePercent);
    }

    ///<summary>The scale factor that fits need within the viewport (UiScale.FitFactor).</summary>
    public static float FitScale(Viewport viewport, Vector2 need)
    {
        Vector2 size = viewport.GetVisibleRect().Size;
        return UiScale.FitFactor(size.X, size.Y, ScalePercent, need.X, need.Y);
    }

    ///<summary>The rectangle the UI paints in, inset from the visible edges and
    ///optionally capped at an aspect ratio (UiScale.SafeArea).</summary>
    public static Rect2 SafeArea(Viewport viewport, float inset = 0.03f, float? maxAspect = null)
    {
        Vector2 size = viewport.GetVisibleRect().Size;
        UiRect area = UiScale.SafeArea(size.X, size.Y, inset, maxAspect);
        return new Rect2(area.X, area.Y, area.Width, area.Height);
    }

    ///<summary>The screen registry: which UI speaks each screen.</summary>
    public static UiScreenRegistry Registry { get; } = NewRegistry();
}
