using System;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

// Poses a blade model from its item's power state, every frame.
public sealed partial class LightsaberBlade : Node
{
    // While powered, the blade stays off until this time and ignites from it.
    public double HeldUntil { get; set; } = double.NegativeInfinity;

    private StaticModel _model;
    private ItemObject _item;
    private Func<double> _now;
    private (string set, float at)? _shown;
    private (double change, float seconds)? _quick;   // one change's ignition length

    // Shortens the ignition of the item's current power change.
    public void QuickIgnition(float seconds) => _quick = (_item.PowerChangedAt, seconds);

    public static void Attach(StaticModel model, ItemObject item, Func<double> now)
    {
        if (!model.Has("powered")) return;
        var blade = new LightsaberBlade { Name = "Blade", _model = model, _item = item, _now = now };
        model.Root.AddChild(blade);
        blade.Update();
    }

    public static LightsaberBlade Of(StaticModel model) => model.Root.GetNodeOrNull<LightsaberBlade>("Blade");

    public override void _Process(double delta)
    {
        using var scope = Profiler.Scope(nameof(LightsaberBlade));
        Update();
    }

    private void Update()
    {
        var now = _now();
        var at = _item.PowerChangedAt;
        var transient = _item.PowerTransition;
        // Unpowered with HeldUntil at positive infinity is held off for good and plays no
        // power-down.
        if (!_item.Powered && double.IsPositiveInfinity(HeldUntil)) { Show(("off", 0)); return; }
        // A held ignition shows the blade off until HeldUntil, then plays from there.
        if (_item.Powered && HeldUntil > at)
        {
            if (now < HeldUntil) { Show(("off", 0)); return; }
            at = HeldUntil;
            transient = true;
        }
        var age = (float)(now - at);
        var set = _item.Powered ? "powerup" : "powerdown";
        var length = _item.Powered ? 0.8f : 0.4f;  // the art's animations: 24 and 12 frames
        var speed = 1f;
        // The shortening applies only to the change it was asked for: a later PowerChangedAt no
        // longer matches.
        if (_item.Powered && _quick is (var q, var seconds) && q == _item.PowerChangedAt
            && seconds < length) (speed, length) = (length / seconds, seconds);
        // Negative age, from a change stamped ahead of now, shows the settled pose rather than a
        // frame before the start.
        Show(transient && age >= 0 && age < length ? (set, age * speed)
            : _item.Powered ? ("powered", 0) : ("off", 0));
    }

    private void Show((string set, float at) pose)
    {
        // The model is reposed only when set or time changes, so a settled blade costs nothing per
        // frame.
        if (_shown is (var set, var at) && set == pose.set && at == pose.at) return;
        _shown = pose;
        _model.PoseAt(pose.set, pose.at);
    }
}
