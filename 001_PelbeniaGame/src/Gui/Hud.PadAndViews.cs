/*
 * Runs the HUD's gamepad action bar and chooses between the original GUI view and the Pelbenia
 * view. The Hud implements IHudPadSource, so PadSelection.Rebuild reads the target boxes, default
 * actions and self bar through it. UpdatePadSelection then turns each of the seven columns into a
 * HudSlotState and picks a caption. PadStep and PadUse first call FreshPadSelection, so they act
 * on a selection rebuilt at most one process frame earlier. The Visible and Undrawn setters go
 * through SyncView, which sets which view is visible and creates the Pelbenia HUD and the pad HUD
 * lazily.
 */
using System;
using System.IO;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Gui;

public partial class Hud : Node, IHudPadSource
{
  /// <summary>The pause layout's own LBL_PRESS text, read once.</summary>
  internal string PausePressText
  {
    get
    {
      // The result is cached after the first read. When there is no pause layout or no LBL_PRESS
      // control, an empty string is stored, and because it is not null the lookup is not repeated.
      if (_pressText == null)
      {
        // Falls back to the "pause_p" layout when "pause" is not found.
        var pause = _gui.Layout("pause") ?? _gui.Layout("pause_p");
        var text = pause?.Root.DescendantsAndSelf().FirstOrDefault(c => c.Tag == "LBL_PRESS")?.Text;
        _pressText = text != null ? _gui.Text(text) : "";
      }
      return _pressText;
    }
  }

  internal string PortraitTooltipFor(int slot) => PortraitTooltipText(slot, false);

  internal void UseTargetBox(int box, bool shift) => RunBox(box, shift);

  internal void StepTargetBox(int box, int step) => StepBox(box, step);

  internal void WheelTargetBox(int box, int step) => WheelBox(box, step);

  internal void UseBar(int box, bool shift) => UseBarBox(box, shift);

  internal void ScrollBar(int box, int step) => ScrollBarBox(box, step);

  /// <summary>
  /// Order matters: a pending medical pick takes the click first. MemberAt returns null for a slot
  /// with no member, and then the click falls through to the normal handling.
  /// </summary>
  internal void PortraitClicked(int slot)
  {
    // A held medical item goes to the member whose portrait is picked.
    if (_world.MedicalPick.Pending && _world.Leader is { } leader && MemberAt(slot) is { } target)
    {
      _world.MedicalPick.Pick(leader, target);
      return;
    }
    // MemberInSlot gives a party index, and index 0 opens the leader menu instead of taking
    // control.
    var member = MemberInSlot(slot);
    if (member == 0)
    {
      OpenLeaderMenu();
      return;
    }
    TakeControl(member);
  }

  internal void ClearLastQueued()
  {
    // Does nothing without a leader; Disengage below does the same.
    if (_world.Leader is { } leader)
      _world.ClearOneAction(leader);
  }

  internal void Disengage()
  {
    if (_world.Leader is { } leader)
      _world.Disengage(leader);
  }

  internal void TogglePause(string source) => PauseScreen.TogglePlayerPause(_world, source);

  internal void RequestSolo() => SoloModeRequested?.Invoke();

  internal void RequestStealth() => StealthRequested?.Invoke();

  /// <summary>Open a menu tab by id; no-op until the row exists.</summary>
  internal void OpenMenuTab(int tab) => _menu?.Open(tab);
  internal void OpenMenuTab(MenuTabId tab) => _menu?.Open(tab);

  internal bool HoldingShift => ShiftHeld();

  /// <summary>
  /// Created from _memory on first use and reused afterwards.
  /// </summary>
  internal Pelbenia.Core.World.HudPadSelection PadSelection => _padSelection ??= new Pelbenia.Core.World.HudPadSelection(_memory);

  /// <summary>
  /// The column is expected to be 0–6; UpdatePadSelection fills these slots.
  /// </summary>
  internal HudSlotState PadSlot(int column) => _padSlots[column];

  internal bool PadShowsStealth(int column)
  {
    if (PadSelection.Shown(column) is { } entry)
      return entry.Source == HudPadSource.Stealth;
    return false;
  }

  internal string PadCaption { get; private set; }

  private void BuildDefaultEntries(Interactable focus)
  {
    // Both lists are cleared first so they stay parallel. _defaultActions[i] is the action for
    // _defaults[i], and PadSlotState and PadUse index both lists with the same index. Without a
    // leader both lists stay empty.
    _defaults.Clear();
    _defaultActions.Clear();
    if (_world.Leader is not { } leader)
      return;
    TargetBoxes.DefaultEntries(_world, leader, focus.Core, IsHostileFocus(focus), _defaults);
    foreach (var entry in _defaults)
    {
      // Attack orders pass -1. Disable and recover mine differ only by the false/true flag. Any
      // other kind falls back to a plain Order with a null argument.
      Action<Interactable> run = entry.Kind switch
      {
        DefaultActionKind.Bash => BashEntry,
        DefaultActionKind.Attack => t => _interaction()?.OrderAttack(t, -1),
        DefaultActionKind.DisableMine => t => _interaction()?.OrderMine(t, false),
        DefaultActionKind.RecoverMine => t => _interaction()?.OrderMine(t, true),
        _ => t => _interaction()?.Order(t, null),
      };
      // The label is resolved now, from the game kind and the Tlk string lookup.
      _defaultActions.Add(new TargetAction(entry.Label(_world.Data.Install.Game, _world.Data.Tlk.GetString), entry.Icon, entry.Usable, run)
      {
        Reason = entry.Reason,
        IsBash = entry.Kind == DefaultActionKind.Bash,
      });
    }
  }

  bool IHudPadSource.HasTarget => _boxTarget != null;
  object IHudPadSource.TargetObject => _boxTarget?.Core;
  /// <summary>
  /// Reports None whenever there is no target, whatever value _boxTargetKind still holds.
  /// </summary>
  HudTargetKind IHudPadSource.TargetKind => _boxTarget != null ? _boxTargetKind : HudTargetKind.None;
  /// <summary>
  /// Recomputed on every read, against the current leader.
  /// </summary>
  LockedOpen IHudPadSource.TargetLockedOpen => _boxTarget?.Core is { } target ? TargetBoxes.LockedOpenFor(_world, target, _world.Leader) : LockedOpen.NotLocked;
  int IHudPadSource.DefaultCount => _defaults.Count;
  DefaultActionKind IHudPadSource.DefaultKind(int index) => _defaults[index].Kind;
  int IHudPadSource.TargetCount(int box) => _boxes[box].Count;
  HudTargetRole IHudPadSource.TargetRole(int box, int index) => _boxes[box][index].Role;
  object IHudPadSource.TargetKey(int box, int index) => _boxes[box][index].Key;
  int IHudPadSource.SelfCount(int box) => _bar[box].Count;
  object IHudPadSource.SelfKey(int box, int index) => ActionBarMemory.KeyOf(_bar[box][index]);
  bool IHudPadSource.StealthShown => _padStealth;
  bool IHudPadSource.SwitchWeaponsShown => _world.WeaponSetsEnabled && _world.Leader != null;
  bool IHudPadSource.FormColumnShown => PadForms;
  bool IHudPadSource.BehaviourColumnShown => PadBehaviours;

  internal void UpdatePadSelection(bool pad)
  {
    // Calls that are not from the pad return at once. Recording the frame lets FreshPadSelection
    // skip a second rebuild in the same frame.
    if (!pad) return;
    _padRebuiltFrame = Engine.GetProcessFrames();
    _padStealth = _world.CanToggleStealth(_world.Leader);
    PadSelection.Rebuild(this);
    for (var column = 0; column < 7; column++)
      _padSlots[column] = PadSlotState(column);
    // A showing bar message wins and keeps its own fading alpha. Otherwise the caption is the box
    // reason or the selected column's label, fully opaque.
    if (_barMessage.Showing)
    {
      PadCaption = _barMessage.Text;
      PadCaptionAlpha = _barMessage.Alpha;
    }
    else
    {
      PadCaption = _boxReason.Showing ? _boxReason.Text : _padSlots[PadSelection.Column].Label;
      PadCaptionAlpha = 1f;
    }
  }

  private HudSlotState PadSlotState(int column)
  {
    if (PadSelection.Shown(column) is not { } shown)
      return default;
    // The number of entries in the column is passed into every slot state.
    var count = PadSelection.Entries(column).Count;
    switch (shown.Source)
    {
      case HudPadSource.TargetBox:
      case HudPadSource.Default:
        // Default entries pass -1 as the flash box, so they never pulse.
        return TargetEntryState(shown.Source == HudPadSource.Default ? _defaultActions[shown.Index] : _boxes[shown.Box][shown.Index],
          shown.Source == HudPadSource.TargetBox ? shown.Box : -1, count);
      case HudPadSource.SelfBox:
      {
        var entry = _bar[shown.Box][shown.Index];
        // A self entry also counts as unusable with no leader or a dead leader, and it is then
        // dimmed to 0.25.
        var usable = entry.Usable && _world.Leader is { IsDead: false };
        var alpha = usable ? 1f : 0.25f;
        var flash = _barFlash[shown.Box];
        // Pulse example: a flash of 0.15 gives |0.05|/0.1 = 0.5, a flash of 0.1 gives 0, and 0.2
        // gives 1.
        if (flash > 0)
          alpha *= Math.Abs(flash - 0.1f) / 0.1f;
        return new HudSlotState(count, _barIcons[shown.Box][shown.Index], alpha, PadSelfLabel(column, entry), usable);
      }
      case HudPadSource.NoAction:
        // Looked up once and then kept.
        if (_noActionLabel == null)
          _noActionLabel = _world.Data.Tlk.GetString(NoActionStrRef);
        return new HudSlotState(count, _gui.Texture(NoActionIcon), 1f, _noActionLabel, true);
      case HudPadSource.SwitchWeapons:
      {
        // With no leader, the Switch outcome is used.
        var outcome = _world.Leader is { } switchWeapons ? GameWorld.SwapOutcomeFor(switchWeapons) : WeaponSwapOutcome.Switch;
        // Labels are cached per outcome, with the enum value as the array index.
        var label = _switchWeaponsLabels[(int)outcome];
        if (label == null)
        {
          label = _switchWeaponsLabels[(int) outcome] = PelbeniaStrings.Get(_world.Data.Install.Game,
            outcome switch
            {
              WeaponSwapOutcome.Equip => 48535u, WeaponSwapOutcome.Unequip => 48534u, _ => 48536u
            },
            id => _world.Data.Tlk.GetString(id));
        }

        var usable = _world.Leader is { IsDead: false };
        var alpha = usable ? 1f : 0.25f;
        // The game's own icon is preferred. Otherwise the UiArt icon is used, with the zoom and
        // accent colour role.
        var icon = SwitchWeaponsGameIcon();
        if (icon != null)
          return new HudSlotState(count, icon, alpha, label, usable);
        return new HudSlotState(count, UiArt.Get("icons", "switch_weapons", 64), alpha, label, usable, K1SwitchWeaponsZoom, UiColorRole.Accent);
      }
      default:
        // Any other source gets a blank, usable slot.
        return new HudSlotState(count, null, 1f, null, true);
    }
  }

  /// <summary>The game's own switch-weapons icon; without one, the other game's install is read once per path.</summary>
  private Texture2D SwitchWeaponsGameIcon()
  {
    var own = _gui.Texture("i_swtchwpn");
    // A TSL game never borrows the icon; it returns its own texture or null.
    if (own != null || _world.IsTsl)
      return own;
    var tslPath = _world.Data.Install.TslInstallPath;
    if (tslPath == null)
      return null;
    // The tuple is keyed by install path. A failed load caches null too, so it is not retried
    // until the path changes.
    if (_tslSwitchWeaponsIcon is { } cached && cached.Item1 == tslPath)
      return cached.Item2;
    Texture2D texture = null;
    try
    {
      // The opened resources are disposed at the end of the try block by using.
      using var resources = ResourceManager.ForBaseData(GameInstall.Open(tslPath, GameKind.TSL, null, null));
      var data = TextureLoader.Load(resources, "i_swtchwpn");
      if (data != null)
      {
        var image = Image.CreateFromData(data.Width, data.Height, false, Image.Format.Rgba8, data.ToRgba8(0, 0));
        image.FlipY();
        texture = ImageTexture.CreateFromImage(image);
      }
    }
    catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
    {
      ConsoleLog.Print($"hud: TSL's i_swtchwpn not read from '{tslPath}': {e.Message}");
    }
    _tslSwitchWeaponsIcon = (tslPath, texture);
    return texture;
  }

  /// <summary>A target's action: the icon pulses on a flash.</summary>
  private HudSlotState TargetEntryState(TargetAction action, int flashBox, int count)
  {
    var alpha = action.Enabled ? 1f : 0.25f;
    // Uses the same pulse formula as self bar entries, and only for a box index of 0 or more.
    if (flashBox >= 0 && _boxFlash[flashBox] > 0)
      alpha *= Math.Abs(_boxFlash[flashBox] - 0.1f) / 0.1f;
    return new HudSlotState(count, _gui.ItemIcon(action.Icon), alpha, action.Label, action.Enabled);
  }

  /// <summary>An action bar entry's own name, built once per entry and count.</summary>
  private string PadSelfLabel(int column, ActionBarEntry entry)
  {
    var count = entry.Count;
    // The label is rebuilt when the entry differs or its count changes, so a changing stack count
    // re-reads Caption.
    if (_padLabels[column] == null || _padLabelEntries[column] != entry || _padLabelCounts[column] != count)
    {
      _padLabelEntries[column] = entry;
      _padLabelCounts[column] = count;
      _padLabels[column] = entry.Caption;
    }

    return _padLabels[column];
  }

  /// <summary>
  /// True when the Pelbenia view is shown, or when the original HUD is up with an existing pad
  /// layout.
  /// </summary>
  internal bool PadBarUp => PelbeniaViewShown || (_hudUp && !UsesPelbeniaView && _padLayoutExists);

  private void FreshPadSelection()
  {
    if (_padRebuiltFrame != Engine.GetProcessFrames())
      UpdatePadSelection(true);
  }

  internal bool PadStep(WorldPadAction action)
  {
    // Returns false when the bar is down or the action is not a bar move, so the caller can handle
    // the input itself.
    if (!PadBarUp)
      return false;
    FreshPadSelection();
    switch (action)
    {
      case WorldPadAction.BarLeft: PadSelection.Step(-1); return true;
      case WorldPadAction.BarRight: PadSelection.Step(1); return true;
      case WorldPadAction.BarDown:
      case WorldPadAction.BarUp:
        // Sound 7 plays only when Cycle reports a change.
        if (PadSelection.Cycle(action == WorldPadAction.BarDown ? 1 : -1))
          GuiControlNode.PlaySound(7);
        return true;
      default:
        return false;
    }
  }

  /// <summary>Uses the selection the way a click would, and what it did for the prompt's verb.</summary>
  internal HudPadUse PadUse(bool queue)
  {
    // With the bar down, a plain use reports DefaultAction and a queued use reports None.
    if (!PadBarUp)
      return queue ? HudPadUse.None : HudPadUse.DefaultAction;
    FreshPadSelection();
    var outcome = PadSelection.UseFor(queue);
    switch (outcome)
    {
      // Stealth and weapon switching need no current entry. A stealth use also resets the
      // selection to column 0.
      case HudPadUse.Stealth:
        RequestStealth();
        PadSelection.Select(0);
        return outcome;
      case HudPadUse.SwitchWeapons:
        RequestWeaponSwap();
        return outcome;
    }
    if (outcome == HudPadUse.None || PadSelection.Current is not { } selected)
      return HudPadUse.None;
    if (outcome == HudPadUse.DefaultAction)
    {
      // An enabled default entry is not run here: the selection returns to column 0 and
      // DefaultAction goes back to the caller. A disabled one goes through RunTargetEntry and
      // reports Entry.
      if (_defaultActions[selected.Index].Enabled)
      {
        PadSelection.Select(0);
        return outcome;
      }
      RunTargetEntry(_defaultActions[selected.Index], -1, false);
      return HudPadUse.Entry;
    }
    // refused is true for a non-queued use of a usable slot that RefusedAtClick does not flag. In
    // combat mode this clears the leader's waiting actions before the entry runs, and afterwards
    // it resets the selection to column 0.
    var refused = !queue && PadSlotState(PadSelection.Column).Usable
                                       && !RefusedAtClick(selected.Source, selected.Box, selected.Index);
    if (refused && _world.InCombatMode && _world.Leader is { } leader)
      _world.ClearWaitingActions(leader);
    switch (selected.Source)
    {
      case HudPadSource.TargetBox:
        RunBoxEntry(selected.Box, selected.Index, false);
        break;
      case HudPadSource.Default:
        RunTargetEntry(_defaultActions[selected.Index], -1, false);
        break;
      case HudPadSource.SelfBox:
        UseBarEntry(selected.Box, selected.Index, false);
        break;
    }
    if (refused)
      PadSelection.Select(0);
    return HudPadUse.Entry;
  }

  private bool RefusedAtClick(HudPadSource source, int box, int index)
    => source == HudPadSource.SelfBox && _world.Leader is { } leader && index >= 0 && index < _bar[box].Count
      && ActionBar.RefusedAtUse(_world, leader, _bar[box][index]) != default;

  /// <summary>
  /// Input also counts as blocked when there is no interaction.
  /// </summary>
  internal bool PlayInputBlocked => _interaction() is not { } interaction || interaction.InputBlocked;

  private void SyncView()
  {
    if (_view == null)
      return;
    var pelbeniaScreen = PelbeniaUi.Uses(UiScreen.Hud);
    // The Pelbenia HUD is created once and moved to child index Math.Min(1, count-1). With three
    // children it lands at index 1; as the only child it stays at 0.
    if (pelbeniaScreen && _pelbenia == null && _uiLayer != null)
    {
      _pelbenia = PelbeniaHud.Create(this);
      _uiLayer.AddChild(_pelbenia);
      _uiLayer.MoveChild(_pelbenia, Math.Min(1, _uiLayer.GetChildCount() - 1));
    }
    UsesPelbeniaView = pelbeniaScreen && _pelbenia != null;
    // original means the HUD is up and not using the Pelbenia view. drawn means the HUD is up and
    // not undrawn. The original view is visible only when both hold.
    var original = _hudUp && !UsesPelbeniaView;
    var drawn = _hudUp && !_undrawn;
    if (_view.Visible != (original && drawn))
      _view.Visible = original && drawn;
    SyncPadView(original);
    if (_pelbenia != null)
    {
      // While undrawn, the Pelbenia HUD stays visible in pause-only mode if the pause panel is
      // shown.
      var pauseOnly = UsesPelbeniaView && !drawn && PauseScreen.PanelShown(_world);
      _pelbenia.PauseOnly = pauseOnly;
      var shown = (drawn && UsesPelbeniaView) || pauseOnly;
      if (_pelbenia.Visible != shown)
        _pelbenia.Visible = shown;
    }
    if (!UsesPelbeniaView)
    {
      // Pointed box indices are cleared to -1 whenever the Pelbenia view is not in use.
      PointedTargetBox = -1;
      PointedBarBox = -1;
    }
  }

  private void UpdatePelbeniaView(float delta)
  {
    // A full update runs only while that view is up and drawn; otherwise only the pause-only part
    // is updated.
    if (UsesPelbeniaView && _hudUp && !_undrawn)
    {
      _pelbenia.UpdateView(delta);
      return;
    }
    if (_pelbenia is { PauseOnly: true } pelbenia)
      pelbenia.UpdatePauseOnly();
  }

  private void FreePelbeniaView()
  {
    _pelbenia?.QueueFree();
    _pelbenia = null;
  }

  internal bool PadViewShown { get; private set; }

  private void SyncPadView(bool original)
  {
    // The pad HUD is wanted only for the original view, with a pad layout, while pad input is in
    // use.
    var wanted = original && _padLayoutExists && InputMode.PadInUse;
    if (wanted && _padHud == null && _uiLayer != null)
    {
      _padHud = OriginalPadHud.Create(this, _gui, _view, _uiLayer);
      // A failed creation sets _padLayoutExists to false. Creation is then not tried again, and
      // PadBarUp becomes false for the original view.
      _padLayoutExists = _padHud != null;
    }
    var wasShown = PadViewShown;
    PadViewShown = wanted && _padHud != null;
    // On becoming shown, the pad view refreshes at once instead of waiting for the next update.
    if (PadViewShown && !wasShown)
      UpdatePadView();
    // The original view's own controls are hidden while the pad view is shown.
    _view.ControlsVisible = !PadViewShown;
    if (_padHud != null)
      _padHud.Shown = PadViewShown && !_undrawn;
  }

  private void UpdatePadView()
  {
    if (!PadViewShown)
      return;
    UpdatePadSelection(true);
    _padHud.Update();
  }

  private void FreePadView()
  {
    _padHud?.Dispose();
    _padHud = null;
  }

  internal string DescribePadHud() => _padHud == null ? "padhud: shown=0" : _padHud.Describe();

  /// <summary>
  /// Built on first read and cached.
  /// </summary>
  internal string PadStealthLabel => _padStealthLabel ??= StealthSelfLabel();

  private string StealthSelfLabel()
  {
    var stealth = ControlTooltips.Stealth(_world.Data.Install.Game) is { } tooltip
      ? _world.Data.Tlk.GetString(tooltip.StrRef)
      : "Stealth";
    var self = _world.Data.Tlk.GetString(SelfStrRef);
    // Falls back to "Stealth" with no tooltip and to "self" for an empty string, giving for
    // example "Stealth (self)".
    return stealth + " (" + (self.Length > 0 ? self : "self") + ")";
  }

  private Pelbenia.Core.World.TargetBoxSelection _selection => _memory.Targets;

  /// <summary>Which member portrait sits in a HUD slot.</summary>
  private int MemberInSlot(int slot)
    => Pelbenia.Core.Ui.HudPortraitSlots.Member(TslLayout && !UsesPelbeniaView ? GameKind.TSL : GameKind.K1, slot, _world.PartyMembers.Count);

  private CreatureObject MemberAt(int slot)
  {
    var party = _world.PartyMembers;
    var index = MemberInSlot(slot);
    // An index out of range gives null.
    return index >= 0 && index < party.Count ? party[index] : null;
  }

  private bool TslLayout { get; set; }

  public bool Visible
  {
    get => _hudUp;
    set
    {
      // Every set re-syncs the views, even when the value does not change; Undrawn re-syncs only
      // on a change.
      _hudUp = value;
      SyncView();
    }
  }

  public bool Undrawn
  {
    get => _undrawn;
    set
    {
      if (_undrawn == value)
        return;
      _undrawn = value;
      SyncView();
    }
  }

  public bool HudShown { get; set; }

  /// <summary>Where the pause panel hangs from; null without the top row.</summary>
  public float? PausePanelTop()
  {
    if (_topRow is not { } top)
      return null;
    // The map frame bottom is passed only while the pad view is shown.
    return top.PauseTop(PadViewShown ? _padHud?.MapFrameBottom : null);
  }

  public bool SimulateHover(string tag)
  {
    // Returns false when there is no view or no control with that tag.
    if (_view?.Find(tag) is not { } control)
      return false;
    control.SimulateHover(true);
    return true;
  }

  public bool ClickControl(string tag)
  {
    // Clicking also requires the control to be visible.
    if (_view?.Find(tag) is not { } control || !control.Visible)
      return false;
    control.Click();
    return true;
  }
}
