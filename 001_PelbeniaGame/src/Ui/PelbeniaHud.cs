/*
 * Drives the in-game heads-up display from the Gui.Hud handed to Create, which supplies all game
 * state and receives every click, wheel and toggle command. _Ready looks up the scene's nodes,
 * builds bar slots, target capsules and a second follower portrait by duplicating templates, and
 * wires handlers and tooltips. UpdateView refreshes the safe area, target widgets, action bar,
 * combat band, party, minimap, notices, state buttons, pause and solo panels and reticles in a
 * fixed order, while UpdatePauseOnly refreshes only the safe area and pause panel. Many fields
 * cache the last shown inputs so text, layout and pip counts are rebuilt only on change, and
 * OnGlyphsChanged clears the glyph-dependent ones. Describe and Point report the live layout as a
 * text line and as screen points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Menu;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>The in-game HUD: party portraits, target widgets, combat band, action bar and caption, built from
/// PelbeniaHud.tscn; the script finds the parts and wires them up.</summary>
public partial class PelbeniaHud : UiRoot
{
    /// <summary>
    /// Loaded by Create; the scene must contain every node path that _Ready fetches.
    /// </summary>
    public const string ScenePath = "res://Ui/Hud/PelbeniaHud.tscn";
    /// <summary>
    /// Number of action bar slots: under a controller each of the nine is a pad column, while with
    /// the mouse the first three are hidden and slots 3 to 8 map to bar boxes 0 to 5.
    /// </summary>
    public const int PadSlots = 9;

    /// <summary>
    /// Bar height in UI units while the caption is empty; CaptionedHeight is the height with one
    /// caption line, and PanelHeight adds the height of any further wrapped lines on top of it.
    /// </summary>
    private const float CompactHeight = 94;
    private const float CaptionedHeight = 132;

    /// <summary>
    /// Cache key and result of one caption measurement: the stored height is reused while text,
    /// width and UI scale all match.
    /// </summary>
    private record struct CaptionFit(string Text, float Width, float Scale, float Height);

    private CaptionFit _captionFit;
    private Gui.Hud _hud;
    private HudReticles _reticles;
    private Godot.Control _safe;
    private UiPanel _targetPanel;
    private UiText _targetName;
    private UiBar _targetHealth;
    private HudPips _targetPips;
    private HudBand _combatBand;
    private UiText _combatMessage;
    private UiPanel _minimapFrame;
    /// <summary>
    /// Distance in UI units between the minimap frame's top and the save spinner pinned in its
    /// top-right corner.
    /// </summary>
    private const float SaveSpinnerGap = 10;
    private Godot.Control _minimapArea;
    private MinimapView _minimap;
    private HudNotices _notices;
    private UiTabStrip _menuStrip;
    private HudPortrait _leader;
    private UiPromptBar _leaderSwap;
    private HudButton _solo;
    private HudButton _stealth;
    private HudButton _pause;
    private HudButton _switchWeapons;
    private UiPanel _pausePanel;
    private UiText _pauseReason;
    private UiText _pausePress;
    private UiText _pauseForfeit;
    private UiPanel _soloPanel;
    private UiText _soloPress;
    private UiPanel _bar;
    private UiText _caption;
    /// <summary>
    /// Arrow sizes given to every bar and target slot; ArrangeForMode picks the pad or the mouse
    /// size.
    /// </summary>
    private const float MouseArrowSize = 16;
    private const float PadArrowSize = 12;
    private Texture2D _stealthOff;
    private Texture2D _stealthOn;
    private string _stealthLabel;
    private HudQueue _queue;
    private Godot.Control _floating;
    private UiPanel _floatName;
    private UiText _floatNameText;
    private UiBar _floatHealth;
    private HudPips _floatPips;
    private Godot.Control _targetActions;
    private UiPanel _captionPanel;
    private UiText _actionCaption;
    /// <summary>
    /// Set in _Ready to forward to Gui.Hud.QueueIcon and handed to HudQueue.Set each frame.
    /// </summary>
    private Func<int, Texture2D> _queueIcon;
    /// <summary>
    /// Zoom for the stealth icon on a pad column; FillSlot turns 2 into a picture region covering
    /// the centre half of the texture.
    /// </summary>
    private const float StealthZoom = 2;
    /// <summary>
    /// Distance the top row is pushed down at full bump; UpdateCombat scales it by the eased
    /// progress.
    /// </summary>
    public const float BandHeight = 36;
    public const float BandBump = 36;
    /// <summary>
    /// Time for the bump to travel fully in or out; a 16 ms frame advances progress by about 0.11.
    /// </summary>
    private const float BumpSeconds = 0.15f;
    /// <summary>
    /// Linear progress from 0 (band gone) to 1 (band fully in); _bumpTicks holds the microsecond
    /// clock of the previous UpdateCombat and is zero before the first call.
    /// </summary>
    private float _bumpProgress;
    private ulong _bumpTicks;
    private const float NoticesTop = 24;
    private const float PausePanelGap = 8;
    /// <summary>
    /// Menu strip visibility the top row was last laid out for, compared in PlaceTopRow together
    /// with the bump.
    /// </summary>
    private bool _stripPlaced;
    private const float StatesGap = 32;
    private const float PausePanelHeight = 64;
    /// <summary>
    /// Set once UpdatePausePanel has aligned the pause panel under the menu strip.
    /// </summary>
    private bool _pausePanelPlaced;
    private const float ForfeitLineHeight = 24;
    /// <summary>
    /// Mini-game press StrRef last built into the pause panel, null before the first build;
    /// compared together with _pauseReasonShown to skip rebuilding.
    /// </summary>
    private int? _pauseMiniGameShown;
    /// <summary>
    /// Glyph file last used for the forfeit line, read only by Describe.
    /// </summary>
    private string _forfeitGlyph;
    private PromptGlyphs _glyphs;
    /// <summary>
    /// StrRef of the combat line last rendered; OnGlyphsChanged sets it to int.MinValue so the next
    /// combat frame rebuilds the line with the new glyphs.
    /// </summary>
    private int _lineShown = -1;
    /// <summary>
    /// Per party slot: the member, status and effect-icon version whose pips were last counted.
    /// Indexed by portrait slot number 1 to 3, so entry 0 stays unused.
    /// </summary>
    private readonly (CreatureObject Member, int Status, int Version)[] _pipsShown = new (CreatureObject, int, int)[4];
    /// <summary>
    /// Starts at int.MinValue, and OnGlyphsChanged restores that value, so for any other reason the
    /// next shown frame of UpdatePausePanel rebuilds the text.
    /// </summary>
    private int _pauseReasonShown = int.MinValue;

    /// <summary>
    /// Prompts resolved to glyphs for the pause panel's mini-game lines; their action names match
    /// the &lt;CancleCombat&gt; and &lt;PauseMinigame&gt; tokens that SetTokenLine replaces.
    /// </summary>
    private static readonly Prompt ForfeitPrompt = new("Forfeit", PadButton.North, "CancleCombat", InputContexts.MiniGame);
    private static readonly Prompt UnpauseMiniGamePrompt = new("Unpause", PadButton.Start, "PauseMinigame", InputContexts.MiniGame);

    /// <summary>
    /// Height of the action bar for the caption's wrapped text: one line gives CaptionedHeight and
    /// every extra pixel of wrapped height, converted back to UI units, is added. At scale 1 with a
    /// 20 px line, text wrapping to 60 px gives 132 + 40 = 172. The result is cached in fit.
    /// </summary>
    private float PanelHeight(UiText caption, ref CaptionFit fit)
    {
	    var text = caption.Text;
	    if (text.Length == 0) return CompactHeight;
	    // Clamped so the division by scale below cannot divide by zero.
	    var scale = Mathf.Max(0.0001f, UiScaleFactor);
	    var width = caption.Size.X;
	    if (fit.Text == text && fit.Width == width && fit.Scale == scale) return fit.Height;

	    // The font is measured in screen pixels, so font size and wrap width are scaled up and the
	    // extra height is scaled back down; the pixel size is at least 1.
	    var px = Math.Max(1, (int)MathF.Round(caption.FontSize * scale));
	    var font = UiStyle.Font(caption.FontRole);
	    var one = font.GetHeight(px);
	    var needed = MathF.Max(one, UiText.WrappedHeight(font, text, MathF.Floor(width * scale), px));
	    var height = CaptionedHeight + MathF.Ceiling((needed - one) / scale);
	    fit = new CaptionFit(text, width, scale, height);
	    return height;
    }

    /// <summary>
    /// Instantiates the HUD scene and attaches the game-side Hud. _Ready reads _hud, so the
    /// returned node must be added to the tree only after this returns, which Godot's order of
    /// entering the tree guarantees here.
    /// </summary>
    public static PelbeniaHud Create(Gui.Hud hud)
    {
	    var hudScreen = GD.Load<PackedScene>(ScenePath).Instantiate<PelbeniaHud>();
	    hudScreen._hud = hud;
	    hudScreen.Name = "PelbeniaHud";
	    return hudScreen;
    }

    /// <summary>
    /// The scene holds one follower portrait, one bar slot and one capsule; _Ready fills these
    /// arrays by duplicating them.
    /// </summary>
    private readonly HudPortrait[] _followers = new HudPortrait[2];
    private readonly HudSlot[] _barSlots = new HudSlot[PadSlots];
    private readonly HudSlot[] _actionSlots = new HudSlot[3];
    private readonly UiPanel[] _capsules = new UiPanel[3];
    /// <summary>
    /// Exactly the items PauseOnly hid, so ending that mode shows these and nothing else.
    /// </summary>
    private readonly List<CanvasItem> _hiddenForPauseOnly = new();
    /// <summary>
    /// Empty until _Ready fills it, so PlaceFloating checks no blockers before then.
    /// </summary>
    private Godot.Control[] _topBlockers = Array.Empty<Godot.Control>();

    public override void _Ready()
    {
	    base._Ready();
	    _reticles = GetNode<HudReticles>("Reticles");
	    _safe = GetNode<Godot.Control>("Safe");
	    _targetPanel = GetNode<UiPanel>("Safe/TargetPanel");
	    _targetName = GetNode<UiText>("Safe/TargetPanel/Name");
	    _targetHealth = GetNode<UiBar>("Safe/TargetPanel/Health");
	    _targetPips = GetNode<HudPips>("Safe/TargetPanel/Pips");
	    _combatBand = GetNode<HudBand>("CombatBand");
	    _combatMessage = GetNode<UiText>("CombatBand/Message");
	    _minimapFrame = GetNode<UiPanel>("Safe/Minimap");
	    _minimapArea = GetNode<Godot.Control>("Safe/Minimap/View");
	    // The save spinner is created in code and pinned to the minimap frame's top-right corner,
	    // SaveSpinnerGap below its top, at its reference size.
	    var saveSpinner = new UiSaveSpinner { Name = "SaveSpinner" };
	    _minimapFrame.AddChild(saveSpinner, false, Node.InternalMode.Disabled);
	    saveSpinner.SetAnchorsPreset(LayoutPreset.TopRight);
	    saveSpinner.OffsetLeft = -UiSaveSpinner.ReferenceSize.X;
	    saveSpinner.OffsetRight = 0;
	    saveSpinner.OffsetTop = SaveSpinnerGap;
	    saveSpinner.OffsetBottom = SaveSpinnerGap + UiSaveSpinner.ReferenceSize.Y;
	    _notices = GetNode<HudNotices>("Safe/Notices");
	    _menuStrip = GetNode<UiTabStrip>("Safe/MenuStrip");
	    _leader = GetNode<HudPortrait>("Safe/Party/LeaderRow/Leader");
	    _leaderSwap = GetNode<UiPromptBar>("Safe/Party/LeaderRow/Swap");
	    _solo = GetNode<HudButton>("Safe/States/Solo");
	    _stealth = GetNode<HudButton>("Safe/States/Stealth");
	    _pause = GetNode<HudButton>("Safe/States/Pause");
	    _switchWeapons = GetNode<HudButton>("Safe/States/SwitchWeapons");
	    _pausePanel = GetNode<UiPanel>("Safe/PausePanel");
	    _pauseReason = GetNode<UiText>("Safe/PausePanel/Reason");
	    _pausePress = GetNode<UiText>("Safe/PausePanel/Press");
	    _pauseForfeit = GetNode<UiText>("Safe/PausePanel/Forfeit");
	    _soloPanel = GetNode<UiPanel>("Safe/ActionBar/SoloPanel");
	    _soloPress = GetNode<UiText>("Safe/ActionBar/SoloPanel/Press");
	    GetNode<UiText>("Safe/ActionBar/SoloPanel/Title").Text = GameStrings.Get(GameWords.SoloMode).ToUpperInvariant();
	    _bar = GetNode<UiPanel>("Safe/ActionBar");
	    _caption = GetNode<UiText>("Safe/ActionBar/Caption");
	    _queue = GetNode<HudQueue>("Safe/Queue");
	    _floating = GetNode<Godot.Control>("FloatingTarget");
	    _floatName = GetNode<UiPanel>("FloatingTarget/NamePanel");
	    _floatNameText = GetNode<UiText>("FloatingTarget/NamePanel/Name");
	    _floatHealth = GetNode<UiBar>("FloatingTarget/NamePanel/Health");
	    _floatPips = GetNode<HudPips>("FloatingTarget/Pips");
	    _targetActions = GetNode<Godot.Control>("FloatingTarget/TargetActions");
	    _captionPanel = GetNode<UiPanel>("FloatingTarget/CaptionPanel");
	    _actionCaption = GetNode<UiText>("FloatingTarget/CaptionPanel/Caption");
	    _queueIcon = i => _hud.QueueIcon(i);
	    // Controls the floating target widget keeps clear of.
	    _topBlockers = new Godot.Control[] { _targetPanel, _combatBand, _minimapFrame, _menuStrip, _pausePanel };
	    // Text and visibility start cleared; the per-frame updates fill them from game state.
	    _targetName.Text = string.Empty;
	    _combatMessage.Text = string.Empty;
	    _caption.Text = string.Empty;
	    _combatBand.Visible = false;
	    _targetPanel.Visible = false;
	    _floatNameText.Text = string.Empty;
	    _floating.Visible = false;

	    // The scene's follower portrait becomes slot 3; its duplicate, moved to the front of the
	    // parent's children, becomes slot 2, and the leader is slot 1. These numbers are what
	    // SlotMember, SlotPortrait and _pipsShown are indexed by.
	    var leader = GetNode<HudPortrait>("Safe/Party/Follower");
	    _followers[0] = leader;
	    _followers[1] = (HudPortrait)leader.Duplicate();
	    leader.GetParent().AddChild(_followers[1]);
	    leader.GetParent().MoveChild(_followers[1], 0);
	    _followers[0].Slot = 3;
	    _followers[1].Slot = 2;
	    _leader.Slot = 1;
	    foreach (var portrait in new[] { _leader, _followers[0], _followers[1] })
	    {
		    // Each handler reads p.Slot when it fires, so it follows the portrait's current slot
		    // number.
		    var p = portrait;
		    p.Clicked += _ => _hud.PortraitClicked(p.Slot);
		    p.Tooltip = () => _hud.PortraitTooltipFor(p.Slot);
		    p.Visible = false;
	    }

	    // Bar slot handlers are attached once; the mouse and pad cases are told apart inside them
	    // by reading _pad on each event.
	    BuildSlots(GetNode<HudSlot>("Safe/ActionBar/Slots/Slot"), _barSlots);
	    BuildCapsules(GetNode<UiPanel>("FloatingTarget/TargetActions/Slots/Capsule"));
	    foreach (var slot in _barSlots)
	    {
		    slot.Pressed += OnBarSlotPressed;
		    slot.Wheel += OnBarSlotWheel;
	    }
	    foreach (var slot in _actionSlots)
	    {
		    // A target slot's Index is passed straight through as its target box number.
		    slot.Pressed += (s, part) => UseOrStepTarget(s.Index, part);
		    slot.Wheel += (s, step) => _hud.WheelTargetBox(s.Index, step);
	    }
	    _queue.Clicked += _hud.ClearLastQueued;
	    _solo.Clicked += _ => _hud.RequestSolo();
	    _stealth.Clicked += _ => _hud.RequestStealth();
	    _pause.Clicked += _ => _hud.TogglePause("HUD pause button");
	    _switchWeapons.Clicked += _ => _hud.RequestWeaponSwap();
	    SetToggleIcons(_solo, "TB_SOLO", Strings.T("hud.toggle.solo"));
	    // The stealth button's normal and checked textures are kept so UpdateBar can draw the
	    // stealth entry on a pad column.
	    var stealthArt = SetToggleIcons(_stealth, "TB_STEALTH", GameStrings.Get(new GameStrRef(247, "Stealth")));
	    _stealthOff = stealthArt.Normal;
	    _stealthOn = stealthArt.Checked;
	    SetToggleIcons(_pause, "TB_PAUSE", GameStrings.Get(GameWords.Pause));
	    // Shipped mouse art, when present, is applied after the state icons set by SetToggleIcons.
	    SetArtIcons(_solo, "solo");
	    SetArtIcons(_stealth, "stealth");
	    SetArtIcons(_pause, "pause");
	    _switchWeapons.SetArtIcons(UiArt.Get("icons", "switch_weapons", 64), UiArt.Get("icons", "switch_weapons-dim", 64));
	    // The pause panel stops mouse events so a click on it unpauses through OnPausePanelInput
	    // instead of passing to controls behind it.
	    _pausePanel.MouseFilter = MouseFilterEnum.Stop;
	    _pausePanel.GuiInput += OnPausePanelInput;
	    BuildMenuStrip();
	    // Sizes the strip to its natural size, keeping the right and top offsets from the scene.
	    _menuStrip.OffsetLeft = _menuStrip.OffsetRight - _menuStrip.StripSize.X;
	    _menuStrip.OffsetBottom = _menuStrip.OffsetTop + _menuStrip.StripSize.Y;
	    SetTooltips();
	    _minimap = new MinimapView { Name = "Minimap" };
	    _minimap.Initialize(_hud.Gui);
	    _minimapArea.AddChild(_minimap);
	    // Asks the Gui for the current map's texture when a map is loaded.
	    var currentMap = _hud.World.Map;
	    if (currentMap != null) _hud.Gui.Texture(currentMap.Info.Texture);
	    var inputMode = InputMode.Instance;
	    if (inputMode != null) inputMode.Changed += OnInputModeChanged;
	    // Lays out the bar for the current input mode now; OnInputModeChanged repeats this on
	    // every mode switch.
	    ArrangeForMode();
	    // The glyph set lives as long as this node and is disposed in _ExitTree.
	    _glyphs = new PromptGlyphs(_hud.World.Data);
	    _glyphs.Changed += OnGlyphsChanged;
	    _leaderSwap.Glyphs = _glyphs;
	    _leaderSwap.SetPrompts([PelbeniaMenu.SwapPrompt]);
    }

    /// <summary>
    /// Clears the caches of text built with glyphs (pause panel lines, solo press line, combat
    /// line) so each is rebuilt with the new glyphs the next time it is shown.
    /// </summary>
    private void OnGlyphsChanged()
    {
	    _pauseReasonShown = int.MinValue;
	    _soloPressShown = false;
	    _lineShown = int.MinValue;
    }

    /// <summary>
    /// Detaches from the shared InputMode instance and disposes the glyphs; _glyphs is null
    /// afterwards, which the ?. calls elsewhere tolerate.
    /// </summary>
    public override void _ExitTree()
    {
	    base._ExitTree();
	    var mode = InputMode.Instance;
	    if (mode != null) mode.Changed -= OnInputModeChanged;
	    _glyphs?.Dispose();
	    _glyphs = null;
    }

    /// <summary>
    /// The template becomes slot 0 and each duplicate is appended to the template's parent, so
    /// child order matches array order; Index then records each slot's array position.
    /// </summary>
    private static void BuildSlots(HudSlot template, HudSlot[] slots)
    {
	    slots[0] = template;
	    for (var i = 1; i < slots.Length; ++i)
	    {
		    slots[i] = (HudSlot)template.Duplicate();
		    template.GetParent().AddChild(slots[i]);
	    }
	    for (var i = 0; i < slots.Length; ++i) slots[i].Index = i;
    }

    /// <summary>The three capsules of the target boxes, each holding one slot whose reach covers its capsule and half
    /// the gap to its neighbours.</summary>
    private void BuildCapsules(UiPanel template)
    {
	    var row = (HBoxContainer)template.GetParent();
	    var gap = row.GetThemeConstant("separation") / 2f;
	    for (var i = 0; i < _capsules.Length; ++i)
	    {
		    var capsule = i == 0 ? template : (UiPanel)template.Duplicate();
		    if (i > 0) row.AddChild(capsule);
		    _capsules[i] = capsule;
		    var slot = capsule.GetNode<HudSlot>("Slot");
		    slot.Index = i;
		    _actionSlots[i] = slot;
		    // Inset is half the spare room around the slot: a capsule 80 wide holding a 64-wide
		    // slot gives 8 on each side. Outer capsules get no gap share on their outer side, so
		    // with separation 10 the middle slot reaches 8 + 5 = 13 both ways.
		    var inset = (capsule.CustomMinimumSize.X - (slot.OffsetRight - slot.OffsetLeft)) / 2f;
		    var rise = (capsule.CustomMinimumSize.Y - (slot.OffsetBottom - slot.OffsetTop)) / 2f;
		    slot.ReachLeft = inset + (i > 0 ? gap : 0);
		    slot.ReachRight = inset + (i < _capsules.Length - 1 ? gap : 0);
		    slot.ReachUp = slot.ReachDown = rise;
	    }
    }

    /// <summary>A slot reaches half the row's gap towards each side that still has a visible slot beyond it.</summary>
    private static void MeetNeighbours(HudSlot[] slots)
    {
	    // The half gap applies only when the slots sit in an HBoxContainer; otherwise every reach
	    // is zero.
	    var separation = slots[0].GetParent() is HBoxContainer row
		    ? row.GetThemeConstant("separation") / 2f
		    : 0f;
	    for (var i = 0; i < slots.Length; ++i)
	    {
		    var wallLeft = false;
		    var wallRight = false;
		    // Each loop walks outward and stops at the first visible slot it checks: with
		    // visibility hidden, shown, hidden, the first slot reaches right but not left, and the
		    // third reaches left but not right. A slot's own visibility is not considered.
		    for (var j = i - 1; j >= 0 && !wallLeft; wallLeft = slots[j].Visible, --j) { }
		    for (var j = i + 1; j < slots.Length && !wallRight; wallRight = slots[j].Visible, ++j) { }
		    slots[i].ReachLeft = wallLeft ? separation : 0;
		    slots[i].ReachRight = wallRight ? separation : 0;
	    }
    }

    private void BuildMenuStrip()
    {
	    // No tab starts selected; pressing one plays sound 0 and opens the menu at that tab, whose
	    // index is its MenuTabId.
	    _menuStrip.SetTabs(UiTabIcons.Order);
	    _menuStrip.Current = -1;
	    _menuStrip.TabPressed += i => { GuiControlNode.PlaySound(0); _hud.OpenMenuTab((MenuTabId)i); };
    }

    private void SetTooltips()
    {
	    // Tooltips are lambdas, so their text is produced at show time with the glyphs and key map
	    // current then.
	    var game = _hud.World.Data.Install.Game;
	    _menuStrip.TabTooltip = i => ControlTooltips.MenuTab(game, (MenuTabId)i) is { } tab ? Tip(tab) : null;
	    UiTooltip.Set(_solo, ControlTooltips.Solo(game) is { } solo ? () => Tip(solo) : null, false, false);
	    // Switch weapons falls back to the Pelbenia-specific tooltip when the game has none, and
	    // that fallback is looked up each time it is shown.
	    UiTooltip.Set(_switchWeapons, ControlTooltips.SwapWeapons(game) is { } swapTip
		    ? () => Tip(swapTip)
		    : () => ControlTooltips.PelbeniaSwapWeapons(_hud.World.Data) is { } pelbeniaSwap
			    ? UiTooltip.PartsText(pelbeniaSwap, _glyphs)
			    : null, false, false);
	    UiTooltip.Set(_stealth, ControlTooltips.Stealth(game) is { } stealth ? () => Tip(stealth) : null, false, false);
	    UiTooltip.Set(_pause, ControlTooltips.Pause(game) is { } pause ? () => Tip(pause) : null, false, false);
	    UiTooltip.Set(_queue, ControlTooltips.ClearOne(game) is { } clear ? () => Tip(clear) : null, false, false);
	    _stealthLabel = _hud.PadStealthLabel;
	    foreach (var slot in _barSlots)
	    {
		    // Only mouse bar boxes (slots 3 and up) get a tooltip, for box Index - 3, and it
		    // yields null while a controller is active, checked at show time.
		    if (slot.Index < 3) continue;
		    var tip = SlotTip(game, ControlTooltips.ActionBox(game, slot.Index - 3));
		    slot.Tooltip = tip == null ? null : part => _pad ? null : tip(part);
	    }
	    foreach (var slot in _actionSlots)
	    {
		    slot.Tooltip = SlotTip(game, ControlTooltips.TargetBox(game, slot.Index));
	    }
    }

    /// <summary>One tooltip reading for the slot and its two arrows.</summary>
    private Func<HudSlotPart, string> SlotTip(GameKind game, ControlTooltip? box)
    {
	    // Null when the box has no tooltip; otherwise the Up and Down parts read the arrow
	    // tooltips, either of which may be absent, and every other part reads the box's own.
	    if (box is not { } slot) return null;
	    var up = ControlTooltips.ArrowUp(game);
	    var down = ControlTooltips.ArrowDown(game);
	    return part => part switch
	    {
		    HudSlotPart.Up => up is { } u ? Tip(u) : null,
		    HudSlotPart.Down => down is { } d ? Tip(d) : null,
		    _ => Tip(slot),
	    };
    }

    /// <summary>
    /// Renders a control tooltip with strings from the talk table, key names from the key map in
    /// the PC input context, and the current glyphs.
    /// </summary>
    private string Tip(ControlTooltip tooltip) => UiTooltip.ControlText(tooltip, id => _hud.World.Data.Tlk.GetString(id),
	    _hud.World.Data.KeyMap, InputContexts.PC, _glyphs);

    /// <summary>
    /// Column currently selected on the pad; UpdateBar shows that slot as focused under a
    /// controller.
    /// </summary>
    private int PadSelected => _hud.PadSelection.Column;

    private void OnInputModeChanged() => ArrangeForMode();

    /// <summary>
    /// True while the controller input mode is active, refreshed by ArrangeForMode; _viewSize and
    /// _viewScale are the last inputs FitSafeArea applied.
    /// </summary>
    private bool _pad;
    private Vector2 _viewSize;
    private float _viewScale;
    private bool _pauseOnly;
    /// <summary>Where the pause panel rested before the pause-only frame moved it.</summary>
    private (float Left, float Top, float Right, float Bottom)? _pausePanelHome;
    /// <summary>
    /// Pips widget, creature and effect version last counted by ShowTargetLook; shared by the
    /// cornered and floating pips, so switching widgets forces a recount.
    /// </summary>
    private (HudPips Pips, CreatureObject Host, int Version) _targetPipsShown;

    /// <summary>
    /// Re-lays out the bar for the input mode: slot visibility, arrow sizes, neighbour reaches, bar
    /// width, queue position and strip visibility. Both pointed boxes are reset to -1 so none stays
    /// marked from the previous mode.
    /// </summary>
    private void ArrangeForMode()
    {
	    _pad = InputMode.Instance?.Mode == InputModeKind.Pad;
	    var boxes = _hud.PadColumnCount;
	    var mouse = _hud.BarBoxCount;
	    for (var i = 0; i < PadSlots; ++i)
		    _barSlots[i].Visible = _pad ? _hud.PadColumnShown(i) : i >= 3 && _hud.BarBoxShown(i - 3);
	    var arrows = _pad ? PadArrowSize : MouseArrowSize;
	    foreach (var slot in _barSlots) slot.ArrowSize = arrows;
	    foreach (var slot in _actionSlots) slot.ArrowSize = arrows;
	    MeetNeighbours(_barSlots);
	    // Bar width fits the shown count plus a fixed 20: six 64-wide slots with separation 8 give
	    // 384 + 40 + 20 = 444. The queue then starts at the bar's right edge.
	    var shown = _pad ? boxes : mouse;
	    var rowWidth = shown * _barSlots[0].CustomMinimumSize.X +
		    (shown - 1) * ((Godot.Control)_barSlots[0].GetParent()).GetThemeConstant("separation") + 20;
	    _bar.OffsetRight = _bar.OffsetLeft + rowWidth;
	    _queue.OffsetLeft = _bar.OffsetRight;
	    _queue.OffsetRight = _queue.OffsetLeft + _queue.Width;
	    _menuStrip.Visible = !_pad && !_pauseOnly;
	    // On a switch to mouse the floating widget is hidden; UpdateTarget shows it again when it
	    // is needed.
	    if (!_pad) _floating.Visible = false;
	    _hud.PointedTargetBox = -1;
	    _hud.PointedBarBox = -1;
    }

    /// <summary>
    /// Under a controller a click first selects the slot's pad column and stops if that fails; the
    /// arrows step the column, the body uses its entry and, when the Hud answers DefaultAction,
    /// fires the interaction's default action. With the mouse, slots below 3 act on target boxes
    /// and the rest on bar box Index - 3.
    /// </summary>
    private void OnBarSlotPressed(HudSlot slot, HudSlotPart part)
    {
	    var s = slot.Index;
	    if (_pad)
	    {
		    if (!_hud.PadSelection.Select(s)) return;
		    if (part == HudSlotPart.Up) _hud.PadStep(WorldPadAction.BarUp);
		    else if (part == HudSlotPart.Down) _hud.PadStep(WorldPadAction.BarDown);
		    else if (_hud.PadUse(false) == HudPadUse.DefaultAction) _hud.Interaction?.DefaultActionKey(false);
		    return;
	    }
	    if (s < 3) UseOrStepTarget(s, part);
	    else
	    {
		    var box = s - 3;
		    if (part == HudSlotPart.Up) _hud.ScrollBar(box, -1);
		    else if (part == HudSlotPart.Down) _hud.ScrollBar(box, 1);
		    else _hud.UseBar(box, _hud.HoldingShift);
	    }
    }

    /// <summary>
    /// A negative wheel step moves up, like the Up arrow; under a controller the column must be
    /// selected first.
    /// </summary>
    private void OnBarSlotWheel(HudSlot slot, int step)
    {
	    if (_pad)
	    {
		    if (_hud.PadSelection.Select(slot.Index))
			    _hud.PadStep(step < 0 ? WorldPadAction.BarUp : WorldPadAction.BarDown);
	    }
	    else if (slot.Index < 3) _hud.WheelTargetBox(slot.Index, step);
	    else _hud.ScrollBar(slot.Index - 3, step);
    }

    /// <summary>
    /// Up steps the box's choice by -1, Down by +1, and the body uses the box, passing whether
    /// shift is held.
    /// </summary>
    private void UseOrStepTarget(int box, HudSlotPart part)
    {
	    if (part == HudSlotPart.Up) _hud.StepTargetBox(box, -1);
	    else if (part == HudSlotPart.Down) _hud.StepTargetBox(box, 1);
	    else _hud.UseTargetBox(box, _hud.HoldingShift);
    }

    /// <summary>Which panel of our UI is under a screen point, so the pick ray knows the pointer is over it.</summary>
    public PickLayer PanelAt(Vector2 screen)
    {
	    // Checked in order: the cornered name panel, then, only while the floating widget shows,
	    // its name panel and then its action row.
	    if (!this.IsVisibleInTree()) return PickLayer.None;
	    if (_targetPanel.Visible && _targetPanel.GetGlobalRect().HasPoint(screen))
		    return PickLayer.NamePanel;
	    if (!_floating.Visible) return PickLayer.None;
	    if (_floatName.Visible && _floatName.GetGlobalRect().HasPoint(screen))
		    return PickLayer.NamePanel;
	    if (_targetActions.Visible && _targetActions.GetGlobalRect().HasPoint(screen))
		    return PickLayer.ActionBox;
	    return PickLayer.None;
    }

    /// <summary>
    /// FitSafeArea runs first so later steps read this frame's safe-area offsets, and the pad
    /// selection is updated before UpdateBar reads it.
    /// </summary>
    public void UpdateView(float delta)
    {
	    FitSafeArea();
	    _hud.UpdatePadSelection(_pad);
	    UpdateTarget(delta);
	    UpdateBar();
	    UpdateCombat();
	    UpdateParty();
	    UpdateMinimap();
	    UpdateNotices();
	    UpdateStates();
	    UpdatePausePanel();
	    UpdateSoloPanel();
	    UpdateReticles();
    }

    /// <summary>Pause-only presentation: everything but the safe area and the pause panel is hidden, and shown
    /// again when the mode ends.</summary>
    public bool PauseOnly
    {
	    get => _pauseOnly;
	    set
	    {
		    // Setting the same value again does nothing, so items are never recorded twice.
		    if (_pauseOnly == value) return;
		    _pauseOnly = value;
		    if (value)
		    {
			    // Hides the visible children of the HUD root and of the safe area; the safe area
			    // and the pause panel themselves stay shown.
			    HideForPauseOnly(this);
			    HideForPauseOnly(_safe);
			    return;
		    }
		    foreach (var item in _hiddenForPauseOnly)
			    if (GodotObject.IsInstanceValid(item)) item.Visible = true;
		    _hiddenForPauseOnly.Clear();
		    // Puts back the pause panel position saved by UpdatePauseOnly.
		    if (_pausePanelHome is { } home)
		    {
			    (_pausePanel.OffsetLeft, _pausePanel.OffsetTop, _pausePanel.OffsetRight, _pausePanel.OffsetBottom) = home;
			    _pausePanelHome = null;
		    }
	    }
    }

    /// <summary>
    /// Only direct children are considered, and only those currently visible are hidden and
    /// recorded, so anything already hidden stays hidden when the mode ends.
    /// </summary>
    private void HideForPauseOnly(Node parent)
    {
	    foreach (var child in parent.GetChildren())
	    {
		    if (child is CanvasItem item && item.Visible && item != _safe && item != _pausePanel)
		    {
			    item.Visible = false;
			    _hiddenForPauseOnly.Add(item);
		    }
	    }
    }

    /// <summary>
    /// Frame update for pause-only presentation: refits the safe area, refreshes the pause panel
    /// and, during a mini-game, moves the panel to the centre once, saving its home offsets for
    /// PauseOnly to restore.
    /// </summary>
    public void UpdatePauseOnly()
    {
	    FitSafeArea();
	    UpdatePausePanel();
	    if (_hud.World.MiniGame == null || _pausePanelHome != null) return;
	    _pausePanelHome = (_pausePanel.OffsetLeft, _pausePanel.OffsetTop, _pausePanel.OffsetRight, _pausePanel.OffsetBottom);
	    var width = _pausePanel.OffsetRight - _pausePanel.OffsetLeft;
	    var height = _pausePanel.OffsetBottom - _pausePanel.OffsetTop;
	    var size = _safe.Size;
	    // For a safe area 1000 wide and a panel 200 wide, left is -600 and right -400, putting the
	    // panel's centre 500 from the left when its offsets are measured from the right edge; top
	    // is likewise half the spare height.
	    _pausePanel.OffsetLeft = -(size.X + width) / 2;
	    _pausePanel.OffsetRight = _pausePanel.OffsetLeft + width;
	    _pausePanel.OffsetTop = (size.Y - height) / 2;
	    _pausePanel.OffsetBottom = _pausePanel.OffsetTop + height;
    }

    /// <summary>Keeps the HUD's controls inside the viewport's safe area; recomputed only when the view size or the
    /// UI scale changes.</summary>
    private void FitSafeArea()
    {
	    var view = GetViewport().GetVisibleRect().Size;
	    var scale = UiScaleFactor;
	    if (view == _viewSize && scale == _viewScale) return;
	    _viewSize = view;
	    _viewScale = scale;
	    var safe = PelbeniaUi.SafeArea(GetViewport());
	    // Offsets are in UI units, so screen pixels are divided by the scale; right and bottom are
	    // negative distances in from the far edges. A 1920-wide view whose safe area ends at 1860,
	    // at scale 1.5, gives OffsetRight -40.
	    _safe.OffsetLeft = safe.Position.X / scale;
	    _safe.OffsetTop = safe.Position.Y / scale;
	    _safe.OffsetRight = -(view.X - safe.End.X) / scale;
	    _safe.OffsetBottom = -(view.Y - safe.End.Y) / scale;
    }

    public TargetWidgetMode TargetWidget => _hud.World.Data.Options.Pelbenia.TargetWidget;
    /// <summary>
    /// Floating mode always floats, Cornered never does, and any other setting floats with the
    /// mouse and stays cornered under a controller.
    /// </summary>
    private bool Floating => TargetWidget switch
    {
	    TargetWidgetMode.Floating => true,
	    TargetWidgetMode.Cornered => false,
	    _ => !_pad,
    };

    /// <summary>
    /// Shows the target in the cornered panel or in the floating widget. The floating widget is
    /// also used in cornered mode when the mouse shows target boxes; it then holds only the box row
    /// and its caption. The pointed target box is published to the Hud each frame.
    /// </summary>
    private void UpdateTarget(float delta)
    {
	    var target = _hud.TargetShown;
	    var floating = Floating;
	    var showPanel = target != null && !floating;
	    if (_targetPanel.Visible != showPanel) _targetPanel.Visible = showPanel;
	    if (target == null)
	    {
		    HideFloating();
		    return;
	    }
	    // A temporary name wins over the plain name; the floating panel with the mouse shows
	    // TargetNameText instead.
	    var text = _hud.TargetTemporaryName ?? _hud.TargetPlainName;
	    if (floating)
		    ShowTargetLook(target, _floatName, _floatNameText,
			    _pad ? text : _hud.TargetNameText, _floatHealth, _floatPips);
	    else
		    ShowTargetLook(target, _targetPanel, _targetName, text, _targetHealth, _targetPips);

	    var boxes = !_pad && _hud.TargetBoxesShown;
	    if (!floating && !boxes)
	    {
		    HideFloating();
		    return;
	    }
	    if (!_floating.Visible) _floating.Visible = true;
	    if (_floatName.Visible != floating) _floatName.Visible = floating;
	    if (_floatPips.Visible != floating) _floatPips.Visible = floating;
	    if (_targetActions.Visible != boxes) _targetActions.Visible = boxes;
	    var pointerOver = false;
	    var pointed = -1;
	    // Capsule borders highlight the hovered box, and the last hovered index becomes the
	    // pointed box.
	    if (boxes)
		    for (var i = 0; i < _actionSlots.Length; ++i)
		    {
			    var state = _hud.TargetSlot(i);
			    var focus = _actionSlots[i].Hovered;
			    FillSlot(_actionSlots[i], state, focus);
			    _capsules[i].BorderRole = focus ? UiColorRole.Accent : UiColorRole.FadedBorder;
			    if (focus)
			    {
				    pointerOver = true;
				    pointed = i;
			    }
		    }
	    _actionCaption.Text = boxes && !floating ? _hud.TargetBoxText ?? string.Empty : string.Empty;
	    _hud.PointedTargetBox = pointed;
	    LayoutFloating(floating, boxes);
	    // The widget is held in place while the pointer is over a box or anywhere in its rect.
	    PlaceFloating(target, pointerOver || _floating.GetGlobalRect().HasPoint(GetViewport().GetMousePosition()));
    }

    /// <summary>The name panel's look for a target: its border and health fill follow hostility, the health fill
    /// also poison, and the effect pips are recounted only when the target or its effects change.</summary>
    private void ShowTargetLook(Interactable target, UiPanel panel, UiText name, string text, UiBar healthBar, HudPips pips)
    {
	    name.Text = text;
	    var hostile = _hud.FocusHostile;
	    panel.BorderRole = hostile ? UiColorRole.Combat : UiColorRole.Accent;
	    var health = _hud.TargetHealth;
	    // A negative TargetHealth hides the bar.
	    var showHealth = health >= 0;
	    if (healthBar.Visible != showHealth) healthBar.Visible = showHealth;
	    if (showHealth)
	    {
		    healthBar.Value = health;
		    var poisoned = target.Core is CreatureObject { Poisoned: true };
		    // Poison's colour takes priority over hostility.
		    healthBar.FillRole = poisoned ? UiColorRole.Friendly : hostile ? UiColorRole.Combat : UiColorRole.Accent;
	    }
	    var creature = target.Core as CreatureObject;
	    var version = creature?.EffectIconsVersion ?? 0;
	    // Pips are recounted only when the widget, creature or effect version changes; a target
	    // that is not a creature gets default counts.
	    if (_targetPipsShown.Pips != pips || _targetPipsShown.Host != creature || _targetPipsShown.Version != version)
	    {
		    _targetPipsShown = (pips, creature, version);
		    var (dots, stars) = creature == null
			    ? default
			    : HudEffectPips.Count(0, creature.EffectIcons, _hud.World.Data.Get2DA("effecticon"));
		    pips.Set(dots, stars);
	    }
    }

    private const float FloatingGap = 6;
    private const float FloatingPipsHeight = 18;
    private const float FloatingPipsInset = 4;
    private const float CaptionPadY = 4;
    private const float CaptionPadX = 12;
    private CaptionFit _floatingCaptionFit;
    /// <summary>The widget stays where it was placed while the pointer is over it and for half a second after.</summary>
    private ulong _holdActionsUntil;
    /// <summary>
    /// Target the hold applies to; a different target is placed at once even while the hold time
    /// runs.
    /// </summary>
    private Interactable _heldTarget;

    /// <summary>Floating stack: the name panel, then its pip line, then the caption panel, then the row of target
    /// boxes, each centred in the widest part. The widget keeps its bottom centre when its size changes.</summary>
    private void LayoutFloating(bool name, bool boxes)
    {
	    var nameWidth = _floatName.Size.X;
	    var nameHeight = _floatName.Size.Y;
	    var rowWidth = RowWidth();
	    var rowHeight = _capsules[0].CustomMinimumSize.Y;
	    var captionWidth = rowWidth;
	    // The caption takes room only when boxes show and its text is non-empty.
	    var captionHeight = boxes ? FloatingCaptionHeight(captionWidth) : 0f;
	    var captionShown = captionHeight > 0;
	    if (_captionPanel.Visible != captionShown) _captionPanel.Visible = captionShown;
	    // Width is the widest shown part, and the name panel and box row are each centred in it.
	    var width = MathF.Max(name ? nameWidth : 0, boxes ? rowWidth : 0);
	    var ty = 0f;
	    if (name)
	    {
		    SetPosition(_floatName, new Vector2((width - nameWidth) / 2, 0));
		    ty = nameHeight + FloatingGap;
		    if (_floatPips.HasPips)
		    {
			    SetPosition(_floatPips, new Vector2(FloatingPipsInset, ty));
			    var pipsSize = new Vector2(width - FloatingPipsInset * 2, FloatingPipsHeight);
			    if (_floatPips.Size != pipsSize) _floatPips.Size = pipsSize;
			    _floatPips.Room = pipsSize.X;
			    ty += FloatingPipsHeight + FloatingGap;
		    }
	    }
	    if (captionShown)
	    {
		    SetPosition(_captionPanel, new Vector2((width - captionWidth) / 2, ty));
		    var captionSize = new Vector2(captionWidth, captionHeight);
		    if (_captionPanel.Size != captionSize) _captionPanel.Size = captionSize;
		    ty += captionHeight + FloatingGap;
	    }
	    if (boxes)
	    {
		    SetPosition(_targetActions, new Vector2((width - rowWidth) / 2, ty));
		    var boxesSize = new Vector2(rowWidth, rowHeight);
		    if (_targetActions.Size != boxesSize) _targetActions.Size = boxesSize;
		    ty += rowHeight;
	    }
	    else ty -= FloatingGap;
	    var height = MathF.Max(ty, name ? nameHeight : 0);
	    var oldSize = _floating.Size;
	    if (oldSize == new Vector2(width, height)) return;
	    // Growing from 200×80 to 240×100 moves the position by (-20, -20), so the bottom centre,
	    // which PlaceFloating aims at the target, stays put.
	    _floating.Position -= new Vector2((width - oldSize.X) / 2, height - oldSize.Y);
	    _floating.Size = new Vector2(width, height);
    }

    /// <summary>
    /// Three capsules of width w with separation s span 3w + 2s; used for both the widget width and
    /// the caption width.
    /// </summary>
    private float RowWidth()
    {
	    var count = _capsules.Length;
	    var gap = ((HBoxContainer)_capsules[0].GetParent()).GetThemeConstant("separation");
	    return count * _capsules[0].CustomMinimumSize.X + (count - 1) * gap;
    }

    /// <summary>The caption panel's height at this width, measured with the label's font (like PanelHeight above);
    /// zero while its text is empty.</summary>
    private float FloatingCaptionHeight(float width)
    {
	    var text = _actionCaption.Text;
	    if (text.Length == 0) return 0f;
	    var scale = Mathf.Max(0.0001f, UiScaleFactor);
	    ref var fit = ref _floatingCaptionFit;
	    if (fit.Text == text && fit.Width == width && fit.Scale == scale) return fit.Height;
	    var px = Math.Max(1, (int)MathF.Round(_actionCaption.FontSize * scale));
	    var font = UiStyle.Font(_actionCaption.FontRole);
	    // The wrap width leaves CaptionPadX on each side.
	    var wrapped = UiText.WrappedHeight(font, text, MathF.Floor((width - CaptionPadX * 2) * scale), px);
	    // A wrapped height of 40 px at scale 2 becomes 20 UI units, plus 12 of vertical padding,
	    // giving 32.
	    var height = MathF.Ceiling(MathF.Max(font.GetHeight(px), wrapped) / scale) + CaptionPadY * 2 + CaptionPadY;
	    fit = new CaptionFit(text, width, scale, height);
	    return height;
    }

    private static void SetPosition(Godot.Control c, Vector2 at)
    {
	    if (c.Position != at) c.Position = at;
    }

    /// <summary>
    /// With the mouse no target box may stay pointed once the widget hides; under a controller the
    /// pointed box is left alone.
    /// </summary>
    private void HideFloating()
    {
	    if (_floating.Visible) _floating.Visible = false;
	    if (!_pad) _hud.PointedTargetBox = -1;
    }

    /// <summary>
    /// Positions the floating widget above the target's name or look point. Skipped while the hold
    /// is on for the same target, with no camera, with no point, or with the point behind the
    /// camera; the widget then keeps its last position.
    /// </summary>
    private void PlaceFloating(Interactable target, bool pointerOver)
    {
	    // Each frame the pointer stays over the widget pushes the hold 500 ms ahead.
	    if (pointerOver) _holdActionsUntil = Time.GetTicksMsec() + 500;
	    if (Time.GetTicksMsec() < _holdActionsUntil && _heldTarget == target) return;
	    _heldTarget = target;

	    var camera = _hud.Camera;
	    if (camera == null) return;
	    var point = target.NamePoint() ?? target.LookPoint();
	    if (point is not { } world || camera.IsPositionBehind(world)) return;
	    var scale = UiScaleFactor;
	    var projected = camera.UnprojectPosition(world);
	    // The camera's viewport may be sized differently from ours; map its pixels onto this canvas.
	    var canvas = GetViewport().GetVisibleRect().Size;
	    var actual = camera.GetViewport().GetVisibleRect().Size;
	    // With a 1920-wide camera viewport, a 1920-wide canvas and UI scale 1.5, a projected x of
	    // 960 becomes 640 UI units.
	    projected *= canvas / actual / scale;
	    var size = _floating.Size;
	    // Centred on the point, with its bottom four gaps (24 units) above it.
	    var at = new Vector2(projected.X - size.X / 2, projected.Y - size.Y - FloatingGap * 4);
	    var safe = new Vector2(_safe.OffsetLeft, _safe.OffsetTop);
	    if (_hud.FocusReticleRect is { } reticle)
	    {
		    // Above the focus reticle, or below it when there is no room above.
		    at.Y = MathF.Min(at.Y, reticle.Position.Y / scale - size.Y - 8);
		    if (at.Y < safe.Y) at.Y = reticle.End.Y / scale + 8;
	    }
	    // Clamp to the safe area, keeping the widget's bottom at least 200 units above the safe
	    // bottom; Max keeps the range valid when the widget is larger than the space.
	    var right = Size.X + _safe.OffsetRight - size.X;
	    var bottom = Size.Y + _safe.OffsetBottom - size.Y - 200;
	    at.X = Mathf.Clamp(at.X, safe.X, Mathf.Max(safe.X, right));
	    at.Y = Mathf.Clamp(at.Y, safe.Y, Mathf.Max(safe.Y, bottom));
	    // Two passes, because moving clear of one blocker can push the widget into another already
	    // checked; after the second pass an overlap can remain.
	    for (var pass = 0; pass < 2; ++pass)
		    foreach (var blocker in _topBlockers)
		    {
			    if (!blocker.IsVisibleInTree()) continue;
			    // Blocker rects are converted to this HUD's UI units, the same units as at and
			    // size.
			    var rect = LocalRect(blocker);
			    // A blocker on the right half pushes the widget to its left and one on the left
			    // half to its right, 8 units clear.
			    if (!rect.Intersects(new Rect2(at, size))) continue;
			    if (blocker == _combatBand) at.Y = rect.End.Y + 8; // under the combat band, not off to a side
			    else if (rect.GetCenter().X > Size.X / 2) at.X = rect.Position.X - size.X - 8;
			    else at.X = rect.End.X + 8;
		    }
	    _floating.Position = at;
    }

    /// <summary>
    /// Converts a control's global rect into this HUD's UI units by offsetting from the HUD's
    /// global position and dividing by the scale.
    /// </summary>
    private Rect2 LocalRect(Godot.Control c)
    {
	    var r = c.GetGlobalRect();
	    var scale = UiScaleFactor;
	    return new Rect2((r.Position - GlobalPosition) / scale, r.Size / scale);
    }

    /// <summary>
    /// An entry is empty with no count or no icon. Focus overrides the rest state; a non-empty
    /// unusable entry is Disabled and dimmed, its alpha lifted fourfold up to 1, so 0.2 becomes
    /// 0.8. Zoom z crops the centre 1/z of the picture: zoom 2 gives region (0.25, 0.25, 0.5, 0.5),
    /// zero or less keeps the whole picture. Arrows show only with more than one choice.
    /// </summary>
    private static void FillSlot(HudSlot slot, HudSlotState state, bool focused)
    {
	    var empty = state.Count == 0 || state.Icon == null;
	    slot.Picture = empty ? null : state.Icon;
	    slot.State = empty
		    ? focused ? UiSlotState.Focused : UiSlotState.Empty
		    : focused ? UiSlotState.Focused : state.Usable ? UiSlotState.Rest : UiSlotState.Disabled;
	    slot.Dimmed = !empty && !state.Usable;
	    slot.PictureAlpha = state.Usable ? state.Alpha : Math.Min(1f, state.Alpha / 0.25f);
	    var zoom = state.Zoom > 0f ? 1f / state.Zoom : 1f;
	    slot.PictureRegion = new Rect2((1 - zoom) / 2, (1 - zoom) / 2, zoom, zoom);
	    slot.PictureRole = state.Tint;
	    slot.ArrowUp = slot.ArrowDown = state.Count > 1;
    }

    /// <summary>
    /// Fills each visible bar slot from the pad column entries or from the mouse bar boxes,
    /// publishes the hovered bar box, then sets the caption and resizes the bar to fit it.
    /// </summary>
    private void UpdateBar()
    {
	    var select = PadSelected;
	    var pointedBox = -1;
	    for (var i = 0; i < PadSlots; ++i)
	    {
		    var slot = _barSlots[i];
		    if (!slot.Visible) continue;
		    if (_pad)
		    {
			    var entry = _hud.PadSlot(i);
			    // A column showing stealth draws the stealth toggle icon instead, in its checked
			    // art while the leader's stealth shows, keeping the entry's count.
			    if (_hud.PadShowsStealth(i))
				    entry = new HudSlotState(entry.Count, _hud.World.Leader is { StealthShown: true } ? _stealthOn ?? _stealthOff : _stealthOff,
					    1f, _stealthLabel, true, StealthZoom, UiColorRole.None);
			    FillSlot(slot, entry, i == select);
		    }
		    else
		    {
			    var focus = slot.Hovered;
			    FillSlot(slot, _hud.BarSlot(i - 3), focus);
			    if (focus) pointedBox = i - 3;
		    }
	    }
	    _hud.PointedBarBox = pointedBox;
	    // The caption panel grows with its wrapped lines, anchored to the bar's bottom.
	    var alpha = 1f;
	    string caption;
	    if (!_pad) { caption = _hud.BarText; alpha = _hud.BarTextAlpha; }
	    else
	    {
		    // The pad caption falls back to the stealth label when the selected column shows
		    // stealth, then to empty.
		    caption = _hud.PadCaption ?? (_hud.PadShowsStealth(select) ? _stealthLabel : null) ?? "";
		    alpha = _hud.PadCaptionAlpha;
	    }
	    _caption.Text = caption;
	    var height = PanelHeight(_caption, ref _captionFit);
	    // The bar's top offset is negative, so a taller caption raises the top while the bottom
	    // stays in place.
	    if (_bar.OffsetTop != -height) _bar.OffsetTop = -height;
	    _caption.Alpha = alpha;
    }

    /// <summary>
    /// Builds the combat line with glyphs and the disengage prompt of the current controller
    /// scheme; when an icon comes back, U+FFFC marks where the label draws it and the pause text
    /// follows it.
    /// </summary>
    private void SetCombatLine(string raw)
    {
	    var (text, icon, pause) = CombatLineText.Build(raw, _glyphs,
		    CombatLineText.DisengagePrompt(Scheme), 128);
	    _combatMessage.InlineGlyph = icon;
	    _combatMessage.Text = icon == null ? text : text + "\uFFFC" + pause;
    }

    // The top row moves down with the combat band: the bump eases from 0 to the band's height and back.
    public float TopRowBump => MathF.Max(0, _bumpApplied);
    /// <summary>
    /// -1 before the first PlaceTopRow, so that call always lays out; TopRowBump reports 0 until
    /// then.
    /// </summary>
    private float _bumpApplied = -1;
    /// <summary>
    /// Last alpha given to the band and queue, -1 so the first shown frame always writes it.
    /// </summary>
    private float _bandAlpha = -1;

    /// <summary>
    /// Moves the bump towards 1 in combat and towards 0 outside it by elapsed time over
    /// BumpSeconds, eases it, and uses the eased value for the band's visibility and fade and for
    /// the top row's offset. The combat line is rebuilt only when its StrRef changes.
    /// </summary>
    private void UpdateCombat()
    {
	    var show = _hud.World.InCombatMode;
	    var now = Time.GetTicksUsec();
	    // The first call sees zero elapsed time, so the bump does not jump.
	    var elapsed = _bumpTicks == 0 ? 0f : (now - _bumpTicks) / 1_000_000f;
	    _bumpTicks = now;
	    if (_bumpProgress != (show ? 1f : 0f))
	    {
		    var step = elapsed / BumpSeconds;
		    _bumpProgress = show ? MathF.Min(1, _bumpProgress + step) : MathF.Max(0, _bumpProgress - step);
	    }
	    // Smoothstep easing: progress 0.25 gives 0.15625, so the top row moves round(36 × 0.15625)
	    // = 6 units.
	    var eased = _bumpProgress * _bumpProgress * (3 - 2 * _bumpProgress);
	    var bumped = _bumpProgress > 0;
	    if (_combatBand.Visible != bumped) _combatBand.Visible = bumped;
	    // The band and the queue fade in and out with the bump.
	    if (bumped && _bandAlpha != eased)
	    {
		    _bandAlpha = eased;
		    _combatBand.Modulate = new Color(1, 1, 1, eased);
		    _queue.Modulate = new Color(1, 1, 1, eased);
	    }
	    // The queue gets both the bumped flag and the live combat flag, which differ while the
	    // band fades out.
	    _queue.Set(bumped, show, _hud.QueueCount, _hud.QueueActive, _queueIcon);
	    PlaceTopRow(MathF.Round(BandHeight * eased));
	    if (!show) return;
	    var line = _hud.CombatLine.StrRef;
	    if (line != _lineShown)
	    {
		    _lineShown = line;
		    var id = CombatLineText.ShownStrRef(_hud.CombatLine);
		    // A StrRef of zero clears the line.
		    SetCombatLine(id != 0 ? _hud.World.Data.Tlk.GetString((uint)id) : "");
	    }
    }

    private PadScheme Scheme => _hud.World.Data.Options.Pelbenia.ControllerScheme;

    /// <summary>
    /// Moves the target panel, notices, minimap, menu strip and pause panel down by the bump,
    /// keeping each height; skipped when neither the bump nor the strip's visibility changed. The
    /// pause panel sits below the strip plus PausePanelGap while the strip shows.
    /// </summary>
    private void PlaceTopRow(float bump)
    {
	    var stripShown = _menuStrip.Visible;
	    if (bump == _bumpApplied && stripShown == _stripPlaced) return;
	    _bumpApplied = bump;
	    _stripPlaced = stripShown;
	    SetTop(_targetPanel, bump);
	    SetTop(_notices, NoticesTop + bump);
	    SetTop(_minimapFrame, bump);
	    SetTop(_menuStrip, bump);
	    SetTop(_pausePanel, (stripShown ? _menuStrip.StripSize.Y + PausePanelGap : 0) + bump);
    }

    /// <summary>
    /// Moves a control vertically while keeping its height.
    /// </summary>
    private static void SetTop(Godot.Control c, float top)
    {
	    var height = c.OffsetBottom - c.OffsetTop;
	    c.OffsetTop = top;
	    c.OffsetBottom = top + height;
    }

    private void UpdateParty()
    {
	    UpdatePortrait(_leader);
	    UpdatePortrait(_followers[0]);
	    UpdatePortrait(_followers[1]);
    }

    /// <summary>
    /// Hides a portrait whose slot has no member; otherwise refreshes its picture, vitality, poison
    /// and force every frame.
    /// </summary>
    private void UpdatePortrait(HudPortrait portrait)
    {
	    var slot = portrait.Slot;
	    var member = _hud.SlotMember(slot);
	    var occupied = member != null;
	    if (portrait.Visible != occupied) portrait.Visible = occupied;
	    if (member == null) return;
	    portrait.Portrait = _hud.SlotPortrait(slot);
	    portrait.Health = PointsBar.HudVitality(member);
	    portrait.Poisoned = member.Poisoned;
	    portrait.ShowForce = true;
	    portrait.Force = PointsBar.Force(member);
	    // The effect line only recounts when the slot's member, its status or its effect set changes.
	    var status = _hud.SlotStatus(slot);
	    var version = member.EffectIconsVersion;
	    if (_pipsShown[slot] != (member, status, version))
	    {
		    _pipsShown[slot] = (member, status, version);
		    var (dots, stars) = HudEffectPips.Count(status, member.EffectIcons, _hud.World.Data.Get2DA("effecticon"));
		    portrait.SetStatus(status, dots, stars);
	    }
    }

    /// <summary>
    /// The minimap's map is cleared while hidden and its frame updated only while shown; the fog
    /// uses the panel colour made fully opaque.
    /// </summary>
    private void UpdateMinimap()
    {
	    var shown = _hud.MinimapShown;
	    if (_minimapFrame.Visible != shown) _minimapFrame.Visible = shown;
	    if (_minimap == null) return;
	    _minimap.Map = shown ? _hud.World.Map : null;
	    _minimap.DrawnArrow = UiStyle.Color(UiColorRole.Accent);
	    var background = UiStyle.Color(UiColorRole.Panel);
	    background.A = 1;
	    _minimap.DrawnFogColor = background;
	    if (shown) _minimap.UpdateFrame(_hud.MinimapHeading, _minimapArea.Size);
    }

    /// <summary>
    /// Rebuilds the notice list each frame from every tag whose NotificationLeft is above zero.
    /// </summary>
    private void UpdateNotices()
    {
	    _notices.Begin();
	    for (var tag = 0; tag < StatusSummaryBlock.IconTags.Length; ++tag)
		    if (_hud.NotificationLeft(tag) > 0) _notices.Add(tag);
	    _notices.End();
    }

    /// <summary>
    /// Places the state buttons and sets each one's visibility and checked state. Solo, pause,
    /// weapon switch, stealth and the menu strip show only with the mouse, each with its own
    /// further condition; pause counts as checked when the player or a menu paused the game.
    /// </summary>
    private void UpdateStates()
    {
	    var core = _hud.World;
	    // The state buttons end a fixed gap left of the leader's portrait.
	    if (_leader.GetParent() is Godot.Control row && row.GetParent() is Godot.Control leaderRow &&
		    _solo.GetParent() is Godot.Control states && states.GetParent() is Godot.Control safe)
	    {
		    // The result is an offset from the safe area's right edge: leader x in safe
		    // coordinates, minus StatesGap, minus the safe width. A leader at x 1500 in a
		    // 1800-wide safe area gives -332.
		    var target = leaderRow.Position.X + row.Position.X + _leader.Position.X - StatesGap - safe.Size.X;
		    if (states.OffsetRight != target) states.OffsetRight = target;
	    }
	    var promptUp = core.Party.Members.Count > 0;
	    if (_leaderSwap.Visible != promptUp) _leaderSwap.Visible = promptUp;
	    var showSolo = !_pad && core.Party.Members.Count > 0;
	    if (_solo.Visible != showSolo) _solo.Visible = showSolo;
	    _solo.Checked = core.Party.SoloMode;
	    if (_pause.Visible == _pad) _pause.Visible = !_pad;
	    var showSwitch = !_pad && core.WeaponSetsEnabled;
	    if (_switchWeapons.Visible != showSwitch) _switchWeapons.Visible = showSwitch;
	    var showStealth = !_pad && core.CanToggleStealth(core.Leader);
	    if (_stealth.Visible != showStealth) _stealth.Visible = showStealth;
	    _stealth.Checked = core.Leader is { StealthShown: true };
	    _pause.Checked = (core.PausedBy & (PauseSource.Player | PauseSource.Menu)) != 0;
	    var showStrip = !_pad && !core.Data.Options.Game.HideInGameGui;
	    if (_menuStrip.Visible != showStrip) _menuStrip.Visible = showStrip;
	    if (showStrip)
	    {
		    // Unread marks are refreshed only while the strip shows.
		    _menuStrip.SetUnread((int)MenuTabId.Journal, MenuTabUnread.Of(core, MenuTabId.Journal));
		    _menuStrip.SetUnread((int)MenuTabId.Inventory, MenuTabUnread.Of(core, MenuTabId.Inventory));
	    }
    }

    /// <summary>Solo/Stealth/Pause: each state's art, with the word shown when no art ships. Returns the button's
    /// normal and checked icons.</summary>
    private (Texture2D Normal, Texture2D Checked) SetToggleIcons(HudButton button, string tag, string word)
    {
	    var (off, offDim, on, onDim) = _hud.ToggleIcons(tag);
	    var placeholder = false;
	    var normal = HudButton.WithoutRing(off, ref placeholder);
	    var checkedIcon = HudButton.WithoutRing(on, ref placeholder);
	    button.SetStateIcons(normal, HudButton.WithoutRing(offDim, ref placeholder), checkedIcon, HudButton.WithoutRing(onDim, ref placeholder));
	    // WithoutRing raises the flag for any placeholder among the four icons; the art is then
	    // drawn at 1.2 instead of 0.86.
	    button.ArtScale = placeholder ? 1.2f : 0.86f;
	    button.Text = off == null && on == null ? word : "";
	    return (normal, checkedIcon);
    }

    /// <summary>Mouse art for a toggle button (icons/<paramref name="name"/>_off|_on and their dim variants), when
    /// either ships.</summary>
    private static void SetArtIcons(HudButton button, string name)
    {
	    var off = UiArt.Get("icons", name + "_off", 64);
	    var on = UiArt.Get("icons", name + "_on", 64);
	    if (off == null && on == null) return;
	    button.SetArtIcons(off, UiArt.Get("icons", name + "_off-dim", 64), on, UiArt.Get("icons", name + "_on-dim", 64));
    }

    /// <summary>
    /// Toggles on left-button release only, but accepts both press and release so neither passes
    /// on.
    /// </summary>
    private void OnPausePanelInput(InputEvent @event)
    {
	    if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } clicked) return;
	    if (!clicked.Pressed) _hud.TogglePause("paused panel");
	    _pausePanel.AcceptEvent();
    }

    /// <summary>
    /// Shows the pause panel while PauseScreen says so, pulses its text alpha, and rebuilds its
    /// lines only when the pause reason or the mini-game press line changes.
    /// </summary>
    private void UpdatePausePanel()
    {
	    var core = _hud.World;
	    // Placed once under the menu strip, at the strip's width.
	    if (!_pausePanelPlaced)
	    {
		    _pausePanelPlaced = true;
		    _pausePanel.OffsetRight = _menuStrip.OffsetRight;
		    _pausePanel.OffsetLeft = _menuStrip.OffsetRight - _menuStrip.StripSize.X;
		    _pausePanel.OffsetBottom = _pausePanel.OffsetTop + PausePanelHeight;
	    }
	    var shown = PauseScreen.PanelShown(core);
	    if (_pausePanel.Visible != shown) _pausePanel.Visible = shown;
	    if (!shown) return;
	    var alpha = ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000.0);
	    _pauseReason.Alpha = alpha;
	    _pausePress.Alpha = alpha;
	    _pauseForfeit.Alpha = alpha;
	    // The mini-game press StrRef decides between a forfeit line and an unpause-minigame press
	    // line.
	    var miniGamePress = PauseScreen.MiniGamePressStrRef(core);
	    var forfeitPause = miniGamePress == PauseScreen.ForfeitStrRef;
	    var guiPause = miniGamePress == PauseScreen.UnpauseMiniGameStrRef;
	    if (core.PauseReason == _pauseReasonShown && miniGamePress == _pauseMiniGameShown) return;
	    _pauseReasonShown = core.PauseReason;
	    _pauseMiniGameShown = miniGamePress;
	    // The reason string may carry a second line after its first line break.
	    var raw = _hud.Gui.String(core.PauseReason);
	    var at = raw.IndexOf('\n');
	    // Further line breaks in the second part become spaces: "Paused\nPress Space" gives the
	    // reason "Paused" and the info "Press Space".
	    var info = at < 0 ? "" : raw[(at + 1)..].Replace('\r', ' ').Replace('\n', ' ').Trim();
	    SetPauseLine(_pauseReason, at >= 0 ? raw[..at].Trim() : raw.Trim());
	    // With no second line, reasons that show a press line use the Hud's press text.
	    if (info.Length == 0 && AutoPauseOptions.ShowsPressLine(core.PauseReason)) info = _hud.PausePressText;
	    var showPress = guiPause || info.Length > 0;
	    _pausePress.Visible = showPress;
	    if (guiPause) SetTokenLine(_pausePress, PauseScreen.UnpauseMiniGameStrRef, "<PauseMinigame>", UnpauseMiniGamePrompt);
	    else SetPauseLine(_pausePress, info);
	    _pauseForfeit.Visible = forfeitPause;
	    if (forfeitPause)
	    {
		    SetTokenLine(_pauseForfeit, PauseScreen.ForfeitStrRef, "<CancleCombat>", ForfeitPrompt);
		    _forfeitGlyph = _pauseForfeit.InlineGlyph != null ? _glyphs?.Resolve(ForfeitPrompt).File : null;
	    }
	    // Reason at 6 with another line below it, else lower at 17; forfeit at 60 under a press
	    // line, else 36; panel 88 tall with both lines, else 64.
	    var reason = (showPress | forfeitPause) ? 6f : 17f;
	    _pauseReason.OffsetTop = reason;
	    _pauseReason.OffsetBottom = reason + 30;
	    var forfeit = showPress ? 60f : 36f;
	    _pauseForfeit.OffsetTop = forfeit;
	    _pauseForfeit.OffsetBottom = forfeit + 22;
	    var height = forfeitPause && showPress ? 88f : PausePanelHeight;
	    if (_pausePanel.OffsetBottom - _pausePanel.OffsetTop != height) _pausePanel.OffsetBottom = _pausePanel.OffsetTop + height;
    }

    /// <summary>A line whose <paramref name="token"/> is replaced by the prompt's glyph when there is one, else by
    /// its text; without the token the line is shown with its keys substituted.</summary>
    private void SetTokenLine(UiText label, int strRef, string token, Prompt prompt)
    {
	    var line = _hud.Gui.String(strRef);
	    var map = _hud.World.Data.KeyMap;
	    // The token is found ignoring case, and each side gets key substitution before the parts
	    // are joined.
	    if (line.IndexOf(token, StringComparison.OrdinalIgnoreCase) is var at and >= 0)
	    {
		    var before = map.SubstituteKeys(line[..at]);
		    var after = map.SubstituteKeys(line[(at + token.Length)..]);
		    var glyph = _glyphs?.Resolve(prompt);
		    // A glyph counts only with a file and a texture at 128; otherwise its text, or the key
		    // map's reading of the token, takes its place.
		    if (glyph is { File: not null } && _glyphs.Texture(prompt, 128) is { } icon)
		    {
			    label.InlineGlyph = icon;
			    label.Text = (before + "\uFFFC" + after).ToUpperInvariant();
		    }
		    else
		    {
			    label.InlineGlyph = null;
			    label.Text = (before + (glyph?.Text ?? map.SubstituteKeys(token)) + after).ToUpperInvariant();
		    }
	    }
	    else
	    {
		    label.InlineGlyph = null;
		    label.Text = map.SubstituteKeys(line).ToUpperInvariant();
	    }
    }

    /// <summary>
    /// Built on each access from the current controller scheme, so a scheme change is picked up.
    /// </summary>
    private Prompt PausePrompt => new("Pause", PadSchemes.ButtonFor(Scheme, WorldPadAction.Pause), "Pause", InputContexts.PC);
    private Prompt SoloPrompt => new("Solo", PadSchemes.ButtonFor(Scheme, WorldPadAction.Solo), "PartyActive", InputContexts.PC);

    /// <summary>The solo panel shows under a controller while solo mode is on; its press line is filled once.</summary>
    private bool _soloPressShown;
    private void UpdateSoloPanel()
    {
	    // The press line uses the glyphs of the first frame it shows; OnGlyphsChanged clears
	    // _soloPressShown so it is rebuilt.
	    var show = _pad && _hud.World.Party.SoloMode;
	    if (_soloPanel.Visible != show) _soloPanel.Visible = show;
	    if (!show || _soloPressShown) return;
	    _soloPressShown = true;
	    var glyph = _glyphs?.Resolve(SoloPrompt);
	    if (glyph is { File: not null } && _glyphs.Texture(SoloPrompt, 128) is { } icon)
	    {
		    _soloPress.InlineGlyph = icon;
		    _soloPress.Text = Strings.T("hud.solo.press_to_cancel", '\uFFFC');
	    }
	    else
	    {
		    _soloPress.InlineGlyph = null;
		    // Without a glyph file, the prompt's text or the Back word fills the placeholder.
		    _soloPress.Text = Strings.T("hud.solo.press_to_cancel", (glyph?.Text ?? GameStrings.Get(GameWords.Back)).ToUpperInvariant());
	    }
    }

    /// <summary>A pause line with the pause control shown as its glyph, or its text, where the line names it;
    /// otherwise the line without its key hint.</summary>
    private void SetPauseLine(UiText label, string raw)
    {
	    var map = _hud.World.Data.KeyMap;
	    // Without glyphs or without a named pause control, the code falls to the end, where the
	    // key hint is removed.
	    if (_glyphs is { } glyphs && AutoPauseOptions.FindPauseControl(raw, out var index, out var length))
	    {
		    var before = map.SubstituteKeys(raw[..index]);
		    var after = map.SubstituteKeys(raw[(index + length)..]);
		    var glyph = glyphs.Resolve(PausePrompt);
		    if (glyph is { File: not null } && glyphs.Texture(PausePrompt, 128) is { } icon)
		    {
			    label.InlineGlyph = icon;
			    label.Text = (before + "\uFFFC" + after).ToUpperInvariant();
			    return;
		    }
		    // A glyph with neither a usable texture nor text also falls through to the plain line.
		    if (glyph.Text is { } text)
		    {
			    label.InlineGlyph = null;
			    label.Text = (before + text + after).ToUpperInvariant();
			    return;
		    }
	    }
	    label.InlineGlyph = null;
	    label.Text = map.SubstituteKeys(AutoPauseOptions.WithoutKeyHint(raw)).ToUpperInvariant();
    }

    /// <summary>
    /// Rect in window pixels: the canvas transform's origin, with its scale applied to the
    /// control's size.
    /// </summary>
    private static Rect2 WindowRect(Godot.Control c) => c.GetGlobalTransformWithCanvas() is var transform
	    ? new Rect2(transform.Origin, transform.Scale * c.Size)
	    : new Rect2();

    /// <summary>
    /// Formats as x,y,w,h rounded to whole pixels in the invariant culture.
    /// </summary>
    private static string Rect(Godot.Control c)
    {
	    var rect = WindowRect(c);
	    return FormattableString.Invariant($"{rect.Position.X:0},{rect.Position.Y:0},{rect.Size.X:0},{rect.Size.Y:0}");
    }

    /// <summary>Layout snapshot, one line: the HUD's mode, hovered and pointed boxes, toggles, pad columns, captions,
    /// target, focus marks and the rects of the shown panels and bar slots.</summary>
    public string Describe()
    {
	    // Every snapshot starts with shown=1; pauseonly appears only while set.
	    var sb = new System.Text.StringBuilder("hud: shown=1").Append(_pauseOnly ? " pauseonly=1" : "");
	    sb.Append(" mode=").Append(_pad ? "pad" : "mouse");
	    var hoveredBar = -1;
	    for (var i = 0; i < _barSlots.Length; ++i)
		    if (_barSlots[i].Visible && _barSlots[i].Hovered) hoveredBar = i;
	    var hoveredTarget = -1;
	    for (var i = 0; i < _actionSlots.Length; ++i)
		    if (_targetActions.IsVisibleInTree() && _actionSlots[i].Hovered) hoveredTarget = i;
	    sb.Append(" hoveredbar=").Append(hoveredBar).Append(" hoveredtarget=").Append(hoveredTarget);
	    sb.Append(" pointedbarbox=").Append(_hud.PointedBarBox).Append(" pointedtargetbox=").Append(_hud.PointedTargetBox);
	    var hoveredToggle = _solo.IsHovered ? "solo" : _stealth.IsHovered ? "stealth" : _pause.IsHovered ? "pause" : "none";
	    sb.Append(" hoveredtoggle=").Append(hoveredToggle);
	    sb.Append(" solo=").Append(_solo.Checked ? 1 : 0).Append(" pause=").Append(_pause.Checked ? 1 : 0);
	    sb.Append(" levelup=").Append(_leader.LevelUp ? 1 : 0);
	    sb.Append(" debilitated=").Append(_leader.Debilitated ? 1 : 0).Append(_followers[0].Debilitated ? 1 : 0).Append(_followers[1].Debilitated ? 1 : 0);
	    var selection = _hud.PadSelection;
	    var stealthEntry = false;
	    // Set when any of the first seven pad columns holds a stealth entry; checked only under a
	    // controller.
	    for (var n = 0; n < 7 && _pad; ++n) foreach (var entry in selection.Entries(n)) stealthEntry |= entry.Source == HudPadSource.Stealth;
	    sb.Append(" padselected=").Append(PadSelected).Append(" padrow=").Append(selection.Row(PadSelected)).Append(" stealthentry=").Append(stealthEntry ? 1 : 0)
		    .Append(" onstealth=").Append(_pad && _hud.PadShowsStealth(PadSelected) ? 1 : 0)
		    .Append(" queue=").Append(_hud.QueueCount).Append(" queueactive=").Append(_hud.QueueActive ? 1 : 0);
	    sb.Append(" barboxes=").Append(_hud.BarBoxCount).Append(" padcolumns=").Append(_hud.PadColumnCount);
	    var (formed, formBox) = _hud.FormState;
	    sb.Append(" form=").Append(formed).Append(" formbox=").Append(formBox);
	    var (style, behaviourBox) = _hud.BehaviourState;
	    sb.Append(" aistyle=").Append(style).Append(" behaviourbox=").Append(behaviourBox);
	    sb.Append(" barcaption=\"").Append(_pad ? "" : _caption.Text.Replace('\n', '/')).Append('"');
	    sb.Append(" padcols=");
	    var first = true;
	    // Under a controller each shown column lists its entries; with the mouse only the
	    // separators appear.
	    for (var c = 0; c < 7; ++c)
		    if (_hud.PadColumnShown(c))
		    {
			    if (!first) sb.Append('|');
			    first = false;
			    var entries = selection.Entries(c);
			    for (var e = 0; e < entries.Count && _pad; ++e)
			    {
				    var entry = entries[e];
				    if (e > 0) sb.Append(',');
				    // Entries are named by source first, then by default action, then by the roles
				    // Bash, FollowLead and AreaTransition, else t or s plus the box number.
				    sb.Append(entry.Source == HudPadSource.Stealth ? "stealth"
					    : entry.Source == HudPadSource.NoAction ? "noaction"
					    : entry.Source == HudPadSource.SwitchWeapons ? "switchweapons"
					    : entry.Default is { } action ? action.ToString().ToLowerInvariant()
					    : entry.Role is HudTargetRole.Bash or HudTargetRole.FollowLead or HudTargetRole.AreaTransition
					    ? entry.Role.ToString().ToLowerInvariant()
					    : entry.Source == HudPadSource.TargetBox ? "t" + entry.Box : "s" + entry.Box);
			    }
		    }
	    sb.Append(" padcaption=\"").Append(_pad ? _caption.Text.Replace('\n', '/') : "").Append('"');
	    sb.Append(" targetname=\"").Append(_hud.TargetShown == null ? "" : _hud.TargetTemporaryName ?? _hud.TargetPlainName).Append('"');
	    // The inline glyph character is written as [glyph].
	    sb.Append(" combatline=\"").Append(_combatBand.Visible ? _combatMessage.Text.Replace("\uFFFC", "[glyph]") : "").Append('"');
	    // A focus arrow is reported in place of the focus reticle; its second item is rounded to
	    // an integer.
	    if (_hud.FocusArrow is { } arrow)
		    sb.Append(" focusmark=arrow@").Append(Mathf.RoundToInt(arrow.Item2)).Append(" focusmarkrect=")
			    .Append(FormattableString.Invariant($"{arrow.Item1.Position.X:0},{arrow.Item1.Position.Y:0},{arrow.Item1.Size.X:0},{arrow.Item1.Size.Y:0}"));
	    else if (_hud.FocusReticleRect is { } focus)
		    sb.Append(" focusmark=reticle focusmarkrect=")
			    .Append(FormattableString.Invariant($"{focus.Position.X:0},{focus.Position.Y:0},{focus.Size.X:0},{focus.Size.Y:0}"));
	    else sb.Append(" focusmark=none");
	    sb.Append(" hovermark=").Append(_hud.HoverReticleObject is { } hover ? hover.Tag : "none");
	    sb.Append(" strip=").Append(_menuStrip.Visible ? Rect(_menuStrip) : "hidden");
	    var journalUnread = _menuStrip.IsUnread((int)MenuTabId.Journal);
	    var inventoryUnread = _menuStrip.IsUnread((int)MenuTabId.Inventory);
	    sb.Append(" stripunread=").Append(journalUnread && inventoryUnread ? "journal,inventory"
		    : journalUnread ? "journal" : inventoryUnread ? "inventory" : "none");
	    sb.Append(" pausepanel=").Append(_pausePanel.Visible ? Rect(_pausePanel) : "hidden");
	    // Forfeit and press report glyph or text form, with spaces turned into underscores so each
	    // stays one token.
	    sb.Append(" forfeit=").Append(!_pausePanel.Visible || !_pauseForfeit.Visible ? "hidden"
		    : _pauseForfeit.InlineGlyph != null ? "glyph:" + Path.GetFileNameWithoutExtension(_forfeitGlyph ?? "")
		    : "text:" + _pauseForfeit.Text.Replace(' ', '_'));
	    sb.Append(" press=").Append(!_pausePanel.Visible || !_pausePress.Visible ? "hidden"
		    : (_pausePress.InlineGlyph != null ? "glyph:" : "text:") + _pausePress.Text.Replace('\uFFFC', '#').Replace(' ', '_'));
	    sb.Append(" targetwidget=").Append(TargetWidget.ToString().ToLowerInvariant());
	    sb.Append(" targetpanel=").Append(_targetPanel.Visible ? Rect(_targetPanel) : "hidden");
	    sb.Append(" floatingtarget=").Append(_floating.Visible ? Rect(_floating) : "hidden");
	    sb.Append(" floatingname=").Append(_floatName.IsVisibleInTree() ? Rect(_floatName) : "hidden");
	    sb.Append(" floatingnametext=\"").Append(_floatName.IsVisibleInTree() ? _floatNameText.Text.Replace('\n', '/') : "").Append('"');
	    sb.Append(" targetcaption=").Append(_captionPanel.IsVisibleInTree() ? Rect(_captionPanel) : "hidden");
	    sb.Append(" targetactions=").Append(_targetActions.IsVisibleInTree() ? Rect(_targetActions) : "hidden");
	    for (var i = 0; i < _barSlots.Length; ++i)
		    if (_barSlots[i].Visible) sb.Append(" bar").Append(i).Append('=').Append(Rect(_barSlots[i]));
	    return sb.ToString();
    }

    /// <summary>Resolves a layout screenshot point: "solo", "stealth", "pause", "queue[:N]", "tab:N", "name",
    /// "bar:N", "bargap:N[:F]", "target:N" or "targetgap:N[:F]" – to its rect's centre, null when it is not drawn.
    /// F is how far across the gap the point lies (0.25 by default).</summary>
    public Vector2? Point(string spec)
    {
	    // The spec is lower-cased and split on ':'; a missing or unparsable index is -1 and a
	    // missing F is 0.25, parsed in the invariant culture.
	    var args = spec.ToLowerInvariant().Split(':');
	    var index = args.Length > 1 && int.TryParse(args[1], out var parsed) ? parsed : -1;
	    var across = args.Length > 2 && float.TryParse(args[2], System.Globalization.NumberStyles.Float,
		    System.Globalization.CultureInfo.InvariantCulture, out var reach) ? reach : 0.25f;
	    switch (args[0])
	    {
		    case "solo":
			    return _solo.IsVisibleInTree() ? WindowRect(_solo).GetCenter() : null;
		    case "stealth":
			    return _stealth.IsVisibleInTree() ? WindowRect(_stealth).GetCenter() : null;
		    case "pause":
			    return _pause.IsVisibleInTree() ? WindowRect(_pause).GetCenter() : null;
		    case "queue":
			    if (!_queue.IsVisibleInTree() || !_queue.Interactive) return null;
			    else
			    {
				    var r = WindowRect(_queue);
				    // cell converts the queue's slot size from UI units to window pixels: width
				    // 100, slot 40, drawn 150 wide gives 60. Index 1 aims half a cell left of the
				    // queue's centre, any other index at the last cell's centre.
				    var cell = r.Size.X * _queue.SlotSize / _queue.Width;
				    return index == 1
					    ? new Vector2(r.Position.X + (r.Size.X - cell) / 2, r.GetCenter().Y)
					    : new Vector2(r.End.X - cell / 2, r.GetCenter().Y);
			    }
		    case "tab":
			    if (index < 0 || index >= UiTabIcons.Order.Count || !_menuStrip.IsVisibleInTree()) return null;
			    var strip = WindowRect(_menuStrip);
			    // Tabs are taken as equal-width slices of the strip.
			    var slot = strip.Size.X / UiTabIcons.Order.Count;
			    return new Vector2(strip.Position.X + slot * (index + 0.5f), strip.GetCenter().Y);
		    case "name":
			    return _targetPanel.IsVisibleInTree() ? WindowRect(_targetPanel).GetCenter()
				    : _floatName.IsVisibleInTree() ? WindowRect(_floatName).GetCenter() : null;
		    case "bar": return SlotPoint(_barSlots, index, gap: false, across);
		    case "bargap": return SlotPoint(_barSlots, index, gap: true, across);
		    case "target":
		    case "targetgap":
			    // Target points need the action row drawn; otherwise null.
			    return _targetActions.IsVisibleInTree() ? SlotPoint(_actionSlots, index, args[0] == "targetgap", across) : null;
		    default:
			    return null;
	    }
    }

    /// <summary>A slot's centre, or a point <paramref name="across"/> of the way over its gap to the next drawn
    /// slot; null past the row or when no drawn slot follows.</summary>
    private static Vector2? SlotPoint(HudSlot[] slots, int index, bool gap, float across)
    {
	    if (index < 0 || index >= slots.Length || !slots[index].IsVisibleInTree()) return null;
	    var rect = WindowRect(slots[index]);
	    if (!gap) return rect.GetCenter();
	    for (var j = index + 1; j < slots.Length; ++j)
	    {
		    // Hidden slots between the two are skipped.
		    if (!slots[j].Visible) continue;
		    var next = WindowRect(slots[j]);
		    // With the slot ending at x 100, the next drawn slot starting at 108 and across 0.25,
		    // the point lies at x 102.
		    return new Vector2(rect.End.X + (next.Position.X - rect.End.X) * across, rect.GetCenter().Y);
	    }
	    return null; // no slot after this one is drawn
    }

    /// <summary>
    /// Passes the focus and hover reticle data, the focus arrow, the swap flag and the combat
    /// reticle to the reticle layer each frame.
    /// </summary>
    private void UpdateReticles()
    {
	    _reticles.Set(_hud.FocusReticleRect, _hud.FocusHostile, _hud.FocusMine, _hud.HoverReticleRect, _hud.HoverHostile,
		    _hud.HoverMine, _hud.FocusArrow, _hud.ReticlesSwapped, _hud.CombatReticle);
    }
}
