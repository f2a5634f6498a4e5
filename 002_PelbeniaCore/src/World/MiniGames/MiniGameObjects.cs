using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>An object of the mini game.</summary>
public abstract class MiniGameObject
{
    /// <summary>Which object this is in the order the misc list gives them.</summary>
    public int Slot { get; }

    /// <summary>The number a test names it by — the slot plus a fixed offset.</summary>
    public uint Id => 0x7E000000u + (uint)Slot;


    /// <summary>Whether it is to be deleted.</summary>
    public bool DeleteFlag { get; internal set; }

    /// <summary>
    /// The last event the queue reported about it, as the name it is printed under.
    /// </summary>
    public string LastEvent { get; internal set; } = "";

    /// <summary>The model that event was about.</summary>
    public string LastEventModel { get; internal set; } = "";

    /// <summary>What the object node is called — the name model's own name, falling back on the object's.</summary>
    public string ScriptName
    {
        get
        {
            // An empty model name falls back on the object's name.
            string name = this.NameModel.Model.Name;
            return name is { Length: > 0 } ? name : this.Name;
        }
    }

    /// <summary>The script each situation begins, indexed by <see cref="MiniGameScript"/>.</summary>
    public string[] Scripts { get; }


    /// <summary>The object that most recently hit it with a shot.</summary>
    public uint LastFollowerHit { get; internal set; } = GameWorld.Invalid;

    /// <summary>The shooter of the last shot that hit it.</summary>
    public uint LastBulletHitShooter { get; internal set; } = GameWorld.Invalid;

    /// <summary>The damage of the last shot that hit it.</summary>
    public int LastBulletHitDamage { get; internal set; }

    /// <summary>The target type of the last shot that hit it.</summary>
    public int LastBulletHitTarget { get; internal set; }

    /// <summary>The point the last shot struck it at.</summary>
    public Vector3 LastBulletHitPosition { get; internal set; }

    /// <summary>The sound that goes with that hit.</summary>
    public string LastBulletHitSound { get; internal set; } = "";

    /// <summary>The hook that shot was matched against.</summary>
    public string LastBulletHitPart { get; internal set; } = "";

    /// <summary>The models it is made of.</summary>
    public abstract IReadOnlyList<MiniModel> Models { get; }

    /// <summary>Whether it is one of the derived class that can give chase.</summary>
    public bool IsFollower => this is TrackFollower;

    private protected MiniGameObject(MiniGameWorld game, int slot, string[] scripts)
    {
        this.Game = game;
        this.Slot = slot;
        this.Scripts = scripts;
    }

    /// <summary>Plays the animation on every model of it that has not been removed.</summary>
    public virtual void PlayAnimation(string name, float speed, ClipFlags flags)
    {
        foreach (MiniModel model in this.Models)
            if (!model.Removed)
                model.Play(name, speed, flags);
    }

    /// <summary>The world the situation's script is resolved by.</summary>
    public MiniGameWorld Game { get; }

    /// <summary>Its name in the misc list.</summary>
    public abstract string Name { get; }

    /// <summary>The model its script name is taken from.</summary>
    private protected abstract MiniModel NameModel { get; }

    /// <summary>
    /// Begins the script for a situation, if it has one.
    /// </summary>
    internal bool Run(MiniGameScript slot)
    {
        // A situation past the end of the array, or one with no script, is not run, and the result
        // is false.
        if ((int)slot >= Scripts.Length || string.IsNullOrEmpty(Scripts[(int)slot]))
            return false;
        // The object's Id goes to the script, so it is the slot plus the offset and not the slot
        // itself.
        Game.World.RunScript(this.Scripts[(int)slot], this.Id, null);
        return true;
    }

    /// <inheritdoc/>
    public override string ToString() => $"{GetType().Name} {this.Slot} {this.Name}";
}


/// <summary>An obstacle.</summary>
public sealed class MiniObstacle : MiniGameObject
{
    /// <summary>The model it is drawn with.</summary>
    public MiniModel Model { get; }
    private readonly MiniModel[] _models;

    /// <summary>
    /// Obstacles start with five empty script slots, so Run returns false for every situation until
    /// they are filled.
    /// </summary>
    internal MiniObstacle(MiniGameWorld game, int slot, MiniModel model, ObstacleHitMesh? hitbump) : base(game, slot, new string[5])
    {
        this.Model = model;
        this._models = [model];
        this.Hitbump = hitbump;
    }

    /// <summary>The model it is drawn with's hook part — what a test against it runs on.</summary>
    public ObstacleHitMesh? Hitbump { get; }

    /// <inheritdoc/>
    public override string Name => this.Model.Name;

    private protected override MiniModel NameModel => this.Model;

    /// <inheritdoc/>
    public override IReadOnlyList<MiniModel> Models => this._models;
}


/// <summary>
/// One gun bank — a model the follower carries, which fires at the enemy.
/// </summary>
public sealed class MiniGunBank
{
    /// <summary>The ship it is fitted to.</summary>
    public TrackFollower Owner { get; }

    /// <summary>What the bank is read from.</summary>
    public MiniGameGunBankData Data { get; }

    /// <summary>
    /// Whether it is an enemy's guns, which is decided by what it is fitted to rather than
    /// anything in the file.
    /// </summary>
    public bool IsEnemy => Owner is MiniEnemy;

    /// <summary>The gun itself, or <see langword="null"/> if its model could not be loaded.</summary>
    public MiniModel? GunModel { get; }

    /// <summary>The name of the node of the ship it is fitted to; empty when there is none.</summary>
    public string AttachNode { get; }

    /// <summary>The ship's model the gun is fitted to; <see langword="null"/> if the model could not be loaded.</summary>
    public MiniModel? AttachModel { get; }

    internal Matrix4x4 AttachLocal { get; }

    internal MdlNode? BulletHook(int n)
    {
        // Indices outside 0 to 3, and banks with no gun model, always give null.
        if ((uint)n >= this._bulletHooks.Length || this.GunModel is not { } model)
            return null;
        // The look-up is done once per hook and remembered even when it finds nothing, so a
        // missing hook is not searched for again.
        if (!this._bulletHookLooked[n])
        {
            this._bulletHookLooked[n] = true;
            this._bulletHooks[n] = model.Model.FindNode(BulletHookNames[n]);
        }
        return this._bulletHooks[n];
    }
    private readonly MdlNode?[] _bulletHooks = new MdlNode?[BulletHookNames.Length];
    private readonly bool[] _bulletHookLooked = new bool[BulletHookNames.Length];
    private static readonly string[] BulletHookNames = ["bullethook0", "bullethook1", "bullethook2", "bullethook3"];

    internal MiniGunBank(TrackFollower owner, MiniGameGunBankData data, MiniModel? gun, MiniModel? attachModel, MdlNode? attachNode)
    {
        this.Owner = owner;
        this.Data = data;
        this.GunModel = gun;
        this.AttachModel = attachModel;
        this.AttachNode = attachNode?.Name ?? "";
        // With no attach node the gun sits at the attach model's origin.
        this.AttachLocal = attachNode is null ? Matrix4x4.Identity : HookPose.RestWorld(attachNode);
        this.BulletModel = data.BulletModel;
        this.GunModelName = data.GunModel;
        this.Damage = data.Damage;
        // RateOfFire is stored as the time between shots.
        this.TimeBetweenShots = data.RateOfFire;
        this.Lifespan = data.Lifespan;
        this.Speed = data.Speed;
        this.Target = data.TargetType;
        this.HorizontalSpread = data.HorizSpread;
        this.VerticalSpread = data.VertSpread;
        this.SensingRadius = data.SensingRadius;
        this.Inaccuracy = data.Inaccuracy;
    }

    /// <summary>Time left until it may fire again.</summary>
    public float Cooldown { get; internal set; }

    /// <summary>The model a shot from it is fired as.</summary>
    public string BulletModel { get; internal set; }

    /// <summary>The model the bank's own gun is drawn with.</summary>
    public string GunModelName { get; internal set; }

    /// <summary>Given to every bullet.</summary>
    public int Damage { get; internal set; }

    /// <summary>The time between shots.</summary>
    public float TimeBetweenShots { get; internal set; }

    /// <summary>Given to every bullet.</summary>
    public float Lifespan { get; internal set; }

    /// <summary>How fast its shots travel.</summary>
    public float Speed { get; internal set; }

    /// <summary>Given to every bullet.</summary>
    public int Target { get; internal set; }

    /// <summary>The horizontal spread of its shots.</summary>
    public float HorizontalSpread { get; internal set; }

    /// <summary>The vertical spread of its shots.</summary>
    public float VerticalSpread { get; internal set; }

    /// <summary>How far it senses a target.</summary>
    public float SensingRadius { get; internal set; }

    /// <summary>How far its aim may be off.</summary>
    public float Inaccuracy { get; internal set; }

    /// <summary>Whether the target is inside the firing arc.</summary>
    public bool InArc { get; internal set; }

    /// <summary>The heading the bank's model is pointing in.</summary>
    public float AimHeading { get; internal set; }

    /// <summary>The pitch its model points at.</summary>
    public float AimPitch { get; internal set; }
}
