/*
 * Builds and runs the character menu screen. Create loads a packed scene, and _Ready fills its
 * stat tables, experience widgets and level buttons with localized labels. Opened, Refresh and
 * every change of character call ShowCreature, which asks CharacterScreenRules for the creature to
 * show and rewrites every value from it. _canLevel, set there, controls whether the two level
 * buttons can take focus or be pressed, and _focus holds which of them is highlighted. Opened must
 * run before input, because it stores _menu and subscribes to glyph changes; Left and _ExitTree
 * remove that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;
using CharacterScreen = Pelbenia.Game.Gui.CharacterScreen;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The character screen: stat block, alignment, experience, level-up buttons,
/// scripts control, and a turning model.
/// </summary>
public partial class UiCharacterScreen : Control, IUiMenuScreen
{
    /// <summary>
    /// Scene that Create instantiates; its root node must be a UiCharacterScreen.
    /// </summary>
    public const string ScenePath = "res://Ui/Menu/CharacterScreen.tscn";

    /// <summary>Clean STR..CHA labels on TLK rows 211..216.</summary>
    private static readonly (Ability Ability, string Name, int StrRef)[] Abilities =
    [
        (Ability.Strength, "STR", 211),
        (Ability.Dexterity, "DEX", 212),
        (Ability.Constitution, "CON", 213),
        (Ability.Intelligence, "INT", 215),
        (Ability.Wisdom, "WIS", 214),
        (Ability.Charisma, "CHA", 216),
    ];

    /// <summary>
    /// String references passed to _gui.String to get localized labels and captions.
    /// </summary>
    private const int StrengthStrRef = 211;
    private const int ForceStrRef = 1060;
    private const int FortitudeStrRef = 1056;
    private const int ReflexStrRef = 1057;
    private const int WillStrRef = 1058;
    private const int ExperienceStrRef = 1063;
    private const int NeededStrRef = 1064;
    private const int LightStrRef = 42473;
    private const int DarkStrRef = 42474;
    private const int LevelUpStrRef = 1071;
    private const int AutoLevelStrRef = 36812;
    private const int ScriptsStrRef = 1067;

    /// <summary>The level-up buttons read over the turning character.</summary>
    private static readonly Prompt[] PadPrompts =
    [
        new Prompt("", PadButton.South, Context: InputContexts.PCGUI),
        new Prompt("", PadButton.North, Context: InputContexts.PCGUI),
    ];

    private GameWorld _world;
    private GuiResources _gui;
    private GameMenu _owner;
    private PelbeniaMenu _menu;
    private CharacterPreview _preview;
    private UiAlignmentMeter _align;
    private UiStatTable _attributes;
    /// <summary>
    /// Row height as the scene sets it, kept so ShowCreature can shrink the table for three classes
    /// and restore it afterwards.
    /// </summary>
    private float _attributeRowHeight;
    /// <summary>
    /// One row per class, so at most three classes are listed.
    /// </summary>
    private readonly UiStatRow[] _classRows = new UiStatRow[3];
    private readonly UiStatRow[] _abilityRows = new UiStatRow[6];
    private UiStatRow _vitality;
    private UiStatRow _force;
    private UiStatRow _defense;
    private UiStatRow _fortitude;
    private UiStatRow _reflex;
    private UiStatRow _will;
    private UiText _xp;
    private UiText _needed;
    private UiText _neededLabel;
    private UiBar _xpBar;
    private UiButton _levelUp;
    private UiButton _autoLevel;
    private Control _levelPanel;
    /// <summary>
    /// Index 0 is level-up and 1 is auto-level; Press, FocusButton and PadPrompts all rely on this
    /// order.
    /// </summary>
    private readonly UiButton[] _buttons = new UiButton[2];
    /// <summary>
    /// Created once and reused, so the same delegate instance can later be removed from
    /// Glyphs.Changed.
    /// </summary>
    private Action _modeChanged;
    private bool _canLevel;
    /// <summary>
    /// -1 means no button is focused; otherwise it is an index into _buttons.
    /// </summary>
    private int _focus = -1;
    /// <summary>
    /// Reused buffer of button rectangles, rebuilt on every MoveFocus.
    /// </summary>
    private readonly List<FocusRect> _buttonRects = new(2);
    private readonly List<Prompt> _prompts = new(3);
    /// <summary>
    /// Creature from the last ShowCreature, kept for Describe; it can be null.
    /// </summary>
    private CreatureObject _shown;
    private UiScriptsBox _scripts;
    /// <summary>
    /// Stays empty until _Ready reads the aiscripts table, and ScriptsHintShown is false while it
    /// is empty.
    /// </summary>
    private IReadOnlyList<AiScriptRow> _scriptRows = [];

    public Control Control => this;
    private InGameMenuState State => _world.Campaign.Menu;

    /// <summary>Builds the screen over a GameWorld.</summary>
    internal static UiCharacterScreen Create(GameWorld world, GuiResources gui, GameMenu owner)
    {
        // Instantiating does not add the node to the tree, so these fields are set before _Ready
        // runs once the caller adds the screen.
        var screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiCharacterScreen>();
        screen._world = world;
        screen._gui = gui;
        screen._owner = owner;
        return screen;
    }

    public override void _Ready()
    {
        // Each lookup tolerates a missing node; every later use checks for null.
        _align = GetNodeOrNull<UiAlignmentMeter>("Preview/Align");
        if (GetNodeOrNull<UiStatTable>("Attributes") is { } table)
        {
            _attributes = table;
            _attributeRowHeight = table.RowHeight;
            // Three class rows come first, then six ability rows, and the first ability row starts
            // a new group.
            _classRows[0] = table.Add("");
            _classRows[1] = table.Add("");
            _classRows[2] = table.Add("");
            for (var i = 0; i < Abilities.Length; i++)
            {
                _abilityRows[i] = table.Add("", groupStart: i == 0);
            }
        }

        if (GetNodeOrNull<UiStatTable>("Vitals") is { } vitals)
        {
            _vitality = vitals.Add("");
            _force = vitals.Add("");
            _defense = vitals.Add("");
            // Saves start a new group under vitality, force and defense.
            _fortitude = vitals.Add("", groupStart: true);
            _reflex = vitals.Add("");
            _will = vitals.Add("");
        }

        _xp = GetNodeOrNull<UiText>("Experience/Value");
        _needed = GetNodeOrNull<UiText>("Experience/NeededValue");
        _xpBar = GetNodeOrNull<UiBar>("Experience/Bar");
        _levelPanel = GetNodeOrNull<Control>("Preview/LevelPanel");
        _buttons[0] = _levelUp = GetNodeOrNull<UiButton>("Preview/LevelPanel/LevelUp");
        _buttons[1] = _autoLevel = GetNodeOrNull<UiButton>("Preview/LevelPanel/AutoLevel");
        // In the editor the world and resources are not set, so setup stops after the node
        // lookups.
        if (Engine.IsEditorHint())
        {
            return;
        }

        _scriptRows = ScriptSelectRules.Rows(_world.Data.TryGet2DA("aiscripts"));

        for (var i = 0; i < Abilities.Length; i++)
        {
            if (_abilityRows[i] is { } ability)
            {
                ability.Label = _gui.String(Abilities[i].StrRef);
            }
        }

        SetLabel(_vitality, CommonStrRefs.Vitality);
        SetLabel(_force, ForceStrRef);
        SetLabel(_defense, CommonStrRefs.Defense);
        SetLabel(_fortitude, FortitudeStrRef);
        SetLabel(_reflex, ReflexStrRef);
        SetLabel(_will, WillStrRef);
        if (GetNodeOrNull<UiText>("Experience/Label") is { } xpLabel)
        {
            xpLabel.Text = _gui.String(ExperienceStrRef);
        }

        // The assignment inside the test keeps the label so ShowCreature can toggle its visibility
        // with the needed value.
        if ((_neededLabel = GetNodeOrNull<UiText>("Experience/NeededLabel")) is { } needed)
        {
            needed.Text = _gui.String(NeededStrRef);
        }

        if (_align is not null)
        {
            _align.TopCaption = _gui.String(LightStrRef);
            _align.BottomCaption = _gui.String(DarkStrRef);
        }

        if (_levelUp is not null)
        {
            _levelUp.Label = _gui.String(LevelUpStrRef);
        }

        if (_autoLevel is not null)
        {
            _autoLevel.Label = _gui.String(AutoLevelStrRef);
        }

        for (var i = 0; i < _buttons.Length; i++)
        {
            // Copy of the loop variable so each handler captures its own index rather than the
            // final value of i.
            var index = i;
            if (_buttons[i] is { } button)
            {
                button.Hovered += _ => FocusButton(index, sound: true);
                button.Pressed += _ => Press(index);
            }
        }

        if (GetNodeOrNull<Control>("Preview/Mask/View") is { } view)
        {
            // Model scene comes from the owner; the preview fills the masked view.
            _preview = new CharacterPreview { Scene = _owner.BuildModel("charrec_light") };
            view.AddChild(_preview);
            _preview.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        }
    }

    private void SetLabel(UiStatRow row, int strRef)
    {
        if (row is not null)
        {
            row.Label = _gui.String(strRef);
        }
    }

    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        foreach (var button in _buttons)
        {
            if (button is not null)
            {
                button.Glyphs = menu.Glyphs;
            }
        }

        // Removes any earlier handler before adding it, so reopening on the same menu registers it
        // once.
        Unsubscribe();
        _modeChanged ??= () =>
        {
            ShowButtons();
            UpdatePrompts();
        };
        menu.Glyphs.Changed += _modeChanged;
        // Focus is reset here; ShowCreature then sets it to 0 if the level buttons are available.
        _focus = -1;
        MenuPartyControls.Opened(_world, State.CharacterHub);
        ShowCreature();
    }

    public void Refresh() => ShowCreature();

    public void Left()
    {
        Unsubscribe();
        // The scripts box exists only if OpenScripts was called.
        _scripts?.Close();
    }

    public override void _ExitTree() => Unsubscribe();

    private void Unsubscribe()
    {
        if (_menu is not null && _modeChanged is not null)
        {
            _menu.Glyphs.Changed -= _modeChanged;
        }
    }

    // ------------------------------------------------------------------
    // Input
    // ------------------------------------------------------------------

    public bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        // Key repeats are ignored except for arrows, so focus can auto-repeat while Enter, X and
        // ChangeChar fire once per press.
        var arrow = key.Keycode is Key.Left or Key.Up or Key.Right or Key.Down;
        if (key.Echo && !arrow)
        {
            return false;
        }

        if (!key.Echo && isAction("ChangeChar"))
        {
            // The ChangeChar action always moves forward by one member.
            ChangeCharacter(1, clicked: false);
            return true;
        }

        switch (key.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                // With no focus (-1), Press returns without acting.
                Press(_focus);
                return true;
            // X opens scripts only while the scripts prompt is offered.
            case Key.X when !key.Echo && ScriptsHintShown:
                OpenScripts();
                return true;
            case Key.Left or Key.Right or Key.Up or Key.Down:
                MoveFocus(key.Keycode switch
                {
                    Key.Left => FocusDirection.Left,
                    Key.Right => FocusDirection.Right,
                    Key.Up => FocusDirection.Up,
                    _ => FocusDirection.Down,
                });
                return true;
            default:
                return false;
        }
    }

    public bool HandleNav(UiNavCommand command)
    {
        var direction = UiNav.Direction(command);
        if (direction is not null)
        {
            return true;
        }

        switch (command)
        {
            case UiNavCommand.Accept:
                // Pad buttons press the level buttons directly by index, regardless of the current
                // focus.
                Press(0);
                return true;
            case UiNavCommand.Tertiary:
                Press(1);
                return true;
            case UiNavCommand.Secondary when ScriptsHintShown:
                OpenScripts();
                return true;
            case UiNavCommand.PrevMember:
            case UiNavCommand.NextMember:
                // Falls back to a step of 1 when no menu is set.
                ChangeCharacter(_menu?.MemberFor(command) ?? 1, clicked: false);
                return true;
            default:
                return false;
        }
    }

    public void Scroll(float referencePixels)
    {
    }

    public void PartyPressed(int index) => ChangeCharacter(index, clicked: true);

    // ------------------------------------------------------------------
    // Buttons and navigation
    // ------------------------------------------------------------------

    private void FocusButton(int index, bool sound)
    {
        // Ignored while levelling is unavailable, for the button already focused, or for an index
        // outside 0..1.
        if (!_canLevel || index == _focus || index < 0 || index >= _buttons.Length)
        {
            return;
        }

        if (sound)
        {
            GuiControlNode.PlaySound(GuiSound.SelChange);
        }

        _focus = index;
        ShowButtons();
        UpdatePrompts();
    }

    private void MoveFocus(FocusDirection direction)
    {
        if (!_canLevel)
        {
            return;
        }

        // Rectangles are rebuilt from the current button positions. A missing button gets a
        // default rectangle, and the predicate keeps it from being chosen.
        _buttonRects.Clear();
        foreach (var button in _buttons)
        {
            _buttonRects.Add(button is null
                ? default
                : new FocusRect(button.Position.X, button.Position.Y, button.Size.X, button.Size.Y));
        }

        // A negative result means there is no button in that direction, and focus stays where it
        // is.
        var next = FocusNavigation.Next(_buttonRects, _focus, direction, i => _buttons[i] is not null);
        if (next >= 0)
        {
            FocusButton(next, sound: true);
        }
    }

    private void Press(int index)
    {
        if (!_canLevel || index < 0 || index >= _buttons.Length)
        {
            return;
        }

        // Pressing also moves focus to the pressed button, silently, before the select sound.
        FocusButton(index, sound: false);
        GuiControlNode.PlaySound(GuiSound.Select);
        if (index == 0)
        {
            LevelUp();
        }
        else
        {
            AutoLevel();
        }
    }

    /// <summary>
    /// Opens the level-up screen over the targeted character.
    /// </summary>
    private void LevelUp()
    {
        // Rules pick the target; a null target means there is nothing to level.
        var leader = CharacterScreenRules.LevelUpTarget(_world, State);
        if (leader is null)
        {
            return;
        }

        _owner.OpenLevelUp(leader, true);
    }

    private void AutoLevel()
    {
        var leader = CharacterScreenRules.LevelUpTarget(_world, State);
        if (leader is null)
        {
            return;
        }

        // Placeholders take the current total and the target level; for example, totals 4 and 7
        // turn "<CUSTOM0>" into 4 and "<CUSTOM1>" into 7.
        var levels = LevelRules.TotalLevel(leader);
        var target = LevelRules.AutoLevelTarget(_world, leader);
        var message = _gui.String(CharacterScreen.AutoLevelQuestionStrRef)
            .Replace("<CUSTOM0>", levels.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("<CUSTOM1>", target.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        var confirm = _owner.Confirm;
        // Without a confirm dialog the auto-level goes ahead as if confirmed.
        if (confirm is null)
        {
            Resolve(true);
            return;
        }

        GuiControlNode.PlaySound(2);
        confirm.Show(message, true, Resolve);
        return;

        void Resolve(bool yes)
        {
            // The answer can arrive after the character changed, so the target is checked again
            // and a stale answer does nothing.
            if (!yes || CharacterScreenRules.LevelUpTarget(_world, State) != leader)
            {
                return;
            }

            // AutoLevelUp returns the number of levels gained; the screen then redraws from the
            // new levels.
            var levelsGained = _world.AutoLevelUp(leader, false);
            ConsoleLog.Print($"auto level-up: {leader} +{levelsGained} levels, now {LevelRules.TotalLevel(leader)}");
            ShowCreature();
        }
    }

    private void UpdatePrompts()
    {
        if (_menu is null)
        {
            return;
        }

        // The scripts prompt, when offered, comes before Close, so it is prompt 0 in that case.
        _prompts.Clear();
        if (ScriptsHintShown)
        {
            _prompts.Add(new Prompt(_gui.String(ScriptsStrRef), PadButton.West, Context: InputContexts.PCGUI, Key: "X"));
        }

        _prompts.Add(new Prompt(_gui.String(CommonStrRefs.Close), PadButton.Start, KeyAction: "GUI", Context: InputContexts.PCGUI));
        // Both shell parts may be missing, so each call is skipped when its part is null.
        _menu.Shell.Prompts?.SetPrompts(_prompts);
        _menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, _menu.Glyphs);
    }

    /// <summary>
    /// Only the West pad prompt, the scripts prompt, responds to a press, which is why
    /// PromptPressed always opens scripts.
    /// </summary>
    public bool PromptActs(int index) =>
        index >= 0 && index < _prompts.Count && _prompts[index].Pad == PadButton.West;

    public void PromptPressed(int index) => OpenScripts();

    /// <summary>
    /// Offered only when script rows exist and AiBehaviours.Shown reports false.
    /// </summary>
    private bool ScriptsHintShown =>
        _scriptRows.Count > 0 && !AiBehaviours.Shown(_world);

    private void OpenScripts()
    {
        // The select sound plays before the checks, so it plays even when no box opens.
        GuiControlNode.PlaySound(GuiSound.Select);
        if (_world.Leader is not { } target || _menu is null)
        {
            return;
        }

        // The box is built on first use and reused afterwards; it targets the world leader.
        _scripts ??= new UiScriptsBox(_world, _gui, _scriptRows);
        _scripts.Open(_menu.Root, _menu.Glyphs, target, _gui.String(ScriptsStrRef));
    }

    // ------------------------------------------------------------------
    // The shown character
    // ------------------------------------------------------------------

    /// <summary>
    /// Tabs and clicks change the shown character.
    /// </summary>
    private void ChangeCharacter(int member, bool clicked)
    {
        var changed = CharacterScreenRules.ChangeCharacter(_world, State, member, clicked);
        // A tab always plays the change sound; a click plays it when the selection changed or the
        // party is being browsed.
        if (changed || !clicked || MenuPartyControls.Browsing(_world))
        {
            GuiControlNode.PlaySound(GuiSound.SelChange);
        }

        if (changed && clicked && !MenuPartyControls.Browsing(_world))
        {
            GuiControlNode.PlaySound(GuiSound.SelChange);
        }

        ShowCreature();
    }

    private void ShowCreature()
    {
        // Stored before the null check, so Describe sees a null creature too. Nothing is drawn
        // before Opened sets _menu.
        _shown = CharacterScreenRules.Shown(_world, State);
        var shown = _shown;
        if (shown is null || _menu is null)
        {
            return;
        }

        _menu.ShowCharacter(shown, State.CharacterHub);
        if (_menu.Shell.Header is { } header)
        {
            header.Title = shown.Name;
        }

        if (_attributes is not null)
        {
            // Three or more classes shrink rows to eight ninths, floored; for example, 36 becomes
            // 32. Fewer classes restore the stored height.
            _attributes.RowHeight = shown.Classes.Count >= 3
                ? MathF.Floor(_attributeRowHeight * 8f / 9f)
                : _attributeRowHeight;
        }

        for (var i = 0; i < _classRows.Length; i++)
        {
            if (_classRows[i] is not { } row)
            {
                continue;
            }

            // Rows past the class count are hidden; with two classes, the third row is hidden.
            row.Visible = i < shown.Classes.Count;
            if (row.Visible)
            {
                var (classId, level) = shown.Classes[i];
                row.Label = AbilityText.ClassName(_world.Data, classId);
                row.Value = level.ToString(CultureInfo.InvariantCulture);
            }
        }

        for (var i = 0; i < Abilities.Length; i++)
        {
            if (_abilityRows[i] is not { } row)
            {
                continue;
            }

            var (score, modifier) = CharacterScreenRules.Ability(_world, shown, Abilities[i].Ability);
            row.Value = score.Text;
            // Colour roles come from the score and modifier colours the rules return.
            row.ValueRole = UiStatPanel.RoleOf(score.Color);
            row.Detail = modifier.Text;
            row.DetailRole = UiStatPanel.RoleOf(modifier.Color);
        }

        _vitality?.SetStat(CharacterScreenRules.Vitality(shown));
        var forcePoints = CharacterScreenRules.ForcePoints(_world, shown);
        if (_force is not null)
        {
            // The rules return null for a creature without force points, and the row is hidden.
            _force.Visible = forcePoints is not null;
            if (forcePoints is { } points)
            {
                _force.SetStat(points);
            }
        }

        _defense?.SetStat(CharacterScreenRules.Defense(_world, shown));
        _fortitude?.SetStat(CharacterScreenRules.Save(_world, shown, CharacterRules.Save.Fortitude));
        _reflex?.SetStat(CharacterScreenRules.Save(_world, shown, CharacterRules.Save.Reflex));
        _will?.SetStat(CharacterScreenRules.Save(_world, shown, CharacterRules.Save.Will));
        if (_align is not null)
        {
            // GoodEvil is divided by 100 for the meter; a value of 75 gives 0.75.
            _align.Value = shown.GoodEvil / 100f;
        }

        var next = CharacterRules.ExperienceForNextLevel(_world, shown);
        if (_xp is not null)
        {
            _xp.Text = shown.Experience.ToString(CultureInfo.InvariantCulture);
        }

        if (_needed is not null)
        {
            // With no next-level figure the value is emptied and hidden, together with its label.
            _needed.Text = next?.ToString(CultureInfo.InvariantCulture) ?? "";
            _needed.Visible = next is not null;
        }

        // The Needed value and its label share visibility.
        if (_neededLabel is not null)
        {
            _neededLabel.Visible = next is not null;
        }

        // Computed before the bar and buttons so both reflect it; the bar uses the LevelUp colour
        // when a level is available.
        _canLevel = CharacterScreenRules.ShowsLevelUpButtons(_world, State, shown);
        if (_xpBar is not null)
        {
            _xpBar.Value = CharacterScreenRules.ExperienceBarFill(_world, shown);
            _xpBar.FillRole = _canLevel ? UiColorRole.LevelUp : UiColorRole.Accent;
        }
        _preview?.Show(
            _owner.CreateCreature(shown),
            CharacterScreen.PoseFor(shown),
            CharacterScreen.SceneAnimationFor(shown.GoodEvil),
            CharacterScreen.CameraHookFor(shown));

        // Without levelling, focus is cleared. Otherwise an existing focus is kept, and none
        // becomes the first button.
        if (!_canLevel)
        {
            _focus = -1;
        }
        else if (_focus < 0)
        {
            _focus = 0;
        }

        ShowButtons();
        UpdatePrompts();
    }

    private void ShowButtons()
    {
        // The panel hides, and the buttons disable together, when no level is available; only the
        // _focus button is marked focused.
        if (_levelPanel is not null)
        {
            _levelPanel.Visible = _canLevel;
        }

        for (var i = 0; i < _buttons.Length; i++)
        {
            if (_buttons[i] is { } button)
            {
                button.Disabled = !_canLevel;
                button.Focused = _canLevel && i == _focus;
                button.Prompt = PadPrompts[i];
            }
        }
    }

    // ------------------------------------------------------------------
    // Description
    // ------------------------------------------------------------------

    /// <summary>What the screen shows, in one readable string.</summary>
    public string Describe()
    {
        // Snapshot text of the visible state, built from widget values rather than recomputed from
        // rules.
        var text = new StringBuilder().Append("character: shown=\"")
            .Append(_shown?.Name)
            .Append("\" header=\"")
            .Append(_menu?.Shell.Header?.Title)
            .Append('"');
        for (var i = 0; i < Abilities.Length; i++)
        {
            if (_abilityRows[i] is { } row)
            {
                text.Append(' ')
                    .Append(Abilities[i].Name.ToLowerInvariant())
                    .Append('=')
                    .Append(row.Value)
                    .Append(RoleName(row.ValueRole))
                    .Append('(')
                    .Append(row.Detail)
                    .Append(RoleName(row.DetailRole))
                    .Append(')');
            }
        }

        return text.Append(" vitality=")
            .Append(_vitality?.Value)
            .Append(RoleName(_vitality?.ValueRole ?? UiColorRole.BodyText))
            .Append(" force=")
            .Append(_force is { Visible: true } f ? f.Value : "-")
            .Append(" defense=")
            .Append(_defense?.Value)
            .Append(RoleName(_defense?.ValueRole ?? UiColorRole.BodyText))
            .Append(" saves=")
            .Append(_fortitude?.Value)
            .Append(RoleName(_fortitude?.ValueRole ?? UiColorRole.BodyText))
            .Append('/')
            .Append(_reflex?.Value)
            .Append(RoleName(_reflex?.ValueRole ?? UiColorRole.BodyText))
            .Append('/')
            .Append(_will?.Value)
            .Append(RoleName(_will?.ValueRole ?? UiColorRole.BodyText))
            .Append(" align=")
            .Append(_shown?.GoodEvil)
            .Append(" xp=")
            .Append(_xp?.Text)
            .Append('/')
            .Append(_needed?.Text)
            .Append(" needed=")
            .Append((_needed is { Visible: true } || _neededLabel is { Visible: true }) ? "shown" : "hidden")
            .Append(" xpbar=")
            .Append((_xpBar?.Value ?? 0f).ToString("0.00", CultureInfo.InvariantCulture))
            .Append(" levelup=")
            .Append(_canLevel ? 1 : 0)
            .Append(" focus=")
            .Append(_focus < 0 ? "-" : (string)_buttons[_focus]?.Name)
            .Append(" prompts=\"")
            .Append(PromptText())
            .Append("\" scripts=")
            .Append(_scripts?.Describe() ?? "closed")
            .ToString();
    }

    /// <summary>
    /// Only Combat and Friendly roles add a suffix, ",red" or ",green"; every other role adds
    /// nothing.
    /// </summary>
    private static string RoleName(UiColorRole role) => role switch
    {
        UiColorRole.Combat => ",red",
        UiColorRole.Friendly => ",green",
        _ => "",
    };

    /// <summary>
    /// Prompt labels joined by ", ", each marked "(disabled)" when disabled.
    /// </summary>
    private string PromptText()
    {
        var text = new StringBuilder();
        foreach (var prompt in _prompts)
        {
            text.Append(text.Length > 0 ? ", " : "")
                .Append(prompt.Label)
                .Append(prompt.Disabled ? " (disabled)" : "");
        }

        return text.ToString();
    }
}
