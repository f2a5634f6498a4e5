/*
 * Defines the shared base for objects that ride an animated track model, plus the enemy variant. A
 * follower evaluates its track's hook pose at construction and again in PlaceModels, and derives
 * every attached model's and gun bank's world matrix from that hook transform. Subclasses can
 * change how models are placed and can add extra models through the two virtual methods. Settle
 * runs the same placement and then zeroes interpolation. Hit points, invulnerability, sound and
 * speed values are copied from the spawn data and are later changed through internal setters.
 */
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Game;
using Pelbenia.Core.Rendering;

namespace Pelbenia.Core.World.MiniGames;

public abstract class TrackFollower : MiniGameObject
{
    private readonly List<MiniModel> _models = new();
    private readonly List<MiniGunBank> _banks = new();

    /// <summary>
    /// The default of 100 corresponds to a track clip rate of 1 in SetSpeed.
    /// </summary>
    public float Speed { get; internal set; } = 100;

    // Engine sound volume and pitch.
    public readonly int[] SoundVolume = { 127, 127 };
    public readonly int[] SoundFrequency = new int[2];
    public readonly bool[] SoundFrequencyRandom = new bool[2];

    public uint LastObstacleHit { get; internal set; } = GameWorld.Invalid;

    /// <summary>
    /// The data's script array is cloned before being passed on, so the follower's array and the
    /// spawn data's array are separate objects.
    /// </summary>
    private protected TrackFollower(
        MiniGameWorld game, int slot, MiniGameFollowerData data,
        MiniModel track, Vector3 trackPosition) : base(game, slot, (string[])data.Scripts.Clone())
    {
        TrackModel = track;
        TrackPosition = trackPosition;
        Hook = new HookPose(track.Model);

        NumLoops = data.NumLoops;
        SphereRadius = data.SphereRadius;
        HitPoints = data.HitPoints;
        MaxHitPoints = data.MaxHitPoints;
        BumpDamage = data.BumpDamage;
        InvincePeriod = data.InvincePeriod;
        EngineSound = data.EngineSound;
        DeathSound = data.DeathSound;

        // The track is placed before the first evaluation so that HookWorld already includes
        // trackPosition when the constructor returns.
        track.World = Matrix4x4.CreateTranslation(trackPosition);
        HookWorld = Hook.Evaluate(track.Layers, track.World);
    }

    // Track the follower rides, and its world transform.
    public MiniModel TrackModel { get; }
    public Vector3 TrackPosition { get; }
    public Matrix4x4 HookWorld { get; private set; }
    internal HookPose Hook { get; }

    public override string Name => TrackModel.Name;
    private protected override MiniModel? NameModel => TrackModel;

    public override IReadOnlyList<MiniModel> Models => _models;
    public IReadOnlyList<MiniGunBank> GunBanks => _banks;

    public int NumLoops { get; internal set; }
    public float SphereRadius { get; internal set; }
    public int HitPoints { get; internal set; }
    public int MaxHitPoints { get; internal set; }
    public int BumpDamage { get; internal set; }
    public float InvulnerabilityTimer { get; internal set; }
    public float InvincePeriod { get; internal set; }
    public bool IsInvulnerable => InvulnerabilityTimer > 0;

    public bool Running { get; internal set; }
    public bool Dead { get; internal set; }
    public string? EngineSound { get; internal set; }
    public string? DeathSound { get; internal set; }

    public int LastHpChange { get; internal set; }
    public int LastBulletFiredDamage { get; internal set; }
    public int LastBulletFiredTarget { get; internal set; }

    public MiniModel? FirstModel => _models.Count > 0 ? _models[0] : null;
    /// <summary>
    /// Falls back to the origin while no model has been added.
    /// </summary>
    public Vector3 Position => FirstModel?.Position ?? Vector3.Zero;

    internal void AddModel(MiniModel model) => _models.Add(model);
    internal void RemoveModel(MiniModel model) => _models.Remove(model);
    internal void AddBank(MiniGunBank bank) => _banks.Add(bank);

    internal void SetSpeed(float speed)
    {
        Speed = speed;
        if (Running)
            TrackModel.Play("track", speed * 0.01f, ClipFlags.NoBlend | (NumLoops == 1 ? ClipFlags.FireAndForget : ClipFlags.LoopEvent));
    }

    // Places the hook, the models and the guns.
    internal void PlaceModels()
    {
        // The hook must be evaluated first because ModelWorld reads HookWorld. Guns are placed
        // last because GunBase reads World matrices that may have been written above.
        HookWorld = Hook.Evaluate(TrackModel.Layers, TrackModel.World);
        for (var i = 0; i < _models.Count; i++)
        {
            var model = _models[i];
            model.World = ModelWorld(model);
        }
        PlaceExtraModels();
        for (var i = 0; i < _banks.Count; i++)
        {
            var model = _banks[i].GunModel;
            if (model != null)
                model.World = GunWorld(_banks[i]);
        }
    }

    internal virtual void PlaceExtraModels()
    {
    }

    private protected virtual Matrix4x4 ModelWorld(MiniModel model)
    {
        // Non-rotating models take only the hook's position, so they keep their own orientation
        // whatever the hook does.
        if (!model.Rotating)
            return Matrix4x4.CreateTranslation(HookWorld.Translation);
        return HookWorld;
    }

    // Gun base transform: the attach model's, else the first model's.
    internal Matrix4x4 GunBase(MiniGunBank bank)
    {
        var attach = bank.AttachModel;
        // Falls back from the attach model's frame to the first model's matrix, and then to the
        // bare hook transform when the follower has no models.
        return attach != null ? bank.AttachLocal * attach.World : FirstModel?.World ?? HookWorld;
    }
    internal Matrix4x4 GunWorld(MiniGunBank bank, bool fresh = false)
    {
        // With fresh set, the attach model's matrix is recomputed through ModelWorld rather than
        // read from its stored World, which only placement updates.
        var attach = fresh ? bank.AttachModel : null;
        var baseTransform = attach != null ? bank.AttachLocal * ModelWorld(attach) : GunBase(bank);
        // Enemy banks layer the aim heading and pitch on top of the base.
        if (!bank.IsEnemy || (bank.AimHeading == 0 && bank.AimPitch == 0))
            return baseTransform;
        // Pitch about X is applied before heading about Z, both ahead of the base, so they act in
        // the bank's local frame; a heading of 90 turns the gun a quarter turn about that Z axis.
        return Matrix4x4.CreateRotationX(bank.AimPitch * Geometry.Deg2Rad)
            * Matrix4x4.CreateRotationZ(bank.AimHeading * Geometry.Deg2Rad) * baseTransform;
    }

    // Places every piece of the follower and resets interpolation so it
    // does not jump on screen.
    internal void Settle()
    {
        PlaceModels();
        foreach (var model in _models)
            model.PreviousPosition = model.Position;
        foreach (var bank in _banks)
        {
            var gun = bank.GunModel;
            if (gun != null)
                gun.PreviousPosition = gun.Position;
        }
    }
}

// Enemy follower.
public sealed class MiniEnemy : TrackFollower
{
    internal MiniEnemy(
        MiniGameWorld game, int slot, MiniGameFollowerData data,
        MiniModel track, Vector3 trackPosition) : base(game, slot, data, track, trackPosition)
    {
        // Set only from spawn data and fixed after construction.
        Trigger = data.Trigger;
    }

    public bool Trigger { get; }
}
