using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Godot;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Input;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Gui.CharGen;

namespace Pelbenia.Game.Gui;

/// <summary>The in-game overlay: target reticles, the focus arrow, the target
/// action boxes and the notification icons.</summary>
public partial class Hud : Node, IHudPadSource
{
    /// <summary>Whether the third-person twin arrangement of the reticle textures is
    /// in use. Sampled once per HUD update.</summary>
    internal bool ReticlesSwapped { get; private set; }

    internal bool CombatReticle => _combatReticle;

    /// <summary>The focus target's trap flag, and the hover's twin.</summary>
    internal bool FocusMine { get; private set; }
    internal bool HoverMine { get; private set; }

    /// <summary>Whether the hover and focus objects are hostile to the player.</summary>
    internal bool FocusHostile { get; private set; }
    internal bool HoverHostile { get; private set; }

    /// <summary>The object the focus reticle currently covers, or null while hidden.</summary>
    internal Pelbenia.Game.World.Interactable FocusReticleObject =>
        _focusReticle.Visible ? _interaction()?.ShownFocus : null;

    /// <summary>The object the hover reticle currently covers, or null while hidden.</summary>
    internal Pelbenia.Game.World.Interactable HoverReticleObject =>
        _hoverReticle.Visible ? _interaction()?.ShownHoverReticle : null;
    /// <summary>The object the focus arrow points at, or null while hidden.</summary>
    internal Pelbenia.Game.World.Interactable FocusArrowObject =>
        _focusArrow.Visible ? _interaction()?.ShownFocus : null;
    /// <summary>The focus reticle's drawn rect in screen space, or null while
    /// hidden.</summary>
    internal Rect2? FocusReticleRect =>
        _focusReticle.Visible ? ScreenRect(_focusReticle) : null;

    /// <summary>The hover reticle's drawn rect in screen space, or null while hidden.</summary>
    internal Rect2? HoverReticleRect =>
        _hoverReticle.Visible ? ScreenRect(_hoverReticle) : null;

    /// <summary>The arrow's venue point, screen point, clamp rect and arrow size the
    /// last PlaceArrow computed. Null while the clamp rect is unavailable (no focus
    /// object or camera).</summary>
    internal (Vector3 Venue, Vector2 SurfaceOffset, Rect2 Clamp, float ArrowScale)? FocusProbe { get; private set; }

    /// <summary>The focus arrow's drawn rect and rotation in screen space, or
    /// null while hidden.</summary>
    internal (Rect2 Rect, float RotationDegrees)? FocusArrow =>
        _focusArrow.Visible ? (ScreenRect(_focusArrow), _focusArrow.RotationDegrees) : null;

    /// <summary>A child's drawn rect in screen space: the view scales to the viewport.</summary>
    private Rect2 ScreenRect(Control c) => new Rect2(_view.GlobalPosition + c.Position, c.Size);

    /// <summary>Adds one force power to a target box.</summary>
    private void AddForcePower(List<TargetAction> box, ForcePowerEntry power)
    {
        int spell = power.Spell;
        ItemObject item = power.Item;
        // KeepsCombatMode is inverted: the order gets whether it should switch into combat mode.
        bool combatMode = !power.KeepsCombatMode;
        // An empty icon name falls back to the generic power icon.
        box.Add(new TargetAction(power.Label, power.Icon.Length > 0 ? power.Icon : "i_powerm", power.Usable,
            t => _interaction()?.OrderForcePower(t, spell, PowerTutorial, item, combatMode))
        {
            Id = power.Id,
            Reason = power.Reason,
        });
    }

    /// <summary>Shows the bash tutorial, then orders the bash if the target is still valid.</summary>
    private void BashEntry(Pelbenia.Game.World.Interactable target)
    {
        new WorldTutorials(_world, _menu?.Tutorial).Show(33, () =>
        {
            // The tutorial may close after the target is gone, so validity is checked again inside
            // the callback.
            if (target.Valid)
                _interaction()?.OrderBash(target);
        });
    }

    private void PowerTutorial(int row, Action then)
    {
        new WorldTutorials(_world, _menu?.Tutorial).Show(row, then);
    }

    /// <summary>Runs the selected entry of box <paramref name="box"/>.</summary>
    private void RunBox(int box, bool shift = false)
    {
        List<TargetAction> entries = _boxes[box];
        // The stored selection is clamped because the box may have shrunk since it was chosen; an
        // empty or null box passes -1, which runs nothing.
        RunBoxEntry(box, entries != null && entries.Count > 0
            ? Math.Clamp(_selection.Selected(box), 0, entries.Count - 1)
            : -1, shift);
    }

    private void RunBoxEntry(int box, int index, bool shift)
    {
        RunTargetEntry(index >= 0 && index < _boxes[box].Count ? _boxes[box][index] : null, box, shift);
    }

    /// <summary>Runs one target action on the box target: a disabled entry shows its
    /// reason instead; shift first cancels the leader's orders.</summary>
    private void RunTargetEntry(TargetAction entry, int flashBox, bool shift)
    {
        CreatureObject leader = _world.Leader;
        if (leader is null)
            return;

        // Shift cancels orders even when the entry is missing or invalid, since those checks come
        // after.
        if (shift)
        {
            _interaction()?.CancelOrders();
            _world.Disengage(leader);
            GuiControlNode.PlaySound(0);
        }

        Pelbenia.Game.World.Interactable target = _boxTarget;
        if (target == null || !target.Valid || entry is null)
            return;
        // A held activation blocks new target actions so they don't stack on it.
        if (_interaction()?.ActivationHeld ?? false)
            return;

        if (!entry.Enabled)
        {
            // A reason string ref of zero means no text of its own; some reasons instead restart
            // the last message.
            int strRef = ActionBar.ReasonStrRef(entry.Reason);
            if (strRef != 0)
                _boxReason.Show(_world.Data.Tlk.GetString((uint)strRef), 5);
            else if (ActionBar.RestartsLastMessage(entry.Reason))
                _boxReason.Restart(5);
            GuiControlNode.PlaySound(2);
            return;
        }

        // Out of combat, bashing a door or container, or acting on a hostile focus, engages
        // combat; in combat while paused, the pause reason tells the player the action was queued.
        if (!leader.CombatMode)
        {
            bool opens = target.Core is DoorObject
                || target.Core is PlaceableObject { Template.HasInventory: true };
            if (entry.IsBash && opens || IsHostileFocus(target))
                _line.Engage();
        }
        else if (_world.IsPaused)
            _world.ShowPauseReason(ActionBar.ActionAddedStrRef(_world.Data.Install.Game));

        GuiControlNode.PlaySound(6);
        _world.UseTargetAction(leader, target.Core, () => entry.Run(target));
        // The flash lasts 0.2 seconds; a negative box means the action didn't come from a box.
        if (flashBox >= 0)
            _boxFlash[flashBox] = 0.2f;
    }

    /// <summary>A target box key: with shift it steps the box, else it runs it.</summary>
    private void TargetBoxKey(int box, bool shift)
    {
        if (shift)
        {
            StepBox(box, 1);
            return;
        }
        RunBox(box, false);
    }

    public PickLayer TargetPanelAt(Vector2 screen)
    {
        if (UsesPelbeniaView)
            return _pelbenia.PanelAt(screen);
        if (_view == null || !_view.Visible || PadViewShown)
            return PickLayer.Ray;
        // The control lookups are cached on first use; a Find that returns null stays null in the
        // arrays.
        _namePanelNodes ??= Array.ConvertAll(NamePanelControls, _view.Find);
        _actionBoxNodes ??= Array.ConvertAll(ActionBoxControls, _view.Find);
        if (Contains(_namePanelNodes, screen) || (_cornerPanel != null && Contains(_cornerPanel, screen)))
            return PickLayer.NamePanel;
        return Contains(_actionBoxNodes, screen) ? PickLayer.ActionBox : PickLayer.Ray;
    }

    /// <summary>The four visible parts of one target box, for its cursor states.</summary>
    private IEnumerable<GuiControlNode> BoxParts(int box) => new[] { "BTN_TARGET", "LBL_TARGET",
        "BTN_TARGETUP", "BTN_TARGETDOWN" }.Select(t => _view.Find($"{t}{box}"))
        .OfType<GuiControlNode>();

    /// <summary>Mouse wheel over box <paramref name="box"/>: triggers the auto-pause
    /// and the tutorial, then steps the box.</summary>
    private void WheelBox(int box, int step)
    {
        _world.TriggerAutoPause(AutoPauseTrigger.ActionMenu);
        _world.ShowTutorial(5);
        StepBox(box, step);
    }

    /// <summary>Cycles box <paramref name="box"/> one entry — the shared body
    /// the mouse wheel and SHIFT ride.</summary>
    private void StepBox(int box, int step)
    {
        if (_boxTarget == null)
            return;
        List<TargetAction> entries = _boxes[box];
        // Step returns false when the selection didn't move, so no click sounds on a one-entry
        // box.
        if (!_selection.Step(box, entries.Count, step, (int k) => entries[k].Key))
            return;
        GuiControlNode.PlaySound(7);
    }

    /// <summary>Whether <paramref name="target"/> is hostile.</summary>
    private bool IsHostile(Pelbenia.Game.World.Interactable target) =>
        TargetPresentation.IsHostile(_world, target.Core);

    /// <summary>Whether the focus object counts as hostile.</summary>
    private bool IsHostileFocus(Pelbenia.Game.World.Interactable focus) =>
        TargetPresentation.IsHostileFocus(_world, focus.Core);

    /// <summary>Picks the reticle art as the object under the cursor and the
    /// battle/world mode change — only when the chosen art differs, so the new textures
    /// import once instead of every frame.</summary>
    private void UpdateReticleTextures(Pelbenia.Game.World.Interactable focus, Pelbenia.Game.World.Interactable hover)
    {
        string FocusArt(bool hostile) => hostile ? "hostilereticle2" : "friendlyreticle2";
        string HoverArt(bool hostile) => hostile ? "hostilereticle" : "friendlyreticle";

        // Entering combat zooms the reticle out from just above the cursor down to
        // the cursor, at 128 px/second.
        bool combat = _world.InCombatMode;
        // Only the frame combat starts resets the zoom; staying in combat lets it run down to
        // zero.
        if (combat && !_wasCombatMode)
            _combatZoom = 64;
        _wasCombatMode = combat;
        // At 128 px per second the zoom runs out in 64 / 128 seconds, clamped at
        // zero.
        if (_combatZoom > 0)
            _combatZoom = Math.Max(0, _combatZoom - 128 * (float)GetProcessDeltaTime());
        if (!combat)
            _combatZoom = 0;

        bool focusHostile = focus != null && IsHostileFocus(focus);
        FocusHostile = focusHostile;
        HoverHostile = hover != null && IsHostile(hover);
        FocusMine = focus?.Core is TriggerObject { IsTrap: true };
        HoverMine = hover?.Core is TriggerObject { IsTrap: true };

        // Third person swaps the focus and hover reticle twins.
        ReticlesSwapped = Prompts.InputMode.Instance is { Mode: InputModeKind.Pad };

        // The combat reticle needs both a hostile focus and combat mode; it overrides the swap.
        _combatReticle = focusHostile && combat;
        SetTexture(_focusReticle,
            _combatReticle ? "combatreticle"
            : ReticlesSwapped ? HoverArt(focusHostile)
            : FocusArt(focusHostile));
        SetTexture(_focusArrow, focusHostile ? "hostilearrow" : "friendlyarrow");
        SetTexture(_hoverReticle, ReticlesSwapped ? FocusArt(HoverHostile) : HoverArt(HoverHostile));
    }

    private void SetTexture(TextureRect rect, string name)
    {
        // Textures are only swapped when the name changes; reassigning each frame would reload the
        // texture and rebuild the blend material.
        if (_textureNames.TryGetValue(rect, out string current) && current == name)
            return;

        _textureNames[rect] = name;
        rect.Texture = _gui.Texture(name);
        rect.Material = _gui.BlendMaterial(rect.Texture);
    }

    /// <summary>Shows exactly the target controls named in <paramref name="shown"/>.</summary>
    private void ShowTargetControls(ICollection<string> shown)
    {
        foreach (string tag in TargetControls)
        {
            GuiControlNode control = _view.Find(tag);
            if (control != null && control.Visible != shown.Contains(tag))
                control.Visible = shown.Contains(tag);
        }
    }

    public bool HoverReticleDrawn => _hoverReticle.Visible;

    /// <summary>Creates the focus and hover reticles and the focus arrow, hidden,
    /// beneath the view's own controls.</summary>
    private void BuildReticles()
    {
        TextureRect Reticle(string texture)
        {
            var rect = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = false,
            };
            _view.AddChild(rect);
            // Moved to the front of the child list so the reticles draw beneath the view's own
            // controls.
            _view.MoveChild(rect, 0);
            SetTexture(rect, texture);
            return rect;
        }

        _focusReticle = Reticle("friendlyreticle2");
        _hoverReticle = Reticle("friendlyreticle");
        _focusArrow = Reticle("friendlyarrow");
    }

    /// <summary>Places the focus arrow at the edge of the arrow margin, pointing at a
    /// focus object that is off screen or behind the camera. Returns whether it shows.</summary>
    private bool PlaceArrow(Pelbenia.Game.World.Interactable focus, Camera3D camera)
    {
        // Hidden and the probe cleared first, so every early return leaves no stale arrow or
        // probe.
        _focusArrow.Visible = false;
        FocusProbe = null;
        if (focus == null || camera == null)
            return false;
        GuiControlNode margin = _view.Find("LBL_ARROW_MARGIN");
        if (margin == null || focus.LookPoint() is not { } venue)
            return false;

        // UnprojectPosition works in the camera viewport's pixels; scaling by view size over
        // visible size maps that point into the view's own coordinates, which the margin and arrow
        // use.
        Vector2 point = camera.UnprojectPosition(venue) * (_view.Size / camera.GetViewport().GetVisibleRect().Size);
        float size = ArrowSize * ReticleMargin.InsetScale(_world.Data.Install.Game, _view.Placement.Item2, UsesPelbeniaView);
        float half = size / 2;
        float left = margin.Position.X;
        float top = margin.Position.Y;
        float right = left + margin.Size.X - size;
        float bottom = top + margin.Size.Y - size;
        FocusProbe = (venue, point, new Rect2(margin.Position, margin.Size), size);

        // The top test adds the arrow size because the arrow is placed by its top-left corner;
        // bottom was already reduced by the size when it was computed.
        bool offTop = point.Y < top + size;
        bool offBottom = point.Y > bottom;
        float minY = top;
        float maxY = bottom;
        // The Pelbenia view measures off-screen against the real viewport, not the margin, and keeps
        // the arrow inside a 3% safe area; viewTop converts viewport Y into view Y.
        if (UsesPelbeniaView)
        {
            Viewport viewport = _view.GetViewport();
            float viewTop = _view.GlobalPosition.Y;
            // The reticle's height stands in for the target's height while it shows, so the target
            // counts as off screen only once its whole reticle would be.
            float height = _focusReticle.Visible ? _focusReticle.Size.Y : size;
            offTop = ReticleMargin.OffTop(point.Y, height, -viewTop);
            offBottom = ReticleMargin.OffBottom(point.Y, height, viewport.GetVisibleRect().Size.Y - viewTop);
            Rect2 safe = PelbeniaUi.SafeArea(viewport, 0.03f, null);
            minY = safe.Position.Y - viewTop;
            maxY = safe.End.Y - viewTop - size;
        }

        float x, y, angle;
        if (camera.IsPositionBehind(venue))
        {
            // Behind the camera the projected X is mirrored too, so a point on the left half puts
            // the arrow on the right edge pointing right (180), and the reverse.
            if (point.X < _view.Size.X / 2)
            {
                x = right;
                angle = 180;
            }
            else
            {
                x = left;
                angle = 0;
            }
            // A point behind the camera projects mirrored, so the vertical placement is flipped:
            // above the margin goes to the bottom edge, below it goes to the top, and a point in
            // the upper half is reflected about the view height.
            y = point.Y < top + size ? maxY
                : point.Y > bottom ? minY
                : point.Y >= _view.Size.Y / 2 ? MathF.Min(point.Y - half, maxY)
                : _view.Size.Y - (point.Y + half);
        }
        else if (point.X < left + size || point.X > right)
        {
            if (point.X < left + size)
            {
                x = left;
                angle = 0;
            }
            else
            {
                x = right;
                angle = 180;
            }
            // A side arrow still sticks to the top or bottom edge when the point is also off that
            // edge, so a corner target never clamps into the middle of the side.
            y = offTop ? minY : offBottom ? maxY : Math.Clamp(point.Y - half, minY, maxY);
        }
        else if (offTop || offBottom)
        {
            if (offTop)
            {
                y = minY;
                angle = 270;
            }
            else
            {
                y = maxY;
                angle = 90;
            }
            x = point.X - half;
        }
        else
            return false;

        _focusArrow.Size = new Vector2(size, size);
        // The pivot at the centre keeps the rotated arrow within its own square.
        _focusArrow.PivotOffset = new Vector2(half, half);
        _focusArrow.Position = new Vector2(x, y);
        // Godot rotates clockwise in screen space; negating turns the counter-clockwise angles (0
        // left, 90 down, 180 right, 270 up) into that convention.
        _focusArrow.RotationDegrees = -angle;
        _focusArrow.Visible = true;
        return true;
    }

    /// <summary>Centres <paramref name="reticle"/> on the target, sized by its distance
    /// from the leader plus <paramref name="extra"/> pixels.</summary>
    private void PlaceReticle(TextureRect reticle, Pelbenia.Game.World.Interactable target, Camera3D camera, float extra)
    {
        reticle.Visible = false;
        if (target == null || camera == null)
            return;
        CreatureObject leader = _world.Leader;
        if (leader is null || target.LookPoint() is not { } look || ScreenPoint(camera, look) is not { } point)
            return;

        // Distance is from the leader, not the camera, so zooming the camera leaves the reticle
        // size unchanged.
        float distance = System.Numerics.Vector3.Distance(leader.Position, target.Position);
        float size = ReticleSize.Pixels(_world.Data.Install.Game, UsesPelbeniaView, target.Core is CreatureObject, distance);
        // The extra pixels are added before scaling so they grow with the view like the base size.
        size = (size + extra) * _view.Placement.Item2;
        reticle.Size = new Vector2(size, size);
        reticle.Position = point - reticle.Size / 2;
        reticle.Visible = true;
    }

    /// <summary>Whether a hover reticle at <paramref name="point"/> lies inside the
    /// arrow margin.</summary>
    private bool InsideReticleMargin(Vector2 point, float size)
    {
        GuiControlNode margin = _view.Find("LBL_ARROW_MARGIN");
        Pelbenia.Core.Game.ScreenRect? rect = margin == null
            ? null
            : new Pelbenia.Core.Game.ScreenRect(margin.Position.X, margin.Position.Y, margin.Size.X, margin.Size.Y);
        float scale = ReticleMargin.InsetScale(_world.Data.Install.Game, _view.Placement.Item2, UsesPelbeniaView);
        if (UsesPelbeniaView)
            return ReticleMargin.AllowsPelbeniaHoverReticle(point.X, point.Y, rect, scale, size,
                -_view.GlobalPosition.Y,
                _view.GetViewport().GetVisibleRect().Size.Y - _view.GlobalPosition.Y);
        return ReticleMargin.AllowsHoverReticle(point.X, point.Y, rect, scale);
    }

    /// <summary>A world point in view coordinates, or null when it is behind the camera.</summary>
    private Vector2? ScreenPoint(Camera3D camera, Vector3 world)
    {
        if (camera.IsPositionBehind(world))
            return null;
        return camera.UnprojectPosition(world) * (_view.Size / camera.GetViewport().GetVisibleRect().Size);
    }

    /// <summary>A status icon newly shown; it hides after 4 seconds.</summary>
    public void ShowNotificationIcon(int index)
    {
        // The uint cast rejects negative indexes along with ones past the end.
        if ((uint)index >= _iconLeft.Length)
            return;
        // An icon with no tag still runs its 4-second timer so its notification fires, but has
        // nothing to show.
        if (StatusSummaryBlock.IconTags[index] == null)
        {
            _iconLeft[index] = 4;
            _iconFresh[index] = true;
            return;
        }
        GuiControlNode control = _view.Find(StatusSummaryBlock.IconTags[index]);
        if (control == null)
            return;

        // Any other running icon in the same layout slot is retired so the new
        // one shows alone.
        string tag = StatusSummaryBlock.IconTags[index];
        GuiRect slot = control.Definition.Extent;
        for (int i = 0; i < _iconLeft.Length; i++)
        {
            if (i == index || _iconLeft[i] <= 0) continue;
            string otherTag = StatusSummaryBlock.IconTags[i];
            if (otherTag == null) continue;
            GuiControlNode other = _view.Find(otherTag);
            if (other == null) continue;
            // Icons share a slot when their layout extents have the same top-left corner.
            if (other.Definition.Extent.Left != slot.Left || other.Definition.Extent.Top != slot.Top) continue;
            _iconLeft[i] = 0;
            _iconFresh[i] = false;
            SetVisibleIfChanged(otherTag, false);
        }
        _iconLeft[index] = 4;
        _iconFresh[index] = true;
        SetVisibleIfChanged(tag, true);
    }

    private void UpdateNotifications(float delta)
    {
        for (int i = 0; i < _iconLeft.Length; i++)
        {
            if (_iconLeft[i] <= 0) continue;
            // The notification waits for the first frame with time passing, so a paused game
            // doesn't fire it; icon 0 never notifies.
            if (_iconFresh[i] && delta > 0)
            {
                _iconFresh[i] = false;
                if (i != 0) _world.Notify(NotificationType.Unused, 0);
            }
            _iconLeft[i] -= delta;
            // Only a tagged icon has a control to hide; untagged timers just run out.
            if (_iconLeft[i] <= 0 && StatusSummaryBlock.IconTags[i] is { } tag)
                SetVisibleIfChanged(tag, false);
        }
    }

}
