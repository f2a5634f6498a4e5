using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.World;
using Godot;
using System.Linq;
using System;
using System.Collections.Generic;
using Pelbenia.Game.Ui;

namespace Pelbenia.Game.Gui.CharGen;

/// scrmaincg.cpp — the container the quick/custom panels are carded
/// into: the shared `maincg` GUI with the character planes
/// (portrait, stats, class, name) plus the quick-or-custom chooser
/// (`qorcpnl`), each guide panel (`quickpnl` / `custpnl`) with its
/// step buttons, and the level-up flow's own `leveluppnl`. Show/hide
/// only.
public sealed class MainCgScreen
{
    private readonly CharGenContext _context;
    private readonly GuiView? _view;
    private readonly CharacterPreview? _model;
    private readonly Dictionary<CharGenPanel, GuiView?> _panels = new();
    private NewCharacter? _character;
    /// <summary>
    /// `leveluppnl`: the step names with their numbers
    /// (`LBL_NUM1..5`) beside them.
    /// </summary>
    private GuiView? _levelUpPanel;
    private bool _levelUpPanelBuilt;
    private LevelUpSession? _session;
    private LevelUpSession? _modelSession;
    private GameWorld? _world;
    private int _step;

    public MainCgScreen(CharGenContext context)
    {
        _context = context;
        // The main GUI is fetched visible; every other view here starts hidden and is only shown
        // by Open, OpenLevelUp or Close.
        _view = context.View("maincg", true);
        // The old/new comparison labels and the arrows are hidden once and never shown again by
        // this class; only the level row is toggled per mode.
        CharGenContext.Show(_view, false, "LBL_LEVEL", "LBL_LEVEL_VAL", "OLD_LBL", "NEW_LBL",
            "OLD_VIT_LBL", "OLD_DEF_LBL", "NEW_VIT_LBL", "NEW_DEF_LBL", "VIT_ARROW_LBL", "DEF_ARROW_LBL",
            "OLD_FORT_LBL", "OLD_REFL_LBL", "OLD_WILL_LBL", "FORT_ARROW_LBL", "REFL_ARROW_LBL", "WILL_ARROW_LBL");
        if (_view?.Find("PORTRAIT_LBL") is { } portrait) portrait.HideFill = true;
        // The character model, stood up in step with Appearance (see
        // Refresh).
        if (_view is not null) _model = context.Preview(_view, "MODEL_LBL", "charrec_light");

        // Each panel is stored even when the view comes back null, so later lookups by
        // CharGenPanel never miss a key.
        var quickOrCustom = _panels[CharGenPanel.QuickOrCustom] = context.View("qorcpnl", false);
        CharGenContext.OnClick(quickOrCustom, "QUICK_CHAR_BTN", () => QuickChosen?.Invoke());
        CharGenContext.OnClick(quickOrCustom, "CUST_CHAR_BTN", () => CustomChosen?.Invoke());
        // The chooser's pages describe themselves on hover.
        CharGenContext.OnHover(quickOrCustom, "QUICK_CHAR_BTN", () =>
            CharGenContext.SetDescription(quickOrCustom, "LB_DESC", context.String(241)));
        CharGenContext.OnHover(quickOrCustom, "CUST_CHAR_BTN", () =>
            CharGenContext.SetDescription(quickOrCustom, "LB_DESC", context.String(242)));
        CharGenContext.OnClick(quickOrCustom, "BTN_BACK", () => QuickOrCustomBack?.Invoke());

        foreach (var (id, path, steps) in new[]
        {
            (CharGenPanel.Quick, "quickpnl", QuickSteps),
            (CharGenPanel.Custom, "custpnl", CustomSteps),
        })
        {
            var view = _panels[id] = context.View(path, false);
            for (var i = 0; i < steps.Length; i++)
            {
                // Copied per pass so each click handler reports its own step rather than the
                // loop's final value.
                var index = i;
                // Buttons are numbered from 1 while the step index raised by StepChosen is
                // zero-based: BTN_STEPNAME3 reports 2.
                CharGenContext.OnClick(view, $"BTN_STEPNAME{i + 1}", () => StepChosen?.Invoke(index));
                // The labels beside the step buttons must not soak up
                // their clicks.
                if (view?.Find($"LBL_{i + 1}") is { } label) label.Clickable = false;
            }
            CharGenContext.OnClick(view, "BTN_BACK", () => PanelBack?.Invoke());
            CharGenContext.OnClick(view, "BTN_CANCEL", () => PanelCancel?.Invoke());
        }
    }

    public event Action? QuickChosen, CustomChosen;
    public event Action<int>? StepChosen;
    public event Action? QuickOrCustomBack, PanelBack, PanelCancel;
    public CharGenPanel Panel { get; private set; }
    public bool IsOpen => _view?.Visible ?? false;

    /// <summary>
    /// The visible container whose layout the pad moves through —
    /// null while none is open.
    /// </summary>
    internal GuiView? PadView => !IsOpen ? null
        : _session == null ? _panels.GetValueOrDefault(Panel)
        : _levelUpPanel;

    /// <summary>
    /// The hotspot the pad's <see cref="UiNavCommand.Back"/> (and
    /// Secondary) stands in for — the chooser's back and the guide
    /// panels' cancel.
    /// </summary>
    internal string? PadButtonTag(UiNavCommand command) => (_session, Panel, command) switch
    {
        (null, CharGenPanel.QuickOrCustom, UiNavCommand.Back) => "BTN_BACK",
        (null, CharGenPanel.Quick or CharGenPanel.Custom, UiNavCommand.Secondary) => "BTN_CANCEL",
        _ => null,
    };

    /// <summary>
    /// Where <see cref="UiNavCommand.Back"/> rests between presses —
    /// the pad button's own tag, otherwise the back button.
    /// </summary>
    internal string? PadHintTag(UiNavCommand command) =>
        PadButtonTag(command) ?? (command == UiNavCommand.Back ? "BTN_BACK" : null);

    /// <summary>
    /// The current step's button as the screen highlights it.
    /// </summary>
    internal string? PadSelected => !IsOpen ? null
        : _session is { } session ? $"BTN_STEPNAME{(int)session.Current + 1}"
        : Panel == CharGenPanel.QuickOrCustom ? null
        : $"BTN_STEPNAME{_step + 1}";

    /// <summary>
    /// Quick/custom-mode open (scrmaincg.cpp's SwitchMode): the
    /// chooser or the panel, step name lit and back-arrow greyed on
    /// the first step while the shared planes repeat the character
    /// so far.
    /// </summary>
    public void Open(NewCharacter character, CharGenPanel panel, int step, bool showStats)
    {
        _character = character;
        // Clearing the session switches PadView, PadSelected, HandleKey and the BACK routine over
        // to the quick/custom rules.
        _session = null;
        Panel = panel;
        _step = step;
        if (_view is not null) _view.Visible = true;
        // The title row only names the level-up review; cleared here.
        CharGenContext.SetText(_view, "MAIN_TITLE_LBL", null);
        CharGenContext.Show(_view, false, LevelUpOnly);
        if (_levelUpPanel is not null) _levelUpPanel.Visible = false;
        // Exactly one of the chooser, quick and custom panels is left visible, the one matching
        // the requested panel.
        foreach (var (id, view) in _panels)
            if (view is not null) view.Visible = id == panel;
        if (_panels[CharGenPanel.QuickOrCustom] is { } chooser)
            CharGenContext.SetDescription(chooser, "LB_DESC", "");
        if (panel != CharGenPanel.QuickOrCustom && _panels[panel] is { } carded)
        {
            var names = panel == CharGenPanel.Quick ? QuickSteps : CustomSteps;
            for (var i = 0; i < names.Length; i++)
                CharGenContext.MarkStep(carded, i + 1, i == step);
            if (carded.Find("BTN_BACK") is { } guideBack)
            {
                // On the first step the guide's back looks disabled but stays clickable, so
                // PanelBack still fires.
                guideBack.TextColor = step == 0 ? CharGenContext.DarkBlue : null;
                guideBack.LooksDisabled = step == 0;
            }
        }
        Refresh(showStats);
    }

    /// <summary>
    /// <see cref="UiNavCommand.Accept"/> on a level-up step page: the
    /// current step's choice, as if its button were clicked.
    /// </summary>
    public void ChooseCurrentStep()
    {
        if (_session is { } session) LevelUpStepChosen?.Invoke(session.Current);
    }

    // -- leveluppnl / level-up mode --------------------------------

    public event Action<LevelUpStep>? LevelUpStepChosen;
    public event Action? LevelUpBack, LevelUpCancel;

    /// <summary>
    /// Level-up-mode open: the level-up panel on the shared shell,
    /// the step column with its numbers, the shell's BACK wired
    /// through the round's walk, and the model rebuilt when a new
    /// session begins.
    /// </summary>
    public void OpenLevelUp(LevelUpSession session, GameWorld world,
        Func<CreatureObject, Creature> buildModel)
    {
        // Clearing the character makes Refresh a no-op until Open supplies one again.
        _character = null;
        _session = session;
        _world = world;
        if (_view is not null) _view.Visible = true;
        foreach (var panel in _panels.Values)
            if (panel is not null) panel.Visible = false;
        var levelUpPanel = LevelUpPanel();
        if (levelUpPanel is not null) levelUpPanel.Visible = true;
        CharGenContext.SetText(_view, "MAIN_TITLE_LBL", _context.String(LevelRules.LevelUpTitle));
        CharGenContext.Show(_view, true, LevelUpOnly);
        var creature = session.Creature;
        // The model is rebuilt only when a different session arrives; reopening the same session
        // keeps the current model.
        if (_model is not null && _modelSession != session)
        {
            _modelSession = session;
            // Resetting the shown appearance forces the next quick/custom Refresh to restyle the
            // model, since the level-up model has replaced it.
            _shownAppearance = -2;
            _model.Show(buildModel(creature),
                CharacterScreen.PoseFor(creature),
                CharacterScreen.SceneAnimationFor(creature.GoodEvil),
                CharacterScreen.CameraHookFor(creature));
        }

        RefreshLevelUp();
    }

    private GuiView? LevelUpPanel()
    {
        // The panel is built once and cached, even if the view came back null, so handlers are
        // never wired twice.
        if (_levelUpPanelBuilt) return _levelUpPanel;
        _levelUpPanelBuilt = true;
        var view = _levelUpPanel = _context.View("leveluppnl", false);
        for (var i = 1; i <= 5; i++)
        {
            var step = (LevelUpStep)(i - 1);
            // Only the current step's button reacts; clicks on any other visible step are ignored.
            CharGenContext.OnClick(view, $"BTN_STEPNAME{i}", () =>
            {
                if (_session?.Current == step) LevelUpStepChosen?.Invoke(step);
            });
            // The labels must not soak up the step buttons' clicks.
            if (view?.Find($"LBL_{i}") is { } label) label.Clickable = false;
        }
        CharGenContext.OnClick(view, "BTN_BACK", LevelUpBackRoutine);
        return view;
    }

    private void LevelUpBackRoutine()
    {
        if (_session is not { } session) return;
        // Back walks one step while the session allows it; otherwise it cancels the level-up only
        // if the session says back cancels, and does nothing else.
        if (session.CanGoBack) LevelUpBack?.Invoke();
        else if (session.BackCancels()) LevelUpCancel?.Invoke();
    }

    /// <summary>
    /// The keyboard while one of the two screens is up — Esc walks
    /// the same back the BACK buttons do, Enter activates the current
    /// step's button, and the arrows are swallowed.
    /// </summary>
    public bool HandleKey(InputEventKey key)
    {
        // The chooser has no current step, so its keys fall through to the caller unhandled.
        if (!IsOpen || _session == null && Panel == CharGenPanel.QuickOrCustom) return false;
        switch (key.Keycode)
        {
            // Enter: the current step's own button, whichever of the
            // two screens carries it.
            case Key.Enter or Key.KpEnter:
                PressCurrentStep();
                return true;
            // Esc: back through the same walk the buttons drive.
            case Key.Escape:
                if (_session != null)
                {
                    // The click sound is played by hand because Esc calls the routine directly
                    // instead of clicking the button.
                    GuiControlNode.PlaySound(GuiSound.ButtonDown);
                    LevelUpBackRoutine();
                }
                else PanelBack?.Invoke();
                return true;
            case Key.Left or Key.Up or Key.Right or Key.Down:
                // Arrows are consumed so they cannot move focus elsewhere while the screen is up.
                return true;
        }
        return false;
    }

    /// <summary>
    /// The current step's button on whichever screen carries it.
    /// </summary>
    private void PressCurrentStep()
    {
        var view = _session == null ? _panels.GetValueOrDefault(Panel) : _levelUpPanel;
        var step = _session == null ? _step + 1 : (int)_session.Current + 1;
        // A hidden or disabled step button is not pressed, so Enter then does nothing.
        if (view?.Find($"BTN_STEPNAME{step}") is { Visible: true, Disabled: false } button) button.Click();
    }

    /// <summary>
    /// The shared planes filled from the level-up creature, then the
    /// step column and the back button.
    /// </summary>
    private void RefreshLevelUp()
    {
        if (_session is not { } session || _view is null || _world is null) return;
        var creature = session.Creature;
        CharGenContext.SetText(_view, "LBL_NAME", creature.Name);
        CharGenContext.SetText(_view, "LBL_CLASS", _context.ClassName(session.Plan.ClassId));
        // The shown level is the one being reached: an old total of 4 shows 5.
        CharGenContext.SetText(_view, "LBL_LEVEL_VAL", $"{session.OldTotalLevel + 1}");
        if (_view.Find("PORTRAIT_LBL") is { } portrait)
            portrait.Icon = _context.Gui.Texture(ObjectAppearance.PortraitTexture(_world.Data, creature) ?? "");
        foreach (var (ability, tag) in AbilityTags)
            CharGenContext.SetText(_view, $"{tag}_AB_LBL", $"{creature.Abilities[(int)ability]}");
        CharGenContext.SetText(_view, "LBL_VIT", $"{creature.CurrentHitPoints}");
        CharGenContext.SetText(_view, "LBL_DEF", $"{CharacterRules.Defense(_world, creature)}");
        CharGenContext.SetText(_view, "NEW_FORT_LBL", $"{CharacterScreenRules.BaseSave(_world, creature, CharacterRules.Save.Fortitude)}");
        CharGenContext.SetText(_view, "NEW_REFL_LBL", $"{CharacterScreenRules.BaseSave(_world, creature, CharacterRules.Save.Reflex)}");
        CharGenContext.SetText(_view, "NEW_WILL_LBL", $"{CharacterScreenRules.BaseSave(_world, creature, CharacterRules.Save.Will)}");
        if (_levelUpPanel is not { } view) return;
        for (var i = 1; i <= 5; i++)
        {
            var step = (LevelUpStep)(i - 1);
            var number = session.StepNumber(step);
            // A step shows only where it has a number.
            CharGenContext.Show(view, number > 0,
                $"LBL_{i}", $"LBL_NUM{i}", $"BTN_STEPNAME{i}");
            if (number != 0)
            {
                CharGenContext.SetText(view, $"LBL_NUM{i}", $"{number}");
                CharGenContext.MarkStep(view, i, step == session.Current);
            }
        }
        if (view.Find("BTN_BACK") is { } back)
        {
            // Back is armed when it can either step back or cancel, matching the two branches of
            // LevelUpBackRoutine.
            var armed = session.CanGoBack || session.BackCancels();
            back.Disabled = !armed;
            back.TextColor = armed ? null : CharGenContext.DarkBlue;
        }
    }

    public void Close()
    {
        if (_levelUpPanel is not null) _levelUpPanel.Visible = false;
        if (_view is not null) _view.Visible = false;
        foreach (var panel in _panels.Values)
            if (panel is not null) panel.Visible = false;
    }

    private void Refresh(bool showStats)
    {
        if (_character is not { } character || _view is null) return;
        CharGenContext.SetText(_view, "LBL_NAME", character.Name);
        CharGenContext.SetText(_view, "LBL_CLASS", _context.ClassName(character.ClassId));
        if (_view.Find("PORTRAIT_LBL") is { } portrait)
            portrait.Icon = _context.Portrait(character.Portrait);
        // The values stay blank until the caller asks for the stats.
        foreach (var (ability, tag) in AbilityTags)
            CharGenContext.SetText(_view, $"{tag}_AB_LBL", ValueText(character.Abilities[(int)ability], showStats));
        CharGenContext.SetText(_view, "LBL_VIT", ValueText(character.MaxHitPoints, showStats));
        CharGenContext.SetText(_view, "LBL_DEF", ValueText(character.Defense, showStats));
        CharGenContext.SetText(_view, "NEW_FORT_LBL", ValueText(character.SavingThrow(CharacterRules.Save.Fortitude), showStats));
        CharGenContext.SetText(_view, "NEW_REFL_LBL", ValueText(character.SavingThrow(CharacterRules.Save.Reflex), showStats));
        CharGenContext.SetText(_view, "NEW_WILL_LBL", ValueText(character.SavingThrow(CharacterRules.Save.Will), showStats));
        // The same character, drawn — restyled on Appearance changes
        // only.
        if (_model is not null && character.Appearance != _shownAppearance)
        {
            _shownAppearance = character.Appearance;
            _model.Show(_context.Body(character.Appearance, character.ClassId),
                Stance, CharacterScreen.SceneAnimationFor(50), "camerahook");
        }
    }

    /// <summary>
    /// -2 means no appearance has been shown yet, so the first Refresh always draws the model.
    /// </summary>
    private int _shownAppearance = -2;
    /// <summary>
    /// The pose the plane holds for a new player character —
    /// <see cref="CharacterScreen.PoseFor"/>.
    /// </summary>
    public static string Stance => CharacterScreen.PoseFor(
        new CreatureObject(0, "") { IsPC = true });

    private static readonly (Ability, string)[] AbilityTags =
        [(Ability.Strength, "STR"), (Ability.Dexterity, "DEX"), (Ability.Constitution, "CON"),
            (Ability.Intelligence, "INT"), (Ability.Wisdom, "WIS"), (Ability.Charisma, "CHA")];

    public static readonly CharGenStep[] QuickSteps = CharGenSession.QuickSteps;

    public static readonly CharGenStep[] CustomSteps = CharGenSession.CustomSteps;

    private static readonly string[] LevelUpOnly = ["LBL_LEVEL", "LBL_LEVEL_VAL"];

    private static string ValueText(int value, bool show) => show ? $"{value}" : "";
}
