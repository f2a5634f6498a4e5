/*
 * Hosts one character-creation step at a time: the ability-score and skill screens, and the feat
 * and power screens that share ChainStepState. Open stores the step and a completion callback,
 * sizes the rows, lays out the panels, refreshes and may show a tutorial. Every input path (keys,
 * gamepad commands, list signals, prompt presses) changes the step state and then calls Refresh.
 * Refresh rebuilds the rows, stat panels, description and prompts from that state, so the step
 * object is the only source of truth. Prompts and their actions sit in two parallel lists that
 * PromptPressed indexes. Finish clears the screen before it calls back, so the callback may open
 * the next step at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.CharGen;

/// The creation step screens: ability scores, skills, feats and powers. A row list with a
/// description panel and the stat bars beside it.
public partial class UiStepScreen : Control
{
    /// <summary>
    /// Create loads and instantiates this scene.
    /// </summary>
    public const string ScenePath = "res://Ui/CharGen/StepScreen.tscn";

    /// <summary>
    /// Open applies these row metrics: 72-pixel rows for the attribute and skill lists, 84 for the
    /// chain lists, both with no gap.
    /// </summary>
    private const float PointRowHeight = 72f;
    private const float PointRowGap = 0f;
    private const float ChainRowHeight = 84f;
    private const float ChainRowGap = 0f;

    /// <summary>
    /// Create assigns this before the node enters the tree; outside the editor, _Ready reads
    /// _host.Glyphs right away.
    /// </summary>
    private IUiStepHost _host = null!;

    /// <summary>
    /// _Ready looks these nodes up by path, so the names must match the scene.
    /// </summary>
    private UiItemList _list = null!;
    private UiStatPanel _remaining = null!;
    private UiStatPanel _cost = null!;
    /// <summary>
    /// The third bar shows the modifier on the attribute screen and the class or cross-class label
    /// on the skill screen. It is hidden on the chain screens.
    /// </summary>
    private UiStatPanel _third = null!;
    private UiDescriptionPanel _description = null!;
    /// <summary>
    /// Shows the highlighted chain entry's name and is visible only on the chain screens.
    /// </summary>
    private UiStatPanel _entry = null!;
    private Control _stats = null!;

    /// <summary>
    /// A reused buffer, cleared and refilled on every refresh, then handed to the list.
    /// </summary>
    private readonly List<UiItemRowData> _rows = new();
    /// <summary>
    /// Kept in step with _promptActions by Add: the host shows _prompts[i], and PromptPressed(i)
    /// runs _promptActions[i]. UpdatePrompts clears both lists together.
    /// </summary>
    private readonly List<Prompt> _prompts = new(6);
    private readonly List<Action> _promptActions = new(6);
    /// <summary>
    /// Label results keyed by "gui/tag". The cache is never cleared, so a resolved label lasts for
    /// the life of the node.
    /// </summary>
    private readonly Dictionary<string, string> _labels = new();
    /// <summary>
    /// Each chain slot press records the highlight it found here; OnRowDoubleClicked compares
    /// against it.
    /// </summary>
    private int _highlightBeforePress = -1;
    /// <summary>
    /// The callback given to Open. Close nulls it.
    /// </summary>
    private Action<bool>? _done;
    /// <summary>
    /// Kept so _ExitTree can unsubscribe the same delegate it subscribed.
    /// </summary>
    private Action? _glyphsChanged;

    /// <summary>
    /// The attribute rows in list order, so an index here is a list row index. Row is the prefix of
    /// layout tags such as "STR_LBL".
    /// </summary>
    private static readonly (Ability Ability, string Row)[] AbilityRows =
    {
        (Ability.Strength, "STR"),
        (Ability.Dexterity, "DEX"),
        (Ability.Constitution, "CON"),
        (Ability.Intelligence, "INT"),
        (Ability.Wisdom, "WIS"),
        (Ability.Charisma, "CHA"),
    };

    // The point screens stack the stat bars above the description.
    private const float StatsTop = 22f;
    /// <summary>
    /// The stacked layout puts the stat bars from 22 to 122 and starts the description at 140.
    /// </summary>
    private const float StackedStatsBottom = 122f;
    private const float StackedDescriptionTop = 140f;

    // The feat / power screens: the entry row sits between the stat bar and the description.
    private const float InlineRowHeight = 60f;
    /// <summary>
    /// The chain layout traced: stats end at 82, the entry row spans 98 to 158, and the description
    /// starts at 174.
    /// </summary>
    private const float InlineRowGap = 16f;
    /// <summary>
    /// The space kept between the description's bottom and an obstacle overlapping it.
    /// </summary>
    private const float ObstacleGap = 20f;

    /// <summary>
    /// The screen stays hidden until Open.
    /// </summary>
    internal static UiStepScreen Create(IUiStepHost host)
    {
        UiStepScreen screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiStepScreen>();
        screen._host = host;
        screen.Visible = false;
        return screen;
    }

    /// <summary>
    /// In the editor, only the node lookups run. No signals are wired and the host is never
    /// touched.
    /// </summary>
    public override void _Ready()
    {
        _list = GetNode<UiItemList>("List");
        _remaining = GetNode<UiStatPanel>("Stats/Remaining");
        _cost = GetNode<UiStatPanel>("Stats/Cost");
        _third = GetNode<UiStatPanel>("Stats/Third");
        _description = GetNode<UiDescriptionPanel>("Description");
        _entry = GetNode<UiStatPanel>("Entry");
        _stats = GetNode<Control>("Stats");
        if (Engine.IsEditorHint())
        {
            return;
        }
        _list.ScreenFocus = true;
        _list.Interactive = true;
        _list.RowHovered += OnRowHovered;
        _list.RowPressed += OnRowPressed;
        _list.RowStepPressed += OnRowStepPressed;
        _list.RowChainSlotPressed += OnChainSlotPressed;
        _list.RowDoubleClicked += OnRowDoubleClicked;
        _description.Glyphs = _host.Glyphs;
        // Prompts are rebuilt on a glyph change only while a step is showing.
        _glyphsChanged = () => { if (IsOpen) UpdatePrompts(); };
        _host.Glyphs.Changed += _glyphsChanged;
    }

    /// <summary>
    /// Detaches the handler so the host's Glyphs event stops calling into this node once it leaves
    /// the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (_glyphsChanged != null)
        {
            _host.Glyphs.Changed -= _glyphsChanged;
        }
        _glyphsChanged = null;
    }

    /// True while a step screen is showing; key gating checks it first.
    public bool IsOpen { get; private set; }

    /// The open step screen's state; null when closed.
    public StepScreenState? Step { get; private set; }

    /// <summary>
    /// Typed views of Step; each is null when the open step is another kind or no step is open.
    /// </summary>
    private AttributeStep? Attributes => Step as AttributeStep;
    private SkillStep? Skills => Step as SkillStep;
    private ChainStepState? Chains => Step as ChainStepState;

    /// <summary>
    /// For a FeatStep that accepts at once, IsOpen is set but Visible never is. Accept then runs
    /// straight away, and its Finish or bonus-pass Open settles the state.
    /// </summary>
    public void Open(StepScreenState step, Action<bool> done)
    {
        Step = step;
        _done = done;
        // The at-once feat screens accept without a screen of their own.
        if (step is FeatStep { AcceptsAtOnce: true })
        {
            IsOpen = true;
            Accept();
            return;
        }
        IsOpen = true;
        Visible = true;
        bool chains = step is ChainStepState;
        // The chain lists use the taller rows and the dark look.
        _list.RowHeight = chains ? ChainRowHeight : PointRowHeight;
        _list.Gap = chains ? ChainRowGap : PointRowGap;
        _list.Dark = chains;
        _host.SetHeader(Title(step));
        LayOut(chains);
        // Cleared first; Refresh moves the focus onto the selected row.
        _list.FocusedIndex = -1;
        Refresh();
        // Runs after Refresh has set the focused row.
        ScrollToFocus();
        // Cases are tried in order, so a PowerStep with newly granted entries takes the list
        // variant before the plain PowerStep case. A FeatStep with nothing newly granted shows no
        // tutorial. The granted ids are copied with ToList before the lambda captures them.
        switch (step)
        {
            case AttributeStep:
                _host.Tutorials.Show(16);
                break;
            case SkillStep:
                _host.Tutorials.Show(17);
                break;
            case FeatStep { NewlyGranted.Count: > 0 } feat:
                List<int> granted = feat.NewlyGranted.ToList();
                _host.Tutorials.Show(18, () => ShowList(CharacterCreation.FeatsGranted, granted, true));
                break;
            case PowerStep { NewlyGranted.Count: > 0 } power:
                List<int> grantedPowers = power.NewlyGranted.ToList();
                _host.Tutorials.Show(19, () => ShowList(LevelRules.PowersGrantedAtLevel, grantedPowers, false));
                break;
            case PowerStep:
                _host.Tutorials.Show(19);
                break;
        }
    }

    /// <summary>
    /// Hides the screen and drops the step and callback without notifying anyone; Finish is the
    /// path that reports a result.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
        Visible = false;
        Step = null;
        _done = null;
    }

    /// The screen closes and the caller hears whether it was accepted.
    private void Finish(bool accepted)
    {
        // The callback is read before Close nulls it. Close runs first, so a callback that opens
        // another step is not undone.
        Action<bool>? done = _done;
        Close();
        done?.Invoke(accepted);
    }

    /// The sub-title strip: each screen's SUB_TITLE_LBL, the feat group's caption or the bonus title.
    private string Title(StepScreenState step) => step switch
    {
        AttributeStep => Label("abchrgen", "SUB_TITLE_LBL", GameStrings.Get(new GameStrRef(209, "Attributes"))),
        SkillStep => Label("skchrgen", "SUB_TITLE_LBL", GameStrings.Get(new GameStrRef(233, "Skills"))),
        FeatStep f => f.GroupCaption is { } group ? group
            : f.BonusMode ? _host.Gui.String(CharacterCreation.BonusFeats)
            : Label("ftchrgen", "SUB_TITLE_LBL", GameStrings.Get(new GameStrRef(CommonStrRefs.Feats, "Feats"))),
        _ => Label("pwrlvlup", "SUB_TITLE_LBL", GameStrings.Get(new GameStrRef(1072, "Powers"))),
    };

    /// <summary>
    /// The chain screens get the inline stat bar and the entry row; the point screens use the
    /// stacked offsets.
    /// </summary>
    private void LayOut(bool chains)
    {
        _remaining.Inline = chains;
        _entry.Visible = chains;
        if (chains)
        {
            // Sets the stat bar's bottom for the inline layout; the entry row and description
            // positions are chained from it.
            _stats.OffsetBottom = 82f;
            _entry.OffsetTop = _stats.OffsetBottom + InlineRowGap;
            _entry.OffsetBottom = _entry.OffsetTop + InlineRowHeight;
            _description.OffsetTop = _entry.OffsetBottom + InlineRowGap;
        }
        else
        {
            _stats.OffsetBottom = StackedStatsBottom;
            _description.OffsetTop = StackedDescriptionTop;
        }
        // Fitted now and again after the current frame's pending work, so a size or position that
        // settles later is picked up.
        FitDescription();
        Callable.From(FitDescription).CallDeferred();
    }

    /// The description ends at the list's bottom, or above an obstacle that overlaps it.
    private void FitDescription()
    {
        // The deferred call can run after this node or the panel has been freed.
        if (!IsInstanceValid(this) || !IsInstanceValid(_description)) return;
        // By default the description's bottom edge lines up with the list's bottom offset.
        float bottom = _list.OffsetBottom;
        // Only a visible obstacle counts, and only once this control has a height to measure
        // against.
        if (_host.ContentObstacle is { } obstacle && IsInstanceValid(obstacle)
            && obstacle.IsVisibleInTree() && Size.Y > 0f)
        {
            // The obstacle's rect in this control's local coordinates.
            Rect2 rect = GetGlobalTransformWithCanvas().AffineInverse()
                * obstacle.GetGlobalTransformWithCanvas()
                * new Rect2(Vector2.Zero, obstacle.Size);
            // The obstacle counts only if it overlaps the description's left-to-right span.
            if (rect.Position.X < _description.OffsetRight && rect.End.X > _description.OffsetLeft)
            {
                // Turns the obstacle's local top into an offset from this control's bottom edge.
                // For example, with Size.Y 600 and an obstacle top at 500, the offset is 500 - 20
                // - 600 = -120. Min keeps whichever edge sits higher.
                bottom = MathF.Min(bottom, rect.Position.Y - ObstacleGap - Size.Y);
            }
        }
        _description.OffsetBottom = bottom;
    }

    /// One strip label: the layout's text when it has one, else the fallback. Cached per gui/tag.
    private string Label(string gui, string tag, string fallback)
    {
        // The cache key joins the layout name and tag with "/".
        string key = gui + "/" + tag;
        if (_labels.TryGetValue(key, out string? cached))
        {
            return cached;
        }
        GuiText? text = _host.Gui.GameLayout(gui)?.Find(tag)?.Text;
        // A missing layout, tag or text, or a text resolving to an empty string, gives the
        // fallback.
        string label = (text != null ? _host.Gui.Text(text) : null) is { Length: > 0 } overridden ? overridden : fallback;
        return _labels[key] = label;
    }

    /// <summary>
    /// Prompts are rebuilt on every refresh because their labels and disabled state follow the
    /// highlighted entry. With no step, nothing changes.
    /// </summary>
    private void Refresh()
    {
        switch (Step)
        {
            case AttributeStep attributes:
                RefreshAttributes(attributes);
                break;
            case SkillStep skills:
                RefreshSkills(skills);
                break;
            case ChainStepState chains:
                RefreshChains(chains);
                break;
        }
        UpdatePrompts();
    }

    /// <summary>
    /// Builds one row per AbilityRows entry, with the score as the value and stepper arrows enabled
    /// by CanLower and CanRaise.
    /// </summary>
    private void RefreshAttributes(AttributeStep step)
    {
        _rows.Clear();
        foreach ((Ability ability, string row) in AbilityRows)
        {
            _rows.Add(new UiItemRowData(
                null, Label("abchrgen", row + "_LBL", CharGenText.AbilityName(ability)), "",
                UiItemRowState.Rest, 1, step.Score(ability).ToString(),
                Stepper: new UiStepperData(step.CanLower(ability), step.CanRaise(ability))));
        }
        _list.SetRows(_rows);
        // Focus follows the selected ability's position in AbilityRows.
        _list.FocusedIndex = Array.FindIndex(AbilityRows, r => r.Ability == step.Selected);
        _cost.Visible = _third.Visible = true;
        // The level-up wording is used only when the step is a level-up and the installed game's
        // rule asks for it.
        _remaining.Label = step.LevelUp && AbilitiesScreen.LevelUpPointsRemaining(_host.Gui.Data.Install.Game)
            ? ExeWords.PointsRemaining
            : Label("abchrgen", "SELECTIONS_REMAINING_LBL", GameStrings.Get(new GameStrRef(210, "Remaining Points")));
        _remaining.Value = step.Remaining.ToString();
        _cost.Label = Label("abchrgen", "COST_LBL", GameStrings.Get(new GameStrRef(218, "Point Cost")));
        _cost.Value = step.Cost(step.Selected).ToString();
        _third.Label = Label("abchrgen", "LBL_MODIFIER", GameStrings.Get(new GameStrRef(32112, "Modifier")));
        _third.Value = CharGenContext.Signed(step.Modifier(step.Selected));
        _description.Title = Label("abchrgen", AbilityRows.First(r => r.Ability == step.Selected).Row + "_LBL",
            CharGenText.AbilityName(step.Selected));
        // The description table is indexed by the Ability value cast to int, so its order must
        // follow the enum.
        _description.Text = _host.Gui.String(CharacterCreation.AbilityDescriptions[(int)step.Selected]);
    }

    /// <summary>
    /// Always builds eight rows for skills 0 to 7. The row index equals the Skill value, which
    /// focus, hover and Vertical all rely on.
    /// </summary>
    private void RefreshSkills(SkillStep step)
    {
        _rows.Clear();
        for (int i = 0; i < 8; i++)
        {
            Skill skill = (Skill)i;
            // An empty icon tag falls back to "inone".
            string iconTag = AbilityText.SkillIcon(_host.Data, i) is { Length: > 0 } skillIcon ? skillIcon : "inone";
            _rows.Add(new UiItemRowData(_host.Gui.Texture(iconTag), SkillName(i), "",
                step.Usable(skill) ? UiItemRowState.Rest : UiItemRowState.CantUse, 1,
                step.Rank(skill).ToString(),
                Stepper: new UiStepperData(step.CanLower(skill), step.CanRaise(skill)),
                RestText: step.IsClassSkill(skill) ? UiColorRole.ClassSkill : UiColorRole.None));
        }
        _list.SetRows(_rows);
        _list.FocusedIndex = (int)step.Selected;
        _cost.Visible = _third.Visible = true;
        _remaining.Label = Label("skchrgen", "SELECTIONS_REMAINING_LBL", GameStrings.Get(new GameStrRef(210, "Remaining Points")));
        _remaining.Value = step.Unspent.ToString();
        _cost.Label = Label("skchrgen", "COST_LBL", GameStrings.Get(new GameStrRef(218, "Point Cost")));
        _cost.Value = step.Cost(step.Selected).ToString();
        _third.Label = _host.Gui.String(step.IsClassSkill(step.Selected) ? CharacterCreation.ClassSkill : CharacterCreation.CrossClassSkill);
        // On this screen the label alone carries the class or cross-class text.
        _third.Value = "";
        _description.Title = SkillName((int)step.Selected);
        _description.Text = AbilityText.SkillDescription(_host.Data, (int)step.Selected);
    }

    /// <summary>
    /// List row indices match step.Rows indices, since each entry adds exactly one row, headings
    /// included. OnChainSlotPressed relies on this.
    /// </summary>
    private void RefreshChains(ChainStepState step)
    {
        _rows.Clear();
        (int Row, int Slot)? at = step.HighlightedAt;
        for (int row = 0; row < step.Rows.Count; row++)
        {
            FeatChain chain = step.Rows[row];
            // A captioned entry becomes a heading row without chain data.
            if (chain.Caption is { } caption)
            {
                _rows.Add(new UiItemRowData(null, caption, "") { Heading = true });
                continue;
            }
            // Bit 1, 2 or 4 marks an existing root, second or third entry. A root and third with
            // no second (-1) gives mask 5.
            int mask = (chain.Root >= 0 ? 1 : 0) | (chain.Second >= 0 ? 2 : 0) | (chain.Third >= 0 ? 4 : 0);
            // Only the highlighted row gets a highlighted slot. That row's name shows the
            // highlighted entry instead of its root.
            UiChainData chainData = new(mask, at?.Row == row ? at.Value.Slot : -1,
                EntryIcon(chain.Root), EntryIcon(chain.Second), EntryIcon(chain.Third), false,
                Look(step, chain.Root), Look(step, chain.Second), Look(step, chain.Third));
            _rows.Add(new UiItemRowData(null, EntryName(at?.Row == row ? step.Highlighted : chain.Root), "",
                UiItemRowState.Rest, 1, "", Chain: chainData));
        }
        _list.SetRows(_rows);
        // Focus is -1 for an empty list, the highlighted row when there is one, and otherwise row
        // 0.
        _list.FocusedIndex = step.Rows.Count == 0 ? -1 : at is { } moved ? moved.Row : 0;

        bool feats = step is FeatStep;
        _remaining.Label = feats
            ? Label("ftchrgen", "STD_SELECTIONS_REMAINING_LBL", GameStrings.Get(new GameStrRef(32062, "Remaining Feats")))
            : Label("pwrlvlup", "SELECTIONS_REMAINING_LBL", GameStrings.Get(new GameStrRef(1074, "Remaining Powers")));
        _remaining.Value = step.Remaining.ToString();
        // The chain screens show only the remaining count.
        _cost.Visible = _third.Visible = false;

        int shown = step.Highlighted;
        _entry.Label = EntryName(shown);
        _description.Title = "";
        // With nothing highlighted, the description is left empty.
        _description.Text = shown < 0 ? ""
            : feats ? AbilityText.FeatDescription(_host.Data, shown)
            : AbilityText.PowerDescription(_host.Data, shown);
    }

    /// <summary>
    /// A missing slot draws as Rest. Known and Granted both draw as Owned, and any state not listed
    /// draws as Unavailable.
    /// </summary>
    private static UiChainSlotLook Look(ChainStepState step, int id) => id < 0 ? UiChainSlotLook.Rest
        : step.State(id) switch
        {
            FeatSlotState.Known or FeatSlotState.Granted => UiChainSlotLook.Owned,
            FeatSlotState.Chosen => UiChainSlotLook.Chosen,
            FeatSlotState.Available => UiChainSlotLook.Available,
            _ => UiChainSlotLook.Unavailable,
        };

    /// <summary>
    /// Takes the power or feat icon by step kind; an empty tag falls back to "inone".
    /// </summary>
    private Texture2D? EntryIcon(int id)
    {
        if (id < 0)
        {
            return null;
        }
        string tag = Step is PowerStep ? AbilityText.PowerIcon(_host.Data, id) : AbilityText.FeatIcon(_host.Data, id);
        return _host.Gui.Texture(tag is { Length: > 0 } ? tag : "inone");
    }

    /// The chain list's name text for a feat or power id.
    private string EntryName(int id) => id < 0 ? ""
        : Step is PowerStep ? AbilityText.PowerName(_host.Data, id) : AbilityText.FeatName(_host.Data, id);

    private string SkillName(int row) => AbilityText.SkillName(_host.Data, row, "");

    /// <summary>
    /// Assigns the current focus again so the list's setter runs for the same row; skipped when
    /// nothing is focused.
    /// </summary>
    private void ScrollToFocus()
    {
        if (_list.FocusedIndex >= 0)
        {
            _list.FocusedIndex = _list.FocusedIndex;
        }
    }

    private void UpdatePrompts()
    {
        StepScreenState? step = Step;
        if (step == null) return;
        _prompts.Clear();
        _promptActions.Clear();
        // Picks the layout that supplies the labels. Any step that is not attribute, skill or feat
        // uses the power layout.
        string box = step is AttributeStep ? "abchrgen" : step is SkillStep ? "skchrgen" : step is FeatStep ? "ftchrgen" : "pwrlvlup";
        bool powerMode = step is PowerStep;
        // The chain screens' prompts begin with the highlighted entry's add / remove label.
        if (step is ChainStepState stepForPrompt)
        {
            int id = stepForPrompt.Highlighted;
            // A true RemoveLabel switches the first prompt to the remove wording.
            bool has = id >= 0 && stepForPrompt.RemoveLabel(id);
            string label = Strings.T("chargen.step.add_remove", _host.Gui.String(has ? CharacterCreation.RemoveFeat : CharacterCreation.AddFeat), _host.Gui.String(powerMode ? LevelRules.PowerWord : CharacterCreation.FeatWord));
            // Disabled when nothing is highlighted or SelectLit refuses. The key hint "RETURN" is
            // left off on the power screen.
            Add(new Prompt(label, PadButton.West, null, InputContexts.PCGUI,
                powerMode ? null : "RETURN", MouseInput.Left)
                { Disabled = id < 0 || !stepForPrompt.SelectLit(id) }, PressSelect);
        }
        // The power layout uses "RECOMMENDED_BTN"-style tags; the others use
        // "BTN_RECOMMENDED"-style tags.
        Add(new Prompt(Label(box, powerMode ? "RECOMMENDED_BTN" : "BTN_RECOMMENDED", GameStrings.Get(new GameStrRef(221, "Recommended"))),
            PadButton.North, null, InputContexts.PCGUI), PressRecommended);
        // The feat screen gives its accept prompt no "RETURN" hint because HandleKey sends Enter
        // to select there.
        Add(new Prompt(Label(box, powerMode ? "ACCEPT_BTN" : "BTN_ACCEPT", GameStrings.Get(GameWords.Ok)),
            PadButton.South, null, InputContexts.PCGUI, step is FeatStep ? null : "RETURN"), PressAccept);
        Add(new Prompt(Label(box, powerMode ? "BACK_BTN" : "BTN_BACK", GameStrings.Get(GameWords.Cancel)),
            PadButton.East, null, InputContexts.PCGUI, "ESC"), PressBack);
        // The host receives the rebuilt list; Describe reads it too.
        _host.SetPrompts(_prompts);
    }

    private void Add(Prompt prompt, Action action)
    {
        _prompts.Add(prompt);
        _promptActions.Add(action);
    }

    /// <summary>
    /// Ignored while closed, under a modal, or for an index outside the current prompt list.
    /// </summary>
    public void PromptPressed(int index)
    {
        if (!IsOpen || ModalOpen || index < 0 || index >= _promptActions.Count)
        {
            return;
        }
        _promptActions[index]();
    }

    /// A prompt under the mouse plays the cursor sound.
    public void PromptHovered(int index)
    {
        // Plays only for a valid index while a step is open, even when a modal is showing.
        if (IsOpen && index >= 0 && index < _promptActions.Count)
        {
            GuiControlNode.PlaySound(1);
        }
    }

    /// A dialog, the gained-list popup or a tutorial holds the keyboard.
    private bool ModalOpen => _host.Confirm.IsOpen || _host.SkillInfo.IsOpen || _host.Tutorials.IsShowing;

    /// <summary>
    /// Returns true when the key is consumed.
    /// </summary>
    public bool HandleKey(InputEventKey key)
    {
        if (!IsOpen || ModalOpen)
        {
            return false;
        }
        switch (key.Keycode)
        {
            // Arrow keys act on echo too, so a held key keeps moving or stepping.
            case Key.Up or Key.Down:
                Vertical(key.Keycode is Key.Up ? -1 : 1);
                return true;
            case Key.Left or Key.Right:
                Horizontal(key.Keycode is Key.Right ? 1 : -1);
                return true;
        }
        // Other repeated keys are dropped, so a held Escape or Enter fires once.
        if (key.Echo)
        {
            return false;
        }
        switch (key.Keycode)
        {
            case Key.Escape:
                PressBack();
                return true;
            // Enter selects on the feat screen and accepts everywhere else, the power screen
            // included.
            case Key.Enter or Key.KpEnter:
                if (Step is FeatStep) PressSelect();
                else PressAccept();
                return true;
        }
        return false;
    }

    /// A gamepad command, with the screen's own stick/d-pad steps.
    public bool HandleNav(UiNavCommand command)
    {
        if (!IsOpen || ModalOpen)
        {
            return false;
        }
        switch (command)
        {
            case UiNavCommand.Up:
            case UiNavCommand.Down:
                Vertical(command is UiNavCommand.Up ? -1 : 1);
                return true;
            case UiNavCommand.Left:
            case UiNavCommand.Right:
                Horizontal(command is UiNavCommand.Right ? 1 : -1);
                return true;
            case UiNavCommand.Accept:
                PressAccept();
                return true;
            case UiNavCommand.Secondary:
                // Only the chain screens select; the attribute and skill screens take no action.
                if (Chains is not null)
                {
                    PressSelect();
                }
                return true;
            case UiNavCommand.Tertiary:
                PressRecommended();
                return true;
            case UiNavCommand.Start:
                return true;
            case UiNavCommand.Back:
                PressBack();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scrolling only moves the description.
    /// </summary>
    public void Scroll(float referencePixels) => _description.ScrollBy(referencePixels);

    /// Up / down: the attribute and skill lists wrap at the ends, the chain screens move the highlight.
    private void Vertical(int step)
    {
        switch (Step)
        {
            case AttributeStep:
            {
                int current = Array.FindIndex(AbilityRows, r => r.Ability == Attributes!.Selected);
                SelectAttribute(AbilityRows[(current + step + AbilityRows.Length) % AbilityRows.Length].Ability);
                break;
            }
            case SkillStep:
                SelectSkill((Skill)((((int)Skills!.Selected) + step + 8) % 8));
                break;
            case ChainStepState chains when chains.Navigate(step < 0 ? ChainStep.Up : ChainStep.Down):
                GuiControlNode.PlaySound(1);
                Refresh();
                break;
        }
    }

    /// <summary>
    /// On the chain screens left and right move between slots; on the point screens they lower or
    /// raise the selection, with the click sound.
    /// </summary>
    private void Horizontal(int step)
    {
        if (Chains is { } chains)
        {
            if (chains.Navigate(step > 0 ? ChainStep.Right : ChainStep.Left))
            {
                GuiControlNode.PlaySound(1);
                Refresh();
            }
            return;
        }
        Change(step, true);
    }

    /// <summary>
    /// Picking the current ability again does nothing, so hovering within one row repeats no sound
    /// or refresh.
    /// </summary>
    private void SelectAttribute(Ability ability)
    {
        if (Attributes is not { } step || step.Selected == ability) return;
        step.Selected = ability;
        GuiControlNode.PlaySound(1);
        Refresh();
    }

    private void SelectSkill(Skill skill)
    {
        if (Skills is not { } step || step.Selected == skill) return;
        step.Selected = skill;
        GuiControlNode.PlaySound(1);
        Refresh();
    }

    /// Raises or lowers the selected score or rank; a refusal shows its notice, the skill's cap
    /// spliced in.
    private void Change(int step, bool sound)
    {
        if (sound)
        {
            GuiControlNode.PlaySound(0);
        }
        int? refusal = null;
        string? custom0 = null;
        switch (Step)
        {
            case AttributeStep attributes:
                refusal = step > 0 ? attributes.Raise(attributes.Selected) : attributes.Lower(attributes.Selected);
                break;
            case SkillStep skills:
                // Only raising a skill can be refused; its cap is captured for the notice's
                // <CUSTOM0> token.
                if (step > 0)
                {
                    refusal = skills.Raise(skills.Selected);
                    custom0 = skills.Cap(skills.Selected).ToString();
                }
                else
                {
                    skills.Lower(skills.Selected);
                }
                break;
            default:
                return;
        }
        // The screen shows the new values before any notice popup opens.
        Refresh();
        if (refusal is { } strRef)
        {
            Tell(strRef, custom0);
        }
    }

    /// <summary>
    /// On the point screens hovering a row selects it; chain screens ignore hover.
    /// </summary>
    private void OnRowHovered(int index)
    {
        if (!IsOpen || ModalOpen)
        {
            return;
        }
        if (Step is AttributeStep && index >= 0 && index < AbilityRows.Length)
        {
            SelectAttribute(AbilityRows[index].Ability);
        }
        else if (Step is SkillStep && index >= 0 && index < 8)
        {
            SelectSkill((Skill)index);
        }
    }

    /// <summary>
    /// A plain press behaves like a hover.
    /// </summary>
    private void OnRowPressed(int index) => OnRowHovered(index);

    /// <summary>
    /// The row is selected first, so a stepper click changes the row it was clicked on.
    /// </summary>
    private void OnRowStepPressed(int index, int step)
    {
        if (!IsOpen || ModalOpen || Chains is not null)
        {
            return;
        }
        OnRowHovered(index);
        Change(step, true);
    }

    /// <summary>
    /// Out-of-range rows are ignored.
    /// </summary>
    private void OnChainSlotPressed(int index, int slot)
    {
        if (!IsOpen || ModalOpen || Chains is not { } chains || index < 0 || index >= chains.Rows.Count)
        {
            return;
        }
        // A double click acts only when the first press left the highlight where the second found it.
        _highlightBeforePress = chains.Highlighted;
        FeatChain chain = chains.Rows[index];
        // A slot outside 0 to 2, or an empty one, falls back to the root slot.
        if (slot is < 0 or > 2 || chain[slot] < 0)
        {
            slot = 0;
        }
        // Heading rows or an empty root stop here, as does pressing the entry that is already
        // highlighted.
        if (chain[slot] < 0 || chain[slot] == chains.Highlighted)
        {
            return;
        }
        // Only moving to a different row plays the cursor sound.
        bool otherRow = chains.HighlightedAt is not { } at || at.Item1 != index;
        chains.Highlighted = chain[slot];
        if (otherRow)
        {
            GuiControlNode.PlaySound(1);
        }
        Refresh();
    }

    /// <summary>
    /// Acts only if the second press found the entry already highlighted and that entry sits on the
    /// clicked row. A double click that moves the highlight does nothing.
    /// </summary>
    private void OnRowDoubleClicked(int index)
    {
        if (IsOpen && !ModalOpen && Chains is { } chains && chains.Highlighted == _highlightBeforePress
            && chains.HighlightedAt is { } at && at.Item1 == index)
        {
            Act();
        }
    }

    private void PressSelect()
    {
        GuiControlNode.PlaySound(0);
        Act();
    }

    /// Adds or removes the highlighted entry; a refusal shows its notice.
    private void Act()
    {
        if (Chains is not { } step || step.Highlighted < 0)
        {
            return;
        }
        int? notice = step.Act();
        Refresh();
        if (notice is { } strRef)
        {
            Tell(strRef);
        }
    }

    private void PressRecommended()
    {
        GuiControlNode.PlaySound(0);
        Recommend();
    }

    private void PressAccept()
    {
        GuiControlNode.PlaySound(0);
        Accept();
    }

    private void PressBack()
    {
        GuiControlNode.PlaySound(0);
        Back();
    }

    /// <summary>
    /// On the point screens the state is recommended and then refreshed at the end. The feat and
    /// power cases refresh and then list the ids the recommendation changed.
    /// </summary>
    public void Recommend()
    {
        switch (Step!)
        {
            case AttributeStep attributes:
                attributes.Recommend();
                break;
            case SkillStep skills:
                skills.Recommend();
                break;
            case FeatStep feats:
            {
                IReadOnlyList<int> changed = feats.Recommend();
                Refresh();
                ShowList(CharacterCreation.FeatsRecommended, changed, true);
                return;
            }
            case PowerStep power:
            {
                IReadOnlyList<int> changed = power.Recommend();
                Refresh();
                ShowList(42257, changed, false);
                return;
            }
        }
        Refresh();
    }

    /// <summary>
    /// On the attribute screen a refusal shows its notice and keeps the screen open.
    /// </summary>
    public void Accept()
    {
        switch (Step!)
        {
            case AttributeStep attributes:
                if (attributes.Accept() is { } bad)
                {
                    Tell(bad);
                    return;
                }
                Finish(true);
                break;
            case SkillStep attributes:
                // When the skill step asks first, a confirmation dialog decides. Its callback
                // accepts only if the same step is still open when the answer arrives.
                if (attributes.AsksBeforeAccepting)
                {
                    _host.Confirm.Show(_host.Gui.String(CharacterCreation.UnspentSkillPoints), true, ok =>
                    {
                        if (ok && Step == attributes)
                        {
                            attributes.Accept();
                            Finish(true);
                        }
                    });
                    break;
                }
                attributes.Accept();
                Finish(true);
                break;
            case ChainStepState chains:
                switch (chains.Accept())
                {
                    case ChainAcceptResult.Refused:
                        if (chains.LastRefusal is { } strRef)
                        {
                            Tell(strRef);
                        }
                        break;
                    // A bonus pass reopens this screen with the pass state and the same callback,
                    // so the caller hears only once, after the last pass.
                    case ChainAcceptResult.BonusPass when Step is FeatStep { BonusPass: { } pass } && _done is { } done:
                        Open(pass, done);
                        break;
                    default:
                        Finish(true);
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// The attribute and skill steps get their own back or cancel call; the chain screens get none.
    /// The screen always finishes unaccepted.
    /// </summary>
    public void Back()
    {
        switch (Step)
        {
            case AttributeStep attributes:
                attributes.Back();
                break;
            case SkillStep attributes:
                attributes.Cancel();
                break;
        }
        Finish(false);
    }

    /// Raises one ability's score without the click sound.
    public void Raise(Ability ability)
    {
        if (Attributes is not { } step) return;
        step.Selected = ability;
        Change(1, false);
    }

    /// Highlights a chain entry and acts on it.
    public void Pick(int id)
    {
        Highlight(id);
        Act();
    }

    /// Moves the highlight to an entry.
    public void Highlight(int id)
    {
        if (Chains is not { } step) return;
        step.Highlighted = id;
        Refresh();
    }

    /// A game-table line, its <CUSTOM0> token replaced, shown in the popup.
    private void Tell(int strRef, string? custom0 = null)
    {
        string text = _host.Gui.String(CharacterCreation.StrRef(_host.Gui.Data.Install.Game, strRef));
        if (custom0 != null)
        {
            text = text.Replace("<CUSTOM0>", custom0, StringComparison.OrdinalIgnoreCase);
        }
        _host.Confirm.Show(text, false);
    }

    /// A gained heading with its feat and power icons and names.
    private void ShowList(int heading, IReadOnlyList<int> ids, bool feats)
    {
        List<(Texture2D Icon, string Caption)> entries = new(ids.Count);
        foreach (int id in ids)
        {
            string iconTag = feats ? AbilityText.FeatIcon(_host.Data, id) : AbilityText.PowerIcon(_host.Data, id);
            string caption = feats ? AbilityText.FeatName(_host.Data, id) : AbilityText.PowerName(_host.Data, id);
            entries.Add((_host.Gui.Texture(iconTag is { Length: > 0 } ? iconTag : "inone") ?? _host.Gui.Texture("inone")!, caption));
        }
        // The heading reference is passed as uint and resolved through the host's GUI strings.
        _host.SkillInfo.Show(PelbeniaStrings.Get(_host.Data, (uint)heading, r => _host.Gui.String((int)r)), entries);
    }

    /// The harness's dump: the focused rows and the figures of the open screen.
    public string Describe()
    {
        switch (Step)
        {
            case null:
            case not null when !IsOpen:
                return "step: open=0";
        }
        StepScreenState step = Step;
        string content = step switch
        {
            AttributeStep a => $"selected={a.Selected} score={a.Score(a.Selected)}",
            SkillStep s => $"selected={s.Selected} rank={s.Rank(s.Selected)} usable={(s.Usable(s.Selected) ? 1 : 0)} " +
                           $"classskill={(s.IsClassSkill(s.Selected) ? 1 : 0)} cost={s.Cost(s.Selected)} cap={s.Cap(s.Selected)}",
            ChainStepState c => $"highlighted={c.Highlighted} slot={(c.HighlightedAt is { } at ? $"{at.Item1}/{at.Item2}" : "-")} " +
                                $"state={(c.Highlighted >= 0 ? c.State(c.Highlighted) : FeatSlotState.Unavailable)}",
            _ => "",
        };
        StringBuilder actions = new();
        foreach (Prompt action in _prompts)
        {
            actions.Append(actions.Length > 0 ? ", " : "").Append(action.Label).Append(action.Disabled ? "(off)" : "");
        }
        return $"step: open=1 kind={step.Kind} levelup={(step.LevelUp ? 1 : 0)} rows={_list.Count} focused={_list.FocusedIndex} {content} " +
               $"remaining={_remaining.Value} entry=\"{(_entry.Visible ? _entry.Label : _description.Title)}\" prompts=\"{actions}\"";
    }
}
