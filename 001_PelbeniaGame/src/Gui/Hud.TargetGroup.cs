using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Gui;

public partial class Hud : Node, IHudPadSource
{
    // The name a target is shown under, marked when it is an empty container
    private string TargetName(GameObject target, string name)
    {
        if (!_world.Data.Options.Pelbenia.ContainerEmptyMarker
            || !ContainerRules.ShowsEmptyMarker(target))
        {
            return name;
        }

        bool search = target is PlaceableObject placed && placed.SearchAppearance;

        // The marked name is cached on the raw name and the search appearance together, since
        // either one changes what ContainerRules returns.
        if (_markedName.Item1 != name || _markedName.Item2 != search)
        {
            _markedName = (name, search, ContainerRules.TargetName(target, name, true, _world.Data.Install.Game, _world.Data.Tlk.GetString));
        }

        return _markedName.Item3;
    }

    // The text the game displays to the player, parsed the way it parses it.
    // One entry per caller, so the parse pass is only done when the text
    // itself changes.
    private string Shown(ref (string Raw, string Display) cache, string? text)
    {
        // The reference test skips the string comparison when the same instance comes back each
        // frame; a null text equals a null Raw, so a cache that starts empty reparses only once a
        // text arrives.
        if (!ReferenceEquals(cache.Raw, text) && cache.Raw != text)
        {
            cache = (text, _world.DisplayText(text));
        }

        return cache.Display;
    }

    // Lays out the target box, the selection and the name panel ([393])
    private void UpdateTargetGroup()
    {
        var interaction = _interaction();
        var camera = _camera();
        var focus = interaction?.ShownFocus;
        var hover = interaction?.ShownHoverReticle;

        UpdateReticleTextures(focus, hover);
        PlaceReticle(_focusReticle, focus, camera, _combatReticle ? _combatZoom : 0f);
        PlaceReticle(_hoverReticle, hover, camera, 0f);

        // A hover reticle whose centre falls outside the margin is hidden after placing.
        if (_hoverReticle.Visible && !InsideReticleMargin(
                _hoverReticle.Position + _hoverReticle.Size / 2f, _hoverReticle.Size.Y))
        {
            _hoverReticle.Visible = false;
        }

        // When the off-screen arrow is drawn it takes the place of the focus reticle.
        if (PlaceArrow(focus, camera))
        {
            _focusReticle.Visible = false;
        }

        // Cleared before the early return so a lost target leaves nothing behind from the last
        // frame.
        TargetShown = null;
        TargetBoxesShown = false;

        if (focus is null || camera is null || focus.LookPoint() is not Vector3 point)
        {
            _boxTarget = null;
            _boxTargetKind = HudTargetKind.Creature;
            _selection.Category = TargetMemoryCategory.Other;
            ShowTargetControls(Array.Empty<string>());
            ShowCornerPanel(false, false);
            return;
        }

        var health = GameWorld.HitPointsOf(focus.Core);
        var shown = _shown;
        shown.Clear();
        shown.Add("LBL_NAMEBG");
        shown.Add("LBL_NAME");

        if (health is not null)
        {
            shown.Add("LBL_HEALTHBG");
            shown.Add("PB_HEALTH");
        }

        if (health is (int current, int maximum) && _view.Find("PB_HEALTH") is { } healthBar)
        {
            // A zero maximum leaves the bar where it was rather than dividing by zero.
            if (maximum > 0)
            {
                healthBar.Value = Math.Clamp(current / (float)maximum, 0f, 1f);
            }

            healthBar.ProgressFill = TargetPresentation.HealthBarFill(_world, focus.Core);
        }

        var box = UpdateBoxes(focus, shown);
        string? named = _boxReason.Showing ? _boxReason.Text : null;
        var statusText = TargetPresentation.NameOverride(focus.Core, named, box);
        var plain = Shown(ref _shownName, TargetName(focus.Core, focus.Core.Name.Length > 0 ? focus.Core.Name : focus.Name));
        var nameText = statusText ?? plain;
        TargetShown = focus;
        TargetNameText = nameText;
        TargetPlainName = plain;

        TargetTemporaryName = focus.Core.ShownTemporaryName is { } spoken ? Shown(ref _shownTemporaryName, spoken) : null;
        TargetActionText = statusText;
        TargetBoxText = named ?? box;
        // With a zero maximum the last fraction is kept, floored at 0 so the -1 that marks no
        // health is not carried over; a target with no hit points at all is -1.
        TargetHealth = health is (int now, int full)
            ? (full > 0 ? Math.Clamp(now / (float)full, 0f, 1f) : Math.Max(0f, TargetHealth))
            : -1f;

        if (UsesPelbeniaView || PadViewShown)
        {
            // The pad view names the target itself: the corner panel is the
            // menu's own
            ShowCornerPanel(false, false);
            return;
        }

        // The menu's own HUD names the target in the corner panel
        // (LBL_NAME ... PB_HEALTH); otherwise the floating plate is kept
        bool corner = ShowCornerPanel(TargetWidget == TargetWidgetMode.Cornered, health is not null);

        // The native name plate and health controls are taken out of the group so they are neither
        // shown nor moved.
        if (corner)
        {
            // The panel plate stands in for the native ones
            shown.RemoveAll(s_isNamePanelControl);
        }

        if (_view.Find("LBL_NAME") is { } nameLabel)
        {
            nameLabel.Text = nameText;
        }

        ShowTargetControls(shown);

        if (corner)
        {
            FillCornerPanel(nameText);
        }

        if (interaction?.HoverLayer == PickLayer.NamePanel || AnyTargetControlHovered())
        {
            // Each hovered frame pushes the hold 500 ms further on.
            _holdGroupUntil = Time.GetTicksMsec() + 500;
        }

        // While the mouse is on the group, or was within the last 500 ms, the group is not moved
        // for the same target, so it does not slide away from under the pointer; a new target is
        // always moved at once.
        if (Time.GetTicksMsec() < _holdGroupUntil && ReferenceEquals(_heldTarget, focus))
        {
            return;
        }

        _heldTarget = focus;

        // The group -- name plate, boxes and health move together beside the
        // target ([393])
        float placement = _view.Placement.Scale;
        var nodes = _shownNodes;
        nodes.Clear();

        // Starts from the extreme values so the first control sets both corners; the bounding box
        // of all shown controls is what gets placed, and every control is moved by the same offset
        // so their layout relative to each other is kept.
        Vector2 leftTop = new(float.MaxValue, float.MaxValue);
        Vector2 rightBottom = new(float.MinValue, float.MinValue);

        foreach (var name in shown)
        {
            var node = _view.Find(name)!;
            nodes.Add(node);

            Vector2 at = LayoutPosition(node, placement);
            leftTop = new(Mathf.Min(leftTop.X, at.X), Mathf.Min(leftTop.Y, at.Y));
            rightBottom = new(Mathf.Max(rightBottom.X, at.X + node.Size.X), Mathf.Max(rightBottom.Y, at.Y + node.Size.Y));
        }

        // Not reached while the name controls are in the list; after the corner panel removed them
        // and no boxes are shown, nothing is left to move.
        if (nodes.Count == 0)
        {
            return;
        }

        // A target with its own name point has the panel placed there with no lift; otherwise it
        // is placed over the look point and raised by the arrow size.
        Vector2 panel = focus.NamePoint() is Vector3 namePoint
            ? NamePanelPosition(camera, namePoint, rightBottom - leftTop, 0f)
            : NamePanelPosition(camera, point, rightBottom - leftTop, ArrowSize);

        Vector2 moveBy = panel - leftTop;

        foreach (var node in nodes)
        {
            node.Position = LayoutPosition(node, placement) + moveBy;
        }
    }

    // The target widget the options ask for (TargetWidget)
    internal TargetWidgetMode TargetWidget => _world.Data.Options.Pelbenia.TargetWidget;

    // Where the corner panel stands, or null when it is not drawn
    // (TargetWidgetCorner)
    private Rect2? CornerPanelRect()
    {
        if (TargetWidget != TargetWidgetMode.Cornered || UsesPelbeniaView || PadViewShown)
        {
            return null;
        }

        // Built on first ask; an empty array marks a layout without the needed controls, which
        // then hides the panel for good.
        _cornerPanel ??= BuildCornerPanel();
        var plate = _cornerPanel is not null && _cornerPanel.Length == 3 ? _cornerPanel[0] : null;

        // The rect is raised by the push the view applies to the plate, so it matches where the
        // plate is drawn.
        return plate is null ? null : new Rect2(plate.Position.X, plate.Position.Y - _view.PushOf(plate), plate.Size);
    }

    // Shows or retires the panel that stands in for the native name plate.
    // health says whether there is a health bar to show: a target with no hit
    // points is a door or a placeable and has none.
    private bool ShowCornerPanel(bool shown, bool health)
    {
        if (shown)
        {
            _cornerPanel ??= BuildCornerPanel();
        }

        // Anything other than three controls means the native layout lacked one, so there is no
        // panel.
        if (_cornerPanel is null || _cornerPanel.Length != 3)
        {
            return false;
        }

        SetNodeVisible(_cornerPanel[0], shown);
        SetNodeVisible(_cornerPanel[1], shown);
        // The health bar is shown only when both the panel and a health value are.
        SetNodeVisible(_cornerPanel[2], shown & health);
        return shown;
    }

    private static void SetNodeVisible(GuiControlNode node, bool visible)
    {
        if (node is not null && node.Visible != visible)
        {
            node.Visible = visible;
        }
    }

    // The panel copied off the menu's own HUD (LBL_INDICATE, LBL_NAME and
    // PB_HEALTH), laid over the HUD ([393] CGameInterface::UpdateTargetGroup).
    // It is built once: none of its textures change.
    private GuiControlNode[] BuildCornerPanel()
    {
        var native = _gui.Layout(OriginalPadHud.LayoutName(_world.Data.Install.Game));

        if (native is null)
        {
            return Array.Empty<GuiControlNode>();
        }

        var plateDef = native.Find("LBL_INDICATE");
        var nameDef = native.Find("LBL_NAME");
        var healthDef = native.Find("PB_HEALTH");

        if (plateDef is null || nameDef is null || healthDef is null)
        {
            return Array.Empty<GuiControlNode>();
        }

        // The native layout is scaled to the width of the layout this one is
        // being drawn on (TargetPanelPlacement)
        float ratio = (float)_view.Layout.Root.Extent.Width / native.Root.Extent.Width;

        GuiControlNode Copy(GuiControl def, string tag)
        {
            GuiRect extent = def.Extent;
            GuiRect rect = new(
                (int)MathF.Round(extent.Left * ratio),
                (int)MathF.Round(extent.Top * ratio),
                (int)MathF.Round(extent.Width * ratio),
                (int)MathF.Round(extent.Height * ratio));

            var node = _view.AddControl(def.CopyAs(tag, -1, rect));
            // Copies start hidden and never take clicks, so they do not catch the pointer meant
            // for the world.
            node.Visible = false;
            node.Clickable = false;
            return node;
        }

        var plate = Copy(plateDef, CornerFrameTag);
        var nameText = Copy(nameDef, CornerNameTag);
        var healthBar = Copy(healthDef, CornerHealthTag);

        // The name takes the text colour of the HUD's own name label
        if (_view.Find("LBL_NAME") is { } cue)
        {
            nameText.TextColor = cue.LayoutTextColor;
        }

        return new[] { plate, nameText, healthBar };
    }

    // Puts the target's name in the corner panel's own controls
    private void FillCornerPanel(string text)
    {
        if (_cornerPanel is null || _cornerPanel.Length != 3)
        {
            return;
        }

        OriginalPadHud.FillTargetPanel(this, _cornerPanel[1], _cornerPanel[2], text, TslLayout);
    }

    // Where a floating panel of the given size has to stand beside the shown
    // target, within the given margins (null when there is no target to stand
    // by)
    internal Vector2? FloatingPanelPosition(GuiView view, Vector2 size, float left, float right, float top, float bottom)
    {
        var camera = _camera();
        var focus = TargetShown;

        if (focus is null || camera is null || focus.LookPoint() is not Vector3 point)
        {
            return null;
        }

        return focus.NamePoint() is { } at
            ? NamePanelPosition(view, camera, at, size, 0f, left, right, top, bottom)
            : NamePanelPosition(view, camera, point, size, ArrowSize, left, right, top, bottom);
    }

    // Where a control is drawn, straight from its definition when it is not
    // arranged ([393])
    private Vector2 LayoutPosition(GuiControlNode n, float scale) =>
        _view.ArrangedRect(n) is { } arranged ? arranged.Position : new Vector2(n.Definition.Extent.Left, n.Definition.Extent.Top) * scale;

    // Whether the mouse is anywhere on a visible target control
    private bool AnyTargetControlHovered()
    {
        foreach (var name in TargetControls)
        {
            var node = _view.Find(name);

            if (node is not null && node.Visible && node.Hovered)
            {
                return true;
            }
        }

        return false;
    }

    // The HUD's own margins: the arrow margin on the left and mirrored on the
    // right, the bottom of the menu bar (or the combat band) on top and the
    // pause button at the bottom, so the panel stays clear of what is drawn ([393])
    private Vector2 NamePanelPosition(Camera3D camera, Vector3 world, Vector2 size, float lift)
    {
        float left = _view.Find("LBL_ARROW_MARGIN") is { } arrow ? arrow.Position.X : 0f;
        float right = _view.Size.X - left;

        float top = _view.Find("LBL_MENUBG") is { } bar ? bar.Position.Y + bar.Size.Y : 0f;
        top = Math.Max(top, CombatBandBottom);

        float bottom = _view.Find("TB_PAUSE") is { } pause ? pause.Position.Y : _view.Size.Y;

        return NamePanelPosition(_view, camera, world, size, lift, left, right, top, bottom);
    }

    // ... and any gui can ask where the panel is to stand
    private static Vector2 NamePanelPosition(GuiView gui, Camera3D camera, Vector3 world, Vector2 size, float lift, float left, float right, float top, float bottom)
    {
        float placement = gui.Placement.Scale;
        float arrow = ArrowSize * placement;
        Vector2 screen = gui.Size;

        float panelWidth = size.X;
        float panelHeight = size.Y;

        // The projected point is in viewport pixels; scaling by the gui size over the visible rect
        // size moves it into gui coordinates, for example 640 on a 1280-wide viewport with a
        // 1920-wide gui gives 960.
        Vector2 at = camera.UnprojectPosition(world)
            * (screen / camera.GetViewport().GetVisibleRect().Size);
        // The lift is given in layout units, so it is scaled with the layout before it is taken
        // off the height.
        at.Y -= lift * placement;

        float x;
        float y;

        // Behind the camera the projected point is mirrored, so the panel goes to the opposite
        // side: a point on the right half puts it at the left margin, one on the left half puts it
        // at the right one.
        if (camera.IsPositionBehind(world))
        {
            // Behind the camera the screen point is mirrored ([393])
            x = at.X >= screen.X / 2f ? left : right - panelWidth;
            // Above the top band it drops to the bottom, below the bottom band it goes to the top,
            // and in between the height is flipped about the screen middle when the point is in
            // the upper half; for example with screen height 720, panel 60, arrow 20 and at.Y 100
            // it stands at 720 - (60 + 100 + 20) = 540.
            y = at.Y < top + arrow ? bottom - panelHeight - arrow
                : at.Y > bottom - arrow ? top
                : (at.Y < screen.Y / 2f ? screen.Y - (panelHeight + at.Y + arrow) : at.Y - arrow - panelHeight);
        }
        else
        {
            // In front of the camera the panel is centred on the point unless that runs past a
            // margin, in which case it is pushed flush against that margin.
            x = at.X - panelWidth / 2f < left ? left
                : (at.X + panelWidth / 2f <= right ? at.X - panelWidth / 2f : right - panelWidth);
            // The panel normally sits above the point by the arrow size; near the top it is held
            // at the top margin and near the bottom it is lifted clear of the arrow.
            y = at.Y < top + arrow ? top
                : at.Y > bottom - arrow ? bottom - panelHeight - arrow
                : at.Y - arrow - panelHeight;
        }

        // The clamp runs last and wins over the branch picks: when the panel is wider than right
        // minus left, Mathf.Clamp gets a max below its min, so the result follows Godot's clamp on
        // a reversed range rather than either margin.
        return new Vector2(Mathf.Clamp(x, left, right - panelWidth), Mathf.Clamp(y, top, bottom - panelHeight));
    }

    // The boxes under the target name ([393]). Returns the label of the
    // selected entry of the box that is pointed at, if any.
    private string? UpdateBoxes(Interactable focus, List<string> shown)
    {
        var key = BoxKeyFor(focus);
        var category = TargetBoxes.MemoryCategory(focus.Core, key.Hostile);

        // The boxes are rebuilt only when the key changes; a change of memory category alone keeps
        // the entries and only brings back that category's selections.
        if (!Equals(key, _boxKey) || category != _selection.Category)
        {
            if (!Equals(key, _boxKey))
            {
                _boxKey = key;
                _boxes = TargetActions(focus);
                BuildDefaultEntries(focus);
            }

            _selection.Category = category;

            // Each box keeps its own selection
            for (int memory = 0; memory < _boxes.Length; memory++)
            {
                var entries = _boxes[memory];
                // Restored by entry key, so a selection follows its entry even if the entries are
                // reordered or the count changes.
                _selection.Restore(memory, entries.Count, k => entries[k].Key);
            }
        }

        _boxTarget = focus;
        _boxTargetKind = TargetBoxes.Kind(focus.Core, key.Hostile);

        var bars = _boxes;

        // All three empty means no box controls are shown and nothing is named.
        if (bars[0].Count == 0 && bars[1].Count == 0 && bars[2].Count == 0)
        {
            return null;
        }

        TargetBoxesShown = true;
        string? named = null;

        for (int box = 0; box < bars.Length; box++)
        {
            shown.Add(Numbered("BTN_TARGET", box));
            shown.Add(Numbered("LBL_TARGET", box));

            // There are no arrows over a box with one entry in it, and the
            // down arrow is the up one turned over
            if (bars[box].Count > 1)
            {
                shown.Add(Numbered("BTN_TARGETUP", box));
                shown.Add(Numbered("BTN_TARGETDOWN", box));

                if (_view.Find(Numbered("BTN_TARGETDOWN", box)) is { } down)
                {
                    down.PivotOffset = down.Size / 2f;
                    down.RotationDegrees = 180f;
                }
            }

            // An empty box is drawn, dimmed, rather than left out
            var selection = bars[box].Count > 0 ? bars[box][_selection.Selected(box)] : null;

            if (_view.Find(Numbered("BTN_TARGET", box)) is { } button)
            {
                // An empty box is kept and dimmed to half alpha so the row of three keeps its
                // shape.
                button.Modulate = new Color(1, 1, 1, selection is null ? 0.5f : 1f);
            }

            if (selection is not null && (UsesPelbeniaView ? PointedTargetBox == box : BoxPartLit(box)))
            {
                named = selection.Label;
            }

            var portrait = selection is null ? null : _gui.Texture(selection.Icon);
            // Disabled entries and empty boxes are drawn at a quarter alpha.
            float alpha = selection is not null && selection.Enabled ? 1f : 0.25f;

            if (_boxFlash[box] > 0f)
            {
                // A flash dips the alpha to zero at 0.1 left and back: with 0.15 left the factor
                // is 0.5, with 0.2 it is 1.
                alpha *= Math.Abs(_boxFlash[box] - 0.1f) / 0.1f;
            }

            // Recorded for the pad's own frame
            _targetSlots[box] = new HudSlotState(bars[box].Count, portrait, alpha, selection?.Label, selection?.Enabled ?? false);

            if (_view.Find(Numbered("LBL_TARGET", box)) is { } label)
            {
                label.Icon = portrait;
                label.Modulate = new Color(1, 1, 1, alpha);
            }
        }

        return named;
    }

    // Everything the boxes depend on (PresentationCacheDataRequiresUpdate) --
    // a change in any of it rebuilds them
    private BoxKey BoxKeyFor(Interactable focus)
    {
        if (_world.Leader is not CreatureObject leader)
        {
            // With no creature leader nothing else is looked at, so every other field is its zero
            // value.
            return new BoxKey(focus, null, false, false, false, 0, false, false, 0, false, 0, false, false);
        }

        bool hostile = IsHostileFocus(focus);
        (bool locked, bool open) = focus.Core switch
        {
            DoorObject d => (d.Locked, d.IsOpen),
            PlaceableObject p => (p.Locked, p.IsOpen),
            _ => (false, false)
        };

        bool blast = _world.OffersBlast(focus.Core, leader);

        // Security is part of the key only for the first game.
        bool security = _world.Data.Install.Game == GameKind.K1 && TargetBoxes.OffersSecurity(_world, focus.Core, leader);
        bool placeables = focus.Core is PlaceableObject placed && TargetBoxes.OffersPlaceableItems(_world, placed, leader);

        // The inventory signature is computed only when some box could list items or kits;
        // otherwise it stays 0 so inventory changes do not rebuild the boxes.
        return new BoxKey(focus, leader, hostile, leader.IsDead, hostile && CombatRules.IsRanged(_world, leader),
            leader.Feats.Count + leader.BonusFeats.Count, locked, open,
            hostile || blast || security || placeables ? ItemSpells.InventorySignature(_world, leader) : 0,
            _world.InRestrictMode,
            TargetBoxes.OffersForcePowers(_world, focus.Core, leader, hostile) || focus.Core is TriggerObject && _world.IsTsl
                ? ForcePowerLists.Signature(_world, leader, focus.Core) | 1
                : 0,
            (focus.Core is TriggerObject || blast) && CharacterRules.HasSkill(_world, leader, Skill.Security),
            // A plot object is different to an ordinary one
            focus.Core is SituatedObject situated && situated.Plot);
    }

    // Whether one of the box's controls is lit, the BTN_TARGET or LBL_TARGET
    // one having been turned over
    private bool BoxPartLit(int box)
    {
        // The box's own controls, resolved once
        _boxPartNodes ??= Enumerable.Range(0, 3)
            .Select(b => BoxParts(b).ToArray()).ToArray();

        foreach (var node in _boxPartNodes[box])
        {
            if (node is not null && node.Visible && node.Lit)
            {
                return true;
            }
        }

        return false;
    }

    // The three boxes for a target: mine actions on a trap, bash, security
    // and demolitions (or items) on a door or a placeable, and attacks, Force
    // powers and items against a hostile creature ([179]).
    private List<TargetAction>[] TargetActions(Interactable target)
    {
        // Always three lists, so callers can index 0 to 2 even when nothing is offered.
        var boxes = new List<TargetAction>[] { [], [], [] };

        if (_world.Leader is not CreatureObject leader)
        {
            return boxes;
        }

        // Bash and security are built up front and added only where the target offers them.
        var bash = new TargetAction(_world.Data.Tlk.GetString(368), "i_attack", true, BashEntry) { IsBash = true, Role = HudTargetRole.Bash };

        var security = new TargetAction(_world.Data.Tlk.GetString(329), AbilityText.SkillIcon(_world.Data, 6) ?? "isk_security", true, t => _interaction()?.OrderSecurity(t)) { Role = HudTargetRole.Security };

        switch (target.Core)
        {
            case TriggerObject trigger when trigger.IsTrap:
                if (TargetBoxes.OffersMineAction(_world, trigger, leader, false))
                {
                    boxes[0].Add(new TargetAction(_world.Data.Tlk.GetString(370), "i_disablemine", true, entry => _interaction()?.OrderMine(entry, false)) { Role = HudTargetRole.DisableMine });
                }

                if (TargetBoxes.OffersMineAction(_world, trigger, leader, true))
                {
                    boxes[1].Add(new TargetAction(_world.Data.Tlk.GetString(1531), "i_recovermine", true, entry => _interaction()?.OrderMine(entry, true)) { Role = HudTargetRole.RecoverMine });
                }

                // A Force power that handles the mine
                if (TslHudPowers.MinePower(_world, leader, trigger) is { } mine)
                {
                    AddForcePower(boxes[2], mine);
                }

                break;

            case DoorObject door:
                if (TargetBoxes.OffersBash(_world, door))
                {
                    boxes[0].Add(bash);
                }

                if (TargetBoxes.OffersSecurity(_world, door, leader))
                {
                    boxes[1].Add(security);
                }

                AddSecurityTools(boxes[1], leader, target);

                // Demolitions ([332], [331])
                AddBlastEntries(boxes[2], leader, target);
                break;

            case PlaceableObject placeable:
                if (TargetBoxes.OffersBash(_world, placeable))
                {
                    boxes[0].Add(bash);
                }

                if (TargetBoxes.OffersSecurity(_world, placeable, leader))
                {
                    boxes[1].Add(security);
                }

                AddSecurityTools(boxes[1], leader, target);

                // Items where the placeable takes them, demolitions otherwise
                if (TargetBoxes.OffersPlaceableItems(_world, placeable, leader))
                {
                    AddItemEntries(boxes[2], leader);
                }
                else
                {
                    AddBlastEntries(boxes[2], leader, target);
                }

                // Force powers aimed at it go after the security tools
                if (TargetBoxes.OffersPlaceablePowers(_world, placeable, leader))
                {
                    // Powers on a placeable share the second box, after security and its tools.
                    AddForcePowers(boxes[1], leader, target);
                }

                break;

            case CreatureObject when IsHostileFocus(target) && TargetBoxes.OffersHostileActions(_world):
                bool alive = !leader.IsDead;

                // The first box: the special attacks and the plain attack
                var feat = _world.Data.Get2DA("feat");

                ModTargetFeats.SpecialAttackEntries(_world, leader, _specialAttacks);

                foreach (var attack in _specialAttacks)
                {
                    string label = feat.GetInt(attack, "name") is int name
                        ? _world.Data.Tlk.GetString((uint)name) : $"feat {attack}";

                    // A dead leader still sees the attacks, disabled and carrying reason 6.
                    boxes[0].Add(new TargetAction(label, AbilityText.FeatIcon(_world.Data, attack) ?? "i_attack", alive, t => _interaction()?.OrderAttack(t, attack)) { Reason = alive ? 0 : 6 });
                }

                boxes[0].Add(new TargetAction(_world.Data.Tlk.GetString(375), "i_attack", alive, t => _interaction()?.OrderAttack(t, -1)) { Reason = alive ? 0 : 6, Role = HudTargetRole.Attack });

                // The second: the force powers ([179], [280])
                AddForcePowers(boxes[1], leader, target);

                // The third: the usable items ([179])
                AddItemEntries(boxes[2], leader);

                break;
        }

        return boxes;
    }

    // The items for a target's last box ([179], [280])
    private void AddItemEntries(List<TargetAction> box, CreatureObject leader)
    {
        foreach (var use in ItemSpells.HostileTargetItems(_world, leader))
        {
            var item = use.Item;

            box.Add(new TargetAction(item.Name, ItemRules.Icon(_world, item) ?? "i_useitemm", use.Enabled, t => UseItemEntry(t, use)) { Id = item, Count = () => item.StackSize, Reason = use.Enabled ? 0 : 6 });
        }
    }

    // Uses the item on the target through the property that casts its spell
    private void UseItemEntry(Interactable target, UsableItem use) =>
        _interaction()?.OrderUseItem(target, use.Item, use.PropertyIndex);

    // The tools a door or a placeable can be opened with, after the Security
    // skill action itself ([332], [367])
    private void AddSecurityTools(List<TargetAction> box, CreatureObject leader, Interactable target)
    {
        _world.SecurityTools(target.Core, leader, _securityTools);

        foreach (var tool in _securityTools)
        {
            var item = tool;

            box.Add(new TargetAction(item.Name, ItemRules.Icon(_world, item) ?? "i_useitemm", true, t => _interaction()?.OrderSecurityTool(t, item)) { Id = item, Count = () => item.StackSize, Role = HudTargetRole.SecurityTool });
        }

        // The shared list is cleared after use so the next call starts empty; the entries keep
        // their own item references.
        _securityTools.Clear();
    }

    // The demolitions kits a door or a placeable can be blasted with ([331],
    // [332])
    private void AddBlastEntries(List<TargetAction> box, CreatureObject leader, Interactable target)
    {
        _world.BlastKits(target.Core, leader, _blastKits);

        // The entries name what is blasted: a door or anything else
        string gun = _world.Data.Tlk.GetString(target.Core is DoorObject ? GameWorld.BlastDoorStrRef : GameWorld.BlastPlaceableStrRef);

        foreach (var (probe, property) in _blastKits)
        {
            var item = probe;

            box.Add(new TargetAction($"{item.Name} ({gun})", ItemRules.Icon(_world, item) ?? "i_useitemm", true, t => BlastEntry(t, item, property)) { Id = item, Count = () => item.StackSize, Role = HudTargetRole.PlantMine });
        }

        // Cleared after use like the security tool list.
        _blastKits.Clear();
    }

    // Sets off a demolition ([362], [504]) -- after the tutorial the engine
    // puts up first time round (TutorialConfirm)
    private void BlastEntry(Interactable target, ItemObject kit, int property)
    {
        // Where nothing can be placed, the player is told so
        // (OpenMessageBoxDialog)
        if (!_world.CanPlaceMine)
        {
            _menu?.Confirm?.Show(_world.Data.Tlk.GetString(GameWorld.MineCapStrRef));

            return;
        }

        new WorldTutorials(_world, _menu?.Tutorial).Show(2, () =>
        {
            // Gone by the time the player has answered it
            if (!target.Valid || kit.Destroyed || _world.Leader is not CreatureObject mover)
            {
                return;
            }

            _world.OrderBlast(mover, kit, property, target.Core);
        });
    }

    // The Force powers a target's box offers ([358], [280])
    private void AddForcePowers(List<TargetAction> box, CreatureObject leader, Interactable target)
    {
        foreach (var power in ForcePowerLists.TargetBox(_world, leader, target.Core))
        {
            AddForcePower(box, power);
        }
    }
}
