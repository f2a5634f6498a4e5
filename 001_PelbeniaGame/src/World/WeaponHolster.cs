/*
 * Decides, on each Sync, whether a creature's shown weapons sit in its hand attachments or hang
 * from two spot nodes under the hip bone, and plays the matching draw and sheath overlays. Refresh
 * rebuilds the spots and the draw timings from the draw clip whenever the visual, weapon list,
 * items, holster option or disguise changes. Sync then feeds animation and world state into the
 * HolsterState machine and acts on the returned step flags. Place reparents weapon roots. Hang
 * swings hip weapons clear of the leg and blends them toward the hand during a grab.
 */
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;

using Godot;

namespace Pelbenia.Game.World;

/// <summary>One creature's holstered weapons: where each item hangs at the hip while it isn't in
/// hand, and when it is drawn or sheathed.</summary>
public sealed class WeaponHolster
{
    /// <summary>
    /// Hip bone attachment name. The spots are its children, and every pose sample is taken
    /// relative to it.
    /// </summary>
    private const string Hip = "pelvis_g";

    /// <summary>
    /// Hand drift, relative to the hip, that still counts as resting when Refresh scans for the
    /// hold start and settle times.
    /// </summary>
    private const float HoldDistance = 0.07f;

    /// <summary>
    /// Scan step for those searches, in seconds of clip time.
    /// </summary>
    private const float HoldStep = 1f / 60f;

    public WeaponHolster()
    {
        // The closure reads _holdStart, _drawEvent and _settle each time it runs. It therefore
        // follows whatever the latest Refresh stored.
        _drawWarp = new ClipTimeWarp((time, seconds) =>
            HolsterRules.DrawAdvance(time, seconds, _holdStart, _drawEvent, _settle));
    }

    /// <summary>
    /// _core is the creature from the last Sync. Before any Sync it is null, and the override test
    /// then passes.
    /// </summary>
    public bool Holds(ItemObject item) =>
        _draw is { } &&
        _state.Holstered &&
        !_state.Grabbing &&
        _core is not { LightsaberOverride: true } &&
        item.BaseItem is >= 8 and <= 10;

    public bool AtHip => _draw is { } && _state.Holstered;

    /// <summary>
    /// Checks the weapon root's live parent against both spots, so the answer reflects the last
    /// Place rather than the state machine.
    /// </summary>
    public bool HangsAtHip(StaticModel weapon) =>
        _draw is { } &&
        GodotObject.IsInstanceValid(weapon.Root) &&
        weapon.Root.GetParent() is { } parent &&
        (parent == _spots[0] || parent == _spots[1]);

    private CreatureObject? _core;

    /// <summary>
    /// Does nothing until the creature has a world. Refresh runs first so every later step sees the
    /// current bindings.
    /// </summary>
    public void Sync(CreatureObject core, Creature visual)
    {
        if (core.World is not { } world)
        {
            return;
        }

        _core = core;
        Refresh(world, core, visual);

        AnimatedModel model = visual.Visual;
        bool suppressed = world.HolsterSuppressed;

        // Scripted creatures bypass the state machine. Any top-clip warp is removed. The overlay
        // is stopped when suppression forces the weapon to the hand, or when a running sheath is
        // cut short. Weapons are then placed from the holstered flag.
        if (visual.Scripted && _draw is { } scripted)
        {
            if (model.HasTopClipWarp)
            {
                model.SetTopClipWarp(null, null);
            }

            if (core.LightsaberOverride || suppressed)
            {
                if (_state.ToHand() && suppressed)
                {
                    model.StopOverlayClip(scripted.Clip);
                }
            }
            else if (_state.StopSheath())
            {
                model.StopOverlayClip(scripted.Clip);
            }

            Place(visual, !_state.Holstered, world.Time);
            return;
        }

        bool casting = _draw is { } && HolsterRules.CastUnderway(core);
        bool onMove = _draw is { } && HolsterRules.UseUnderway(core);
        bool poseShows = _draw is { } && HolsterRules.ScriptPoseShows(core);
        float? played = null;

        string? now = model.CurrentAnimation;
        // While the body plays the draw or flourish clip, its current time becomes the played time
        // fed to the state machine.
        bool drawn = now is not null && _draw is { } && (now == _drawName || now == _flourishName);

        if (drawn)
        {
            played = model.CurrentTime;
        }

        // Latches when a draw or flourish starts while holstered and clears when neither plays. A
        // draw begun with the weapon already in hand is therefore never warped.
        _drawnFromHip = drawn && (_drawnFromHip || _state.Holstered);

        bool drawWarp = _drawnFromHip && now == _drawName;

        // The warp is installed or removed only on change. It applies only while the draw clip
        // itself runs after starting at the hip.
        if (drawWarp != model.HasTopClipWarp)
        {
            model.SetTopClipWarp(
                drawWarp ? _drawName : null,
                drawWarp ? _drawWarp : null);
        }

        // A playing moving flourish reports the draw event as the played time. Otherwise a
        // backward-queried overlay of the draw clip supplies the time and gets the same warp,
        // unless a cast or scripted pose is showing.
        if (_movingDrawName is not null &&
            model.OneShotOverlayTime(_movingDrawName, backward: false) is not null)
        {
            played = _drawEvent;
        }
        else if (_draw is { } slow)
        {
            if (!casting && !poseShows &&
                model.OneShotOverlayTime(slow.Clip.Name, backward: true) is { } shaped)
            {
                played = shaped;
                model.SetOneShotOverlayWarp(slow.Clip, _drawWarp);
            }
        }

        bool powered = _right is { Powered: true } || _left is { Powered: true };

        bool inCombat = core.InCombat || core.FakeCombat;

        bool clipShows = HolsterRules.WeaponClipShows(core, now, drawn, _readyName);

        bool busy = _draw is { } && !core.LightsaberOverride;
        // The sheath argument is _sheathBlend plus _sheathStart's offset from the draw event.
        // Example: draw event 0.5 s, sheath start 0.7 s and blend 0.2 s pass 0.4.
        var input = new HolsterInput(
            busy,
            inCombat,
            clipShows,
            played,
            _drawEvent,
            _sheathBlend + (_sheathStart - _drawEvent),
            powered,
            casting,
            world.Conversation is { Ended: false },
            ReadyStance: now is not null && now == _readyName,
            suppressed,
            onMove,
            poseShows,
            EnemySeen: _draw is { } && HolsterRules.SeesHostileParty(world, core),
            core.DeflectionArrivesAt);

        // The input is passed by reference to the state machine. The returned step's InHand
        // decides placement, and its other flags drive the power and overlay calls below.
        HolsterStep step = _state.Update(ref input, world.Time);

        if (step.PowerDown)
        {
            world.SetHandBladesPowered(core, powered: false, force: false, transition: true, silent: false);
        }

        // Power-up also starts a quick ignition over IgniteSeconds on every valid weapon that has
        // a blade.
        if (step.PowerUp)
        {
            world.SetHandBladesPowered(core, powered: true, force: false, transition: true, silent: false);

            foreach (var weapon in visual.Weapons)
            {
                if (GodotObject.IsInstanceValid(weapon.Root) &&
                    LightsaberBlade.Of(weapon) is { } sighted)
                {
                    sighted.QuickIgnition(step.IgniteSeconds);
                }
            }
        }

        if (_draw is { } drawing)
        {
            if (step.StopSheath || step.StopDraw)
            {
                model.StopOverlayClip(drawing.Clip);
            }

            // StopDraw is applied before StartDraw, so a step carrying both leaves the draw marked
            // running.
            if (step.StopDraw)
            {
                _drawEnded = true;
            }

            if (step.StartDraw)
            {
                _drawEnded = false;
            }

            // The draw plays as an upper-body overlay over its full length, with a 0.12 s blend
            // in.
            if (step.StartDraw)
            {
                model.PlayPartOverlay(
                    drawing.Clip,
                    drawing.PositionScale,
                    UpperBody,
                    weight: 1f,
                    drawing.Clip.Length,
                    blendSeconds: 0.12f);
            }
            else if (input.WeaponClip || casting || onMove || poseShows)
            {
                // When a weapon clip, cast, use or pose takes over, a draw overlay that is still
                // running is ended once and marked finished. The query runs backward in the cast,
                // use and pose cases.
                if (!_drawEnded &&
                    model.OneShotOverlayTime(drawing.Clip.Name, backward: casting || onMove || poseShows) is { } ended)
                {
                    model.EndOverlayClip(drawing.Clip);
                    _drawEnded = true;

                    if (world.Trace && ended < drawing.Clip.Length)
                    {
                        ConsoleLog.Print(
                            $"[trace] {world.Time:0.000}s {core}: holster draw ended at {ended:0.00}s by {now}");
                    }
                }
            }

            // The sheath replays the draw clip on the upper body with weight -1, from
            // _sheathStart, blended over _sheathBlend, and not as a one-shot.
            if (step.StartSheath)
            {
                model.PlayPartOverlay(
                    drawing.Clip,
                    drawing.PositionScale,
                    UpperBody,
                    weight: -1f,
                    fromTime: _sheathStart,
                    blendSeconds: _sheathBlend,
                    upToTime: float.NaN,
                    oneShot: false);
            }
        }

        string distance = world.Trace && step.InHand != _shownInHand &&
            _spots[0] is { } hip &&
            model.GetAttachment("rhand") is { } rhand
                ? $", hand {rhand.GlobalPosition.DistanceTo(hip.GlobalPosition):0.00} m from the hip spot"
                : "";

        // Outside a state-machine grab, _grab ramps from 0 to 1 over the GrabLeadSeconds before
        // the draw event while the weapon is still at the hip. Example: draw event 0.50 s and
        // played 0.44 s give 1 - 0.06/0.12 = 0.5.
        _grab = _state.Grabbing
            ? step.Grab
            : !step.InHand && played is { } at && _drawEvent > 0f
                ? Math.Clamp(1f - (_drawEvent - at) / GrabLeadSeconds, 0f, 1f)
                : 0f;
        Place(visual, step.InHand, world.Time);

        if (world.Trace)
        {
            if (step.InHand != _shownInHand || step.StartDraw || step.StartSheath || step.StopSheath ||
                step.StopDraw || step.PowerDown || step.PowerUp)
            {
                ConsoleLog.Print(
                    $"[trace] {world.Time:0.000}s {core}: holster {(step.InHand ? "in hand" : "at hip")}{distance}" +
                    $"{(step.StartDraw ? ", draw" : "")}{(step.StartSheath ? ", sheath" : "")}" +
                    $"{(step.StopSheath ? ", sheath stopped" : "")}{(step.StopDraw ? ", draw stopped" : "")}" +
                    $"{(step.PowerDown ? ", power down" : "")}" +
                    (step.PowerUp ? $", deflection: grab, ignition {step.IgniteSeconds:0.00} s" : "") +
                    $" (clip {now} {model.CurrentTime:0.00})");
            }
        }

        // Kept so trace output fires only when placement or a flag changes.
        _shownInHand = step.InHand;
    }

    /// <summary>
    /// Returns early when the visual, weapon list and items are the same references and the option
    /// and disguise values are unchanged. This makes it cheap to call on every Sync.
    /// </summary>
    private void Refresh(GameWorld world, CreatureObject core, Creature visual)
    {
        ItemObject? right = KeptHands.Shown(core, InventorySlots.RightWeapon);
        ItemObject? left = KeptHands.Shown(core, InventorySlots.LeftWeapon);
        var enabled = world.Data.Options.Pelbenia.HolsterWeapons;
        var weapons = visual.Weapons;
        bool disguised = HolsterRules.Disguised(core);

        if (ReferenceEquals(visual, _visual) && ReferenceEquals(weapons, _weapons) &&
            ReferenceEquals(right, _right) && ReferenceEquals(left, _left) &&
            enabled == _enabled && disguised == _disguised)
        {
            return;
        }

        bool fresh = !ReferenceEquals(visual, _visual);

        // On the same visual, an item or disguise change tells the state machine its items
        // changed. A new visual does not.
        if (!fresh && (!ReferenceEquals(right, _right) || !ReferenceEquals(left, _left)))
        {
            _state.ItemsChanged();
        }

        if (disguised != _disguised && _visual is not null)
        {
            _state.ItemsChanged();
        }

        _disguised = disguised;

        _visual = visual;
        _weapons = weapons;
        _right = right;
        _left = left;
        _enabled = enabled;

        // A new visual drops the old spot references, since they hang under the previous model's
        // hip. On the same visual they are reused and only retransformed.
        if (fresh)
        {
            Array.Clear(_spots);
        }

        // Bindings are cleared before the checks, so any failed check leaves _draw null. Place
        // then falls back to the hand attachments.
        _draw = null;
        _flourishName = _movingDrawName = _drawName = _readyName = null;

        if (!HolsterRules.ItemsHolster(world, core) ||
            HolsterRules.DrawClip(world, core) is not { } name ||
            visual.Resolve(name) is not { } clip ||
            DrawEvent(clip.Clip) is not { } drawEvent)
        {
            return;
        }

        // Every shown weapon model must be holsterable. Slot 0 belongs to the right item when
        // there is one, and to the left item otherwise.
        for (int i = 0; i < weapons.Count; i++)
        {
            ItemObject? weapon = i == 0 && right is not null ? right : left;

            if (weapon is null || !HolsterRules.HolstersModel(weapon, weapons[i].Model))
            {
                return;
            }
        }

        AnimatedModel animated = visual.Visual;

        if (animated.GetAttachment(Hip) is not { } hip)
        {
            return;
        }

        // Thighs are sampled at the draw event of the draw clip. The body pose is sampled at time
        // 0 of pause1 when it resolves, else of the draw clip. All samples are relative to the
        // hip.
        if (animated.SampleRelative(clip.Clip, drawEvent, clip.PositionScale, Hip, "lthigh_g") is not { } lthigh ||
            animated.SampleRelative(clip.Clip, drawEvent, clip.PositionScale, Hip, "rthigh_g") is not { } rthigh ||
            animated.SampleRelative(visual.Resolve("pause1")?.Clip ?? clip.Clip, 0f, visual.Resolve("pause1")?.PositionScale ?? clip.PositionScale, Hip, animated.Model.Root.Name) is not { } pose)
        {
            return;
        }

        // Builds an orthonormal frame from the pose. Up is its back axis. Across is its negated
        // right axis, made perpendicular to up. upAcross completes the frame.
        Vector3 up = (pose.Basis * Vector3.Back).Normalized();
        Vector3 across = -(pose.Basis * Vector3.Right);
        across = (across - up * across.Dot(up)).Normalized();
        Vector3 upAcross = across.Cross(up);
        Vector3 thigh = (lthigh.Origin + rthigh.Origin) / 2f;
        // Spots sit beside the thigh midpoint, offset by half the thigh spacing measured along
        // across.
        float halfThighSpacing = Mathf.Abs((lthigh.Origin - rthigh.Origin).Dot(across)) / 2f;

        for (int hand = 0; hand < 2; hand++)
        {
            ItemObject? item = hand == 0 ? right : left;

            if (item is null)
            {
                continue;
            }

            bool saber = item.BaseItem is >= 8 and <= 10;
            // _onLeft is true for the right hand, so the trace reports the right-hand item at the
            // left hip.
            _onLeft[hand] = hand == 0;
            Vector3 side = _onLeft[hand] ? across : -across;
            Vector3 at = thigh + side * halfThighSpacing;

            // Picks the model index with the same slot rule as Place. Items with BaseItem 8 to 10
            // use that model's hilt span when available; everything else falls back to ±HiltHalf.
            int weapon = hand == 1 && right is not null ? 1 : 0;
            (float top, float bottom) = (saber, weapon < weapons.Count) switch
            {
                (true, true) => HolsterRules.HiltSpan(weapons[weapon].Model) ?? (-HiltHalf, HiltHalf),
                _ => (-HiltHalf, HiltHalf),
            };
            Transform3D spot = saber
                ? SaberSpot(at, up, side, top)
                : PistolSpot(at, up, side, forward: upAcross);

            if (world.Trace)
            {
                ConsoleLog.Print(
                    $"[trace] {core}: holster spot {(hand == 0 ? "right" : "left")} hand at the " +
                    $"{(_onLeft[hand] ? "left" : "right")} hip ({name} event {drawEvent:0.00}s)");
            }

            // Spot nodes are created lazily under the hip attachment and reused while still valid.
            Node3D node = _spots[hand];

            if (node is null || !GodotObject.IsInstanceValid(node))
            {
                node = new Node3D { Name = hand == 0 ? "holster_r" : "holster_l" };
                hip.AddChild(node);
                _spots[hand] = node;
            }

            node.Transform = spot;
            // Per hand, stores the rest axis in spot space, the pivot (hilt top for saber items,
            // origin otherwise) and the length used for leg tests. It also resets the smoothed
            // hang.
            _axis[hand] = saber ? Vector3.Back : Vector3.Up;
            _pivot[hand] = saber ? _axis[hand] * top : Vector3.Zero;
            _length[hand] = saber ? bottom - top : PistolLength;
            _hanging[hand] = Vector3.Zero;
        }

        _drawName = name;
        _flourishName = HolsterRules.FlourishClip(world, core);
        _readyName = HolsterRules.ReadyClip(world, core);
        _movingDrawName = HolsterRules.MovingFlourishClip(world, core);
        _draw = clip;
        _drawEvent = drawEvent;
        _sheathStart = HolsterRules.SheathStart(clip.Clip.Events, drawEvent, clip.Clip.Length);
        _sheathBlend = HolsterRules.SheathBlend(_sheathStart, drawEvent);

        // The grab begins where the hand comes to rest at the hip before the draw event.
        _holdStart = drawEvent;

        // Walks back from the draw event in HoldStep steps while the right hand stays within
        // HoldDistance of its draw-event position. The earliest such time becomes _holdStart.
        if (animated.SampleRelative(clip.Clip, drawEvent, clip.PositionScale, Hip, "rhand") is { } held)
        {
            for (float time = drawEvent - HoldStep; time > 0f; time -= HoldStep)
            {
                if (animated.SampleRelative(clip.Clip, time, clip.PositionScale, Hip, "rhand") is not { } earlier ||
                    earlier.Origin.DistanceTo(held.Origin) > HoldDistance)
                {
                    break;
                }

                _holdStart = time;
            }
        }

        // Likewise walks back from the clip end toward the draw event to find where the hand stops
        // moving. The draw warp consumes _holdStart and _settle.
        _settle = clip.Clip.Length;

        if (animated.SampleRelative(clip.Clip, clip.Clip.Length, clip.PositionScale, Hip, "rhand") is { } end)
        {
            for (float time = clip.Clip.Length - HoldStep; time > drawEvent; time -= HoldStep)
            {
                if (animated.SampleRelative(clip.Clip, time, clip.PositionScale, Hip, "rhand") is not { } later ||
                    later.Origin.DistanceTo(end.Origin) > HoldDistance)
                {
                    break;
                }

                _settle = time;
            }
        }
    }

    /// <summary>
    /// Basis columns are side, down × side and down, so local Z points down the leg. The origin is
    /// the hang point shifted along up by the hilt top offset.
    /// </summary>
    private static Transform3D SaberSpot(Vector3 thigh, Vector3 up, Vector3 side, float top)
    {
        Vector3 down = -up;
        var basis = new Basis(side, down.Cross(side), down);

        return new Transform3D(basis, HangPoint(thigh, up, side, SaberOutward, SaberDrop) + up * top);
    }

    /// <summary>
    /// Local Y points down and Z backward. The origin is pushed forward by PistolForward.
    /// </summary>
    private static Transform3D PistolSpot(Vector3 thigh, Vector3 up, Vector3 side, Vector3 forward)
    {
        Vector3 down = -up;
        Vector3 back = -forward;
        var basis = new Basis(down.Cross(back), down, back);

        return new Transform3D(basis, HangPoint(thigh, up, side, PistolOutward, PistolDrop) + forward * PistolForward);
    }

    /// <summary>
    /// Drops the thigh's component along up, then moves outward along side and down by drop. Inputs
    /// are relative to the hip.
    /// </summary>
    private static Vector3 HangPoint(Vector3 thigh, Vector3 up, Vector3 side, float outward, float drop) =>
        thigh - up * thigh.Dot(up) + side * outward - up * drop;

    /// <summary>
    /// Returns the first draw_weapon event, matched case-insensitively. Null means no holstering
    /// for this clip.
    /// </summary>
    private static float? DrawEvent(Pelbenia.Core.Animation.AnimationClip clip)
    {
        foreach ((float time, string name) in clip.Events)
        {
            if (name.Equals("draw_weapon", StringComparison.OrdinalIgnoreCase))
            {
                return time;
            }
        }

        return null;
    }

    /// <summary>
    /// Targets the hand attachment when the weapon is in hand or no draw clip is bound, and the hip
    /// spot otherwise. Reparenting happens only on change: hand weapons reset to identity, and hip
    /// weapons restart their smoothed hang.
    /// </summary>
    private void Place(Creature visual, bool inHand, double now)
    {
        IReadOnlyList<StaticModel> weapons = visual.Weapons;

        for (int i = 0; i < weapons.Count; i++)
        {
            StaticModel weapon = weapons[i];
            int hand = i == 0 && _right is not null ? 0 : 1;
            Node3D? target = inHand || _draw is null
                ? visual.Visual.GetAttachment(hand == 0 ? "rhand" : "lhand")
                : _spots[hand];

            if (target is null || !GodotObject.IsInstanceValid(weapon.Root))
            {
                continue;
            }

            bool atHip = target == _spots[hand];

            if (LightsaberBlade.Of(weapon) is { } blade)
            {
                // At the hip and not grabbing, HeldUntil is infinite. Once that ends, the current
                // time is stamped once and then kept.
                blade.HeldUntil = atHip && !_state.Grabbing
                    ? double.PositiveInfinity
                    : double.IsPositiveInfinity(blade.HeldUntil) ? now : blade.HeldUntil;
            }

            if (weapon.Root.GetParent() != target)
            {
                weapon.Root.GetParent()?.RemoveChild(weapon.Root);
                target.AddChild(weapon.Root);

                if (!atHip)
                {
                    weapon.Root.Transform = Transform3D.Identity;
                }
                else
                {
                    _hanging[hand] = Vector3.Zero;
                }
            }

            if (atHip)
            {
                Hang(visual, weapon, hand, target, now);
            }
        }

        // Lets the next Hang measure elapsed time between calls.
        _hungAt = now;
    }

    /// <summary>
    /// Works in spot-local space, treating thigh and shin as one leg segment and the weapon as a
    /// segment from the pivot along the hang direction.
    /// </summary>
    private void Hang(Creature visual, StaticModel weapon, int hand, Node3D spot, double now)
    {
        AnimatedModel model = visual.Visual;

        if (model.GetAttachment(_onLeft[hand] ? "lthigh_g" : "rthigh_g") is not { } thighNode ||
            model.GetAttachment(_onLeft[hand] ? "lshin_g" : "rshin_g") is not { } shinNode)
        {
            return;
        }

        Transform3D toSpot = spot.GlobalTransform.AffineInverse();
        Vector3 down = (spot.GlobalTransform.Basis.Inverse() * Vector3.Down).Normalized();
        Vector3 pivot = _pivot[hand];
        float length = _length[hand];
        Vector3 thigh = toSpot * thighNode.GlobalPosition;
        Vector3 shin = toSpot * shinNode.GlobalPosition;
        Vector3 hang = down;

        // Push the hanging weapon out of the leg a few times until it clears.
        for (int pass = 0; pass < 3; pass++)
        {
            ClosestPoints(pivot, pivot + hang * length, thigh, shin, out Vector3 onWeapon, out Vector3 onLeg);
            Vector3 gap = onWeapon - onLeg;
            float clearance = gap.Length();
            float reach = (onWeapon - pivot).Length();

            // Stops once the closest points are LegClearance apart, or when the contact lies
            // within 0.01 of the pivot, where tilting barely moves it.
            if (clearance >= LegClearance || reach < 0.01f)
            {
                break;
            }

            // Pushes along the gap, or away from the leg midpoint when the segments touch. The new
            // direction mixes the current hang, weighted by reach, with the missing clearance.
            Vector3 away = clearance > 0.0001f
                ? gap / clearance
                : (pivot - (thigh + shin) * 0.5f).Normalized();
            hang = (hang * reach + away * (LegClearance - clearance)).Normalized();
        }

        // Elapsed time is 0 on the first call and capped at 0.1 s. At 1/60 s the blend is 1 -
        // e^(-0.2) ≈ 0.18.
        double elapsed = double.IsNaN(_hungAt) ? 0d : Math.Clamp(now - _hungAt, 0d, 0.1);
        Vector3 previous = _hanging[hand];
        _hanging[hand] = previous == Vector3.Zero
            ? hang
            : previous.Slerp(hang, 1f - MathF.Exp(-(float)elapsed * HangSettleRate)).Normalized();

        // Rotates the rest axis onto the hang direction. The origin term keeps the pivot fixed.
        var swing = new Basis(new Quaternion(_axis[hand], _hanging[hand]));
        var pose = new Transform3D(swing, pivot - swing * pivot);

        if (_grab > 0f && model.GetAttachment(hand == 0 ? "rhand" : "lhand") is { } handNode)
        {
            Transform3D held = toSpot * handNode.GlobalTransform;
            // Smoothstep of _grab: 0.25 maps to 0.156 and 0.5 maps to 0.5.
            float blend = _grab * _grab * (3f - 2f * _grab);
            pose = new Transform3D(
                new Basis(pose.Basis.GetRotationQuaternion().Slerp(held.Basis.GetRotationQuaternion(), blend))
                    .Scaled(pose.Basis.Scale),
                pose.Origin.Lerp(held.Origin, blend));
        }

        weapon.Root.Transform = pose;
    }

    /// <summary>
    /// Solves the line parameter on A, clamps it, derives B's parameter from it, then re-solves A
    /// from B. Parallel or zero-length segments fall back to parameter 0.
    /// </summary>
    private static void ClosestPoints(
        Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1, out Vector3 onA, out Vector3 onB)
    {
        Vector3 alongA = a1 - a0;
        Vector3 alongB = b1 - b0;
        Vector3 offset = a0 - b0;
        float lengthA = alongA.Dot(alongA);
        float cross = alongA.Dot(alongB);
        float lengthB = alongB.Dot(alongB);
        float offsetA = alongA.Dot(offset);
        float offsetB = alongB.Dot(offset);
        float denominator = lengthA * lengthB - cross * cross;

        float s = denominator > 1e-6f
            ? Math.Clamp((cross * offsetB - lengthB * offsetA) / denominator, 0f, 1f)
            : 0f;
        float t = lengthB > 1e-6f
            ? Math.Clamp((cross * s + offsetB) / lengthB, 0f, 1f)
            : 0f;
        s = lengthA > 1e-6f
            ? Math.Clamp((cross * t - offsetA) / lengthA, 0f, 1f)
            : 0f;

        onA = a0 + alongA * s;
        onB = b0 + alongB * t;
    }

    private readonly HolsterState _state = new();

    private readonly ClipTimeWarp? _drawWarp;
    private readonly Node3D[] _spots = new Node3D[2];
    private readonly Vector3[] _axis = new Vector3[2];
    private readonly Vector3[] _pivot = new Vector3[2];
    private readonly Vector3[] _hanging = new Vector3[2];
    private readonly float[] _length = new float[2];
    private readonly bool[] _onLeft = new bool[2];

    private bool _enabled;
    private bool _disguised;
    /// <summary>
    /// Starting true makes the first move to the hip show up in trace output.
    /// </summary>
    private bool _shownInHand = true;
    private bool _drawEnded = true;
    /// <summary>
    /// NaN marks that Place has not run yet.
    /// </summary>
    private double _hungAt = double.NaN;

    private Creature? _visual;
    private IReadOnlyList<StaticModel>? _weapons;
    private ItemObject? _right;
    private ItemObject? _left;
    private ClipBinding? _draw;

    private string? _drawName;

    private string? _flourishName;

    private string? _readyName;

    private string? _movingDrawName;

    private float _drawEvent;
    private float _holdStart;
    private float _settle;
    private float _grab;
    private float _sheathStart;
    private float _sheathBlend;
    private bool _drawnFromHip;

    /// <summary>How long before the draw event the hand starts reaching for the hip.</summary>
    private const float GrabLeadSeconds = 0.12f;

    /// <summary>
    /// Bone list restricting draw and sheath overlays to the upper body.
    /// </summary>
    private static readonly string[] UpperBody = ["torso_g"];

    private const float SaberOutward = 0.07f;
    private const float SaberDrop = 0.03f;

    private const float PistolOutward = 0.10f;
    private const float PistolDrop = 0.12f;
    private const float PistolForward = 0.07f;
    private const float HiltHalf = 0.2f;
    private const float PistolLength = 0.3f;

    /// <summary>How far a hanging weapon is kept from the leg.</summary>
    private const float LegClearance = 0.08f;

    /// <summary>How fast a hanging weapon settles toward its new direction.</summary>
    private const float HangSettleRate = 12f;
}
