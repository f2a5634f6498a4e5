using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Rendering;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// An area's mini-game: the player and the enemies riding their layout tracks, the obstacles, the bolts in flight,
/// and each step's steering, firing, hits and scripts.
/// </summary>
public sealed class MiniGameWorld
{
    /// <summary>Whether the player collides with obstacles and bump enemies; one switch for the whole session.</summary>
    public static bool DebugObstacleHits { get; set; } = true;

    /// <summary>Mini-game objects beat like every object that is no creature, every 6 seconds.</summary>
    private const float HeartbeatInterval = 6f;

    /// <summary>Offset units (degrees for the turret) one pixel of mouse movement is worth.</summary>
    private const float MouseScale = 0.1f;

    private readonly List<MiniGameObject> _objects = new();
    private readonly List<MiniEnemy> _enemies = new();
    private readonly List<MiniObstacle> _obstacles = new();
    private readonly List<MiniBolt> _bolts = new();
    private readonly List<MiniModel> _models = new();
    // Enemies the player overlapped last step, so a pass is heard once rather than every frame.
    private readonly HashSet<TrackFollower> _touching = new();
    private readonly Dictionary<MdlModel, BulletHitMesh?> _hitMeshes = new();
    private readonly Dictionary<MdlModel, ModelSphere> _spheres = new();
    private float _heartbeat;

    public MiniGameWorld(GameWorld world, AreMiniGame data)
    {
        World = world;
        Data = data;
    }

    /// <summary>The world the scripts run in.</summary>
    public GameWorld World { get; }

    /// <summary>The ARE MiniGame struct it was built from.</summary>
    public AreMiniGame Data { get; }

    /// <summary>1 the race, 2 the turret (<see cref="MiniGameType"/>).</summary>
    public int Type => Data.Type;

    public float CameraViewAngle => Data.CameraViewAngle;
    public float NearClip => Data.NearClip;
    public float FarClip => Data.FarClip;

    public bool Started { get; private set; }
    public MiniPlayer? Player { get; private set; }
    public MiniModel? CameraModel { get; private set; }

    /// <summary>The live enemies, in list order; one leaves the list when it dies.</summary>
    public IReadOnlyList<MiniEnemy> Enemies => _enemies;
    public IReadOnlyList<MiniObstacle> Obstacles => _obstacles;
    public IReadOnlyList<MiniBolt> Bolts => _bolts;

    /// <summary>Every model drawn for the game but the bolts, which <see cref="BoltSpawned"/> announces.</summary>
    public IReadOnlyList<MiniModel> AllModels => _models;

    /// <summary>The pad the next step counts as overlapping the player (<see cref="ForceTriggerHit"/>).</summary>
    public MiniEnemy? ForcedPad { get; private set; }

    /// <summary>Width over height of the view the camera draws into, for culling the bolts.</summary>
    public float ViewAspect { get; set; } = 4f / 3f;

    /// <summary>Whether bolts are also tested against the area's objects; the host then sets <see cref="BodySegmentTest"/>.</summary>
    public bool WorldBoltTests { get; set; }

    /// <summary>Where along a bolt's step (0 to 1) it meets an area object's body, or null where it does not.</summary>
    public Func<GameObject, Vector3, Vector3, float?>? BodySegmentTest { get; set; }

    /// <summary>Whether the fire input fires: the player carries a gun bank.</summary>
    public bool FiresOnFireInput => Player is { GunBanks.Count: > 0 };

    public event Action<MiniBolt>? BoltSpawned;
    public event Action<MiniGameSound>? SoundRequested;

    /// <summary>Builds the followers on their layout tracks and the obstacles; false without a player or its track.</summary>
    public bool Load(LytFile layout)
    {
        if (Data.Player is not { } playerData || Track(layout, playerData.Track) is not { } playerTrack)
            return false;
        var player = new MiniPlayer(this, _objects.Count, playerData, playerTrack.Model, playerTrack.Position);
        Player = player;
        _objects.Add(player);
        Equip(player, playerData);
        if (NewModel(playerData.Camera, playerData.CameraRotate) is { } camera)
        {
            CameraModel = camera;
            // The turret's camera turns with the aim apart from the models; the race's rides among them, after the
            // vehicle, so the player's position stays the vehicle's.
            if (Type == (int)MiniGameType.TSL)
            {
                player.TurretCamera = camera;
                Join(player, camera);
            }
            else
            {
                Fit(player, camera);
            }
            player.Settle();
        }

        foreach (MiniGameFollowerData enemyData in Data.Enemies)
        {
            if (Track(layout, enemyData.Track) is not { } enemyTrack)
            {
                World.Log($"mini-game: enemy track {enemyData.Track} is not in the layout");
                continue;
            }
            var enemy = new MiniEnemy(this, _objects.Count, enemyData, enemyTrack.Model, enemyTrack.Position);
            _objects.Add(enemy);
            _enemies.Add(enemy);
            Equip(enemy, enemyData);
        }

        foreach (MiniGameObstacleData obstacleData in Data.Obstacles)
        {
            LytPoint? point = layout.Obstacles.FirstOrDefault(o => o.Name.Equals(obstacleData.Name, StringComparison.OrdinalIgnoreCase));
            if (point is null || NewModel(point.Name, true) is not { } model)
                continue;
            model.World = Matrix4x4.CreateTranslation(point.Position);
            var obstacle = new MiniObstacle(this, _objects.Count, model, ObstacleHitMesh.Build(model.Model, model.World));
            // Its script slots are filled from the struct as far as they reach.
            Array.Copy(obstacleData.Scripts, obstacle.Scripts, Math.Min(obstacleData.Scripts.Length, obstacle.Scripts.Length));
            _objects.Add(obstacle);
            _obstacles.Add(obstacle);
            Join(obstacle, model);
        }

        foreach (MiniModel model in _models)
            model.CapturePose();
        return true;
    }

    /// <summary>Every object's OnCreate, in slot order.</summary>
    public void RunCreateScripts()
    {
        foreach (MiniGameObject obj in _objects.ToArray())
            obj.Run(MiniGameScript.OnCreate);
    }

    /// <summary>Sets every follower off along its track with its engine running.</summary>
    public void Start()
    {
        if (Started)
            return;
        Started = true;
        foreach (TrackFollower follower in Followers().ToArray())
        {
            follower.Running = true;
            // The racer starts at its lowest speed; everyone else rides the track at its own rate.
            float speed = follower is MiniPlayer { MaxSpeed: > 0 } racer && Type == (int)MiniGameType.Race ? racer.MinSpeed : follower.Speed;
            follower.SetSpeed(speed);
            Sound(follower, follower.EngineSound, MiniGameSoundKind.EngineStart);
        }
    }

    /// <summary>Play goes on after a conversation: the tracks are asked again and the player's drift is dropped.</summary>
    public void Resume()
    {
        foreach (TrackFollower follower in Followers().ToArray())
        {
            if (follower.Running)
                follower.SetSpeed(follower.Speed);
        }
        if (Player is { } player)
            player.LateralVelocity = Vector3.Zero;
    }

    /// <summary>Whether the id is one of the game's objects that is not deleted.</summary>
    public bool Contains(uint id) => _objects.Exists(o => o.Id == id && !o.DeleteFlag);

    /// <summary>The game's object of that id that is not deleted, or null.</summary>
    public MiniGameObject? Get(uint id) => _objects.Find(o => o.Id == id && !o.DeleteFlag);

    /// <summary>
    /// A hit-point change (negative for damage) through the follower's OnDamage; one left at zero or below dies
    /// through its OnDeath, and an enemy then leaves the enemy list.
    /// </summary>
    public void Damage(TrackFollower target, int change)
    {
        target.LastHpChange = change;
        target.HitPoints += change;
        target.Run(MiniGameScript.OnDamage);
        if (target.HitPoints > 0 || target.Dead)
            return;
        target.Dead = true;
        target.Running = false;
        Sound(target, target.EngineSound, MiniGameSoundKind.EngineStop);
        Sound(target, target.DeathSound, MiniGameSoundKind.Death);
        target.Run(MiniGameScript.OnDeath);
        if (target is MiniEnemy enemy)
        {
            _enemies.Remove(enemy);
            _touching.Remove(enemy);
        }
    }

    /// <summary>
    /// Makes the next step count a pad as overlapping the player: the nearest live one the player has passed, else
    /// the next one ahead along the hook's +Y.
    /// </summary>
    public string ForceTriggerHit()
    {
        if (Player is not { } player)
            return "boost: no player";
        Vector3 ahead = new(player.HookWorld.M21, player.HookWorld.M22, player.HookWorld.M23);
        float Along(MiniEnemy e) => Vector3.Dot(e.Position - player.Position, ahead);
        List<MiniEnemy> pads = _enemies.Where(e => e.Trigger && !e.Dead).ToList();
        MiniEnemy? pad = pads.Where(e => Along(e) < 0).MaxBy(Along) ?? pads.Where(e => Along(e) >= 0).MinBy(Along);
        if (pad is null)
            return "boost: no pad";
        ForcedPad = pad;
        return "boost: " + pad.Name;
    }

    /// <summary>One step of play; nothing moves while paused or before the start.</summary>
    public void Step(float dt, MiniGameInput input, bool paused)
    {
        if (!Started || paused || dt <= 0)
            return;
        MiniPlayer? player = Player is { Dead: false } alive ? alive : null;
        if (player != null)
        {
            Steer(player, input, dt);
            Drive(player, input);
            Speed(player, dt);
        }

        // Followers are taken as a copy: a script a model's event starts may end one.
        TrackFollower[] followers = Followers().ToArray();
        var previous = new Dictionary<TrackFollower, Vector3>();
        foreach (TrackFollower follower in followers)
        {
            previous[follower] = follower.Position;
            if (follower.Running)
                follower.TrackModel.Advance(dt);
            follower.InvulnerabilityTimer = Math.Max(0, follower.InvulnerabilityTimer - dt);
            foreach (MiniGunBank bank in follower.GunBanks)
                bank.Cooldown = Math.Max(0, bank.Cooldown - dt);
        }
        foreach (MiniModel model in _models)
        {
            if (!model.Removed)
            {
                model.PreviousPosition = model.Position;
                model.Advance(dt);
            }
        }
        foreach (TrackFollower follower in followers)
            follower.PlaceModels();

        if (player != null)
        {
            Collide(player, previous);
            if (input.Fire && FireBanks(player, null))
                player.Run(MiniGameScript.OnFire);
        }
        foreach (MiniEnemy enemy in _enemies.ToArray())
        {
            if (enemy.Running && player != null && FireBanks(enemy, player.Position))
                enemy.Run(MiniGameScript.OnFire);
        }
        StepBolts(dt);

        _heartbeat += dt;
        if (_heartbeat >= HeartbeatInterval)
        {
            _heartbeat -= HeartbeatInterval;
            foreach (MiniGameObject obj in _objects.ToArray())
            {
                if (!obj.DeleteFlag && obj is not TrackFollower { Dead: true })
                    obj.Run(MiniGameScript.OnHeartbeat);
            }
        }

        foreach (MiniModel model in _models)
        {
            if (!model.Removed)
                model.CapturePose();
        }
    }

    private IEnumerable<TrackFollower> Followers()
    {
        if (Player != null)
            yield return Player;
        foreach (MiniEnemy enemy in _enemies)
            yield return enemy;
    }

    // The layout track of that name, loaded, with its place.
    private (MiniModel Model, Vector3 Position)? Track(LytFile layout, string name)
    {
        LytPoint? point = layout.Tracks.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return point != null && NewModel(point.Name, true) is { } model ? (model, point.Position) : null;
    }

    private MiniModel? NewModel(string name, bool rotating) =>
        name.Length > 0 && World.CachedModel(name) is { } model
            ? new MiniModel(name, model, World.FindModelAnimation) { Rotating = rotating }
            : null;

    // A drawn model of the object, whose events reach the object's OnAnimEvent.
    private void Join(MiniGameObject owner, MiniModel model)
    {
        model.EventSink = (m, name) =>
        {
            owner.LastEvent = name;
            owner.LastEventModel = m.Name;
            owner.Run(MiniGameScript.OnAnimEvent);
        };
        _models.Add(model);
    }

    private void Fit(TrackFollower follower, MiniModel model)
    {
        follower.AddModel(model);
        Join(follower, model);
    }

    // The follower's models, then its gun banks, each on the node named gunbank and its number where a model has one.
    private void Equip(TrackFollower follower, MiniGameFollowerData data)
    {
        foreach ((string name, bool rotating) in data.Models)
        {
            if (NewModel(name, rotating) is { } model)
                Fit(follower, model);
        }
        foreach (MiniGameGunBankData bankData in data.GunBanks)
        {
            MiniModel? attachModel = null;
            MdlNode? attachNode = null;
            foreach (MiniModel model in follower.Models)
            {
                if (model.Model.FindNode("gunbank" + bankData.BankId) is { } node)
                {
                    (attachModel, attachNode) = (model, node);
                    break;
                }
            }
            MiniModel? gun = NewModel(bankData.GunModel, true);
            follower.AddBank(new MiniGunBank(follower, bankData, gun, attachModel, attachNode));
            if (gun != null)
                Join(follower, gun);
        }
        // The track's own events: each lap, and the end of a single one, is the follower's OnTrackLoop.
        follower.TrackModel.EventSink = (_, name) =>
        {
            bool done = name.Equals("donetrack", StringComparison.OrdinalIgnoreCase);
            if (!done && !name.Equals("looptrack", StringComparison.OrdinalIgnoreCase))
                return;
            if (done)
                follower.Running = false;
            follower.Run(MiniGameScript.OnTrackLoop);
        };
        follower.Settle();
    }

    // Keys, stick and mouse move the player's offset inside its tunnel; for the turret the offset is pitch (X) and yaw (Z).
    private void Steer(MiniPlayer player, MiniGameInput input, float dt)
    {
        Vector3 want = Type == (int)MiniGameType.TSL
            ? new Vector3(input.Vertical, 0, -input.Steer)
            : new Vector3(input.Steer, 0, input.Vertical);
        Vector3 target = want * Data.LateralAccel;
        Vector3 velocity = target;
        if (Data.UseInertia)
        {
            // With inertia the velocity reaches the wanted one at LateralAccel per second.
            Vector3 change = target - player.LateralVelocity;
            float most = Data.LateralAccel * dt;
            velocity = change.Length() <= most ? target : player.LateralVelocity + Vector3.Normalize(change) * most;
        }
        Vector3 offset = player.Offset + velocity * dt + Mouse(input.MouseDelta);
        Vector3 clamped = player.Clamp(offset);
        // A bounded axis held at the tunnel's edge loses its speed.
        player.LateralVelocity = new Vector3(
            clamped.X == offset.X || player.TunnelInfinite.X != 0 ? velocity.X : 0,
            clamped.Y == offset.Y || player.TunnelInfinite.Y != 0 ? velocity.Y : 0,
            clamped.Z == offset.Z || player.TunnelInfinite.Z != 0 ? velocity.Z : 0);
        player.Offset = clamped;
        player.PreviousInput = want;
    }

    // The mouse's X and Y go to the offset axes the struct names, flipped where it says.
    private Vector3 Mouse(Vector2 delta)
    {
        Span<float> axes = stackalloc float[3];
        if (Data.MouseAxisX is >= 0 and <= 2)
            axes[Data.MouseAxisX] += (Data.MouseFlipX ? -delta.X : delta.X) * MouseScale;
        if (Data.MouseAxisY is >= 0 and <= 2)
            axes[Data.MouseAxisY] += (Data.MouseFlipY ? -delta.Y : delta.Y) * MouseScale;
        return new Vector3(axes[0], axes[1], axes[2]);
    }

    private static void Drive(MiniPlayer player, MiniGameInput input)
    {
        if (input.Accelerate)
            player.Run(MiniGameScript.OnAccelerate);
        if (input.Brake)
            player.Run(MiniGameScript.OnBrake);
    }

    // In the race the player gathers speed from its lowest to its highest over Acceleration seconds.
    private void Speed(MiniPlayer player, float dt)
    {
        if (Type != (int)MiniGameType.Race || player.MaxSpeed <= 0 || !player.Running)
            return;
        float rate = player.Acceleration > 0 ? (player.MaxSpeed - player.MinSpeed) / player.Acceleration : player.MaxSpeed;
        float speed = Math.Clamp(player.Speed + rate * dt, player.MinSpeed, player.MaxSpeed);
        if (speed != player.Speed)
            player.SetSpeed(speed);
    }

    // The player against the obstacles it crossed and the enemies it passed through this step.
    private void Collide(MiniPlayer player, Dictionary<TrackFollower, Vector3> previous)
    {
        Vector3 from = previous[player];
        Vector3 to = player.Position;
        player.Bumped = false;
        if (DebugObstacleHits && Data.DoBumping)
        {
            foreach (MiniObstacle obstacle in _obstacles)
            {
                if (obstacle.DeleteFlag || obstacle.Hitbump is not { } mesh || !mesh.Crossed(from, to))
                    continue;
                player.LastObstacleHit = obstacle.Id;
                player.Bumped = true;
                obstacle.LastFollowerHit = player.Id;
                Bump(player, player.BumpDamage);
                player.Run(MiniGameScript.OnHitObstacle);
                obstacle.Run(MiniGameScript.OnHitFollower);
            }
        }
        foreach (MiniEnemy enemy in _enemies.ToArray())
        {
            bool forced = ReferenceEquals(enemy, ForcedPad);
            bool overlap = forced || previous.TryGetValue(enemy, out Vector3 enemyFrom)
                && MiniGameGeometry.RelativeMotionInBox(from, to, enemyFrom, enemy.Position, player.SphereRadius + enemy.SphereRadius);
            if (!overlap)
            {
                _touching.Remove(enemy);
                continue;
            }
            // Bump enemies count only while obstacle hits are on; pads always trigger.
            if (!_touching.Add(enemy) && !forced || !enemy.Trigger && !DebugObstacleHits)
                continue;
            player.LastFollowerHit = enemy.Id;
            enemy.LastFollowerHit = player.Id;
            if (!enemy.Trigger)
                Bump(player, enemy.BumpDamage);
            player.Run(MiniGameScript.OnHitFollower);
            enemy.Run(MiniGameScript.OnHitFollower);
        }
        ForcedPad = null;
    }

    // Bump damage, then a spell of invulnerability.
    private void Bump(TrackFollower follower, int damage)
    {
        if (follower.IsInvulnerable || damage == 0)
            return;
        Damage(follower, -damage);
        follower.InvulnerabilityTimer = follower.InvincePeriod;
    }

    // Fires every ready bank of the shooter; an enemy's banks first aim at a target inside their sensing radius.
    private bool FireBanks(TrackFollower shooter, Vector3? target)
    {
        bool fired = false;
        foreach (MiniGunBank bank in shooter.GunBanks)
        {
            bank.InArc = false;
            if (bank.Cooldown > 0 || target is { } point && !Aim(shooter, bank, point))
                continue;
            Matrix4x4 gun = shooter.GunWorld(bank);
            var muzzles = new List<Vector3>();
            for (int n = 0; n < 4; n++)
            {
                if (bank.BulletHook(n) is { } hook)
                    muzzles.Add((HookPose.RestWorld(hook) * gun).Translation);
            }
            if (muzzles.Count == 0)
                muzzles.Add(gun.Translation);
            foreach (Vector3 muzzle in muzzles)
            {
                if (NewModel(bank.BulletModel, true) is not { } model)
                    break;
                // The spread turns the shot about the gun's own up and right axes; its forward is +Y.
                float h = Spread(bank.HorizontalSpread) * Geometry.Deg2Rad;
                float v = Spread(bank.VerticalSpread) * Geometry.Deg2Rad;
                Vector3 local = new(-MathF.Sin(h) * MathF.Cos(v), MathF.Cos(h) * MathF.Cos(v), MathF.Sin(v));
                Vector3 heading = Vector3.TransformNormal(local, gun);
                heading = heading.LengthSquared() > 0 ? Vector3.Normalize(heading) : Vector3.UnitY;
                model.World = MiniBolt.BoltFacing(heading, muzzle);
                model.PreviousPosition = muzzle;
                var bolt = new MiniBolt(bank, model, bank.Speed);
                _bolts.Add(bolt);
                BoltSpawned?.Invoke(bolt);
                fired = true;
            }
            bank.Cooldown = bank.TimeBetweenShots;
            shooter.LastBulletFiredDamage = bank.Damage;
            shooter.LastBulletFiredTarget = bank.Target;
            Sound(shooter, bank.Data.FireSound, MiniGameSoundKind.Fire, gun.Translation);
        }
        return fired;
    }

    // Turns an enemy bank toward the point, off by up to its inaccuracy; false when the point is beyond its senses.
    private bool Aim(TrackFollower shooter, MiniGunBank bank, Vector3 point)
    {
        Matrix4x4 basis = shooter.GunBase(bank);
        Vector3 toward = point - basis.Translation;
        if (toward.Length() > bank.SensingRadius)
            return false;
        basis.Translation = Vector3.Zero;
        if (!Matrix4x4.Invert(basis, out Matrix4x4 inverse))
            return false;
        Vector3 local = Vector3.TransformNormal(toward, inverse);
        bank.AimHeading = MathF.Atan2(-local.X, local.Y) / Geometry.Deg2Rad + Spread(2 * bank.Inaccuracy);
        bank.AimPitch = MathF.Atan2(local.Z, MathF.Sqrt(local.X * local.X + local.Y * local.Y)) / Geometry.Deg2Rad + Spread(2 * bank.Inaccuracy);
        bank.InArc = true;
        return true;
    }

    // A random angle across a spread, centred on zero.
    private float Spread(float width) => width == 0 ? 0 : width * ((float)World.Random.NextDouble() - 0.5f);

    private void StepBolts(float dt)
    {
        Matrix4x4? camera = CameraWorld();
        for (int i = _bolts.Count - 1; i >= 0; i--)
        {
            MiniBolt bolt = _bolts[i];
            bolt.LifeLeft -= dt;
            // An exploded bolt, or one whose life ran out, is gone.
            if (bolt.State != MiniBoltState.Flying || bolt.LifeLeft <= 0)
            {
                bolt.State = MiniBoltState.Gone;
                bolt.Model.Removed = true;
                _bolts.RemoveAt(i);
                continue;
            }
            Vector3 from = bolt.Position;
            Vector3 heading = new(bolt.World.M21, bolt.World.M22, bolt.World.M23);
            Vector3 to = from + heading * bolt.Speed * dt;
            bolt.Model.PreviousPosition = from;
            bolt.Model.World = MiniBolt.BoltFacing(heading, to);
            bolt.Model.Advance(dt);
            if (!Strike(bolt, from, to))
                StrikeWorld(bolt, from, to);
            if (!bolt.Seen && camera is { } view)
            {
                ModelSphere sphere = Sphere(bolt.Model.Model);
                bolt.Seen = !new ViewFrustum(view, CameraViewAngle, ViewAspect).Culls(Vector3.Transform(sphere.Centre, bolt.World), sphere.Radius);
            }
            bolt.Model.CapturePose();
        }
    }

    // The first follower the bolt may hurt that its path crosses takes the hit.
    private bool Strike(MiniBolt bolt, Vector3 from, Vector3 to)
    {
        foreach (TrackFollower target in Followers().ToArray())
        {
            if (target == bolt.Owner || target.Dead || !Hurts(bolt.TargetType, target)
                || !Hit(target, from, to, out Vector3 point, out Vector3 normal, out string part))
            {
                continue;
            }
            bolt.State = MiniBoltState.Exploding;
            bolt.HitPoint = point;
            bolt.HitNormal = normal;
            bolt.HitObject = target.Id;
            bolt.Model.World = MiniBolt.ExplosionFacing(normal, point);
            target.LastBulletHitShooter = bolt.Owner.Id;
            target.LastBulletHitDamage = bolt.Damage;
            target.LastBulletHitTarget = bolt.TargetType;
            target.LastBulletHitPosition = point;
            target.LastBulletHitSound = bolt.CollisionSound;
            target.LastBulletHitPart = part;
            Sound(target, bolt.CollisionSound, MiniGameSoundKind.Impact, point);
            if (!target.IsInvulnerable)
                Damage(target, -bolt.Damage);
            target.Run(MiniGameScript.OnHitBullet);
            return true;
        }
        return false;
    }

    // With the world tests on, the nearest area object the step crosses stops the bolt: the shooter's OnHitWorld.
    private void StrikeWorld(MiniBolt bolt, Vector3 from, Vector3 to)
    {
        if (BodySegmentTest is not { } test)
            return;
        GameObject? struck = null;
        float nearest = float.MaxValue;
        foreach (GameObject obj in World.Objects)
        {
            if (!obj.Destroyed && test(obj, from, to) is { } t && t < nearest)
                (struck, nearest) = (obj, t);
        }
        if (struck is null)
            return;
        Vector3 point = Vector3.Lerp(from, to, nearest);
        Vector3 normal = from != to ? Vector3.Normalize(from - to) : Vector3.UnitZ;
        bolt.State = MiniBoltState.Exploding;
        bolt.HitPoint = point;
        bolt.HitNormal = normal;
        bolt.HitObject = struck.Id;
        bolt.Model.World = MiniBolt.ExplosionFacing(normal, point);
        Sound(bolt.Owner, bolt.CollisionSound, MiniGameSoundKind.Impact, point);
        bolt.Owner.Run(MiniGameScript.OnHitWorld);
    }

    private static bool Hurts(int targetType, TrackFollower target) => (MiniGameKind)targetType switch
    {
        MiniGameKind.Player => target is MiniPlayer,
        MiniGameKind.Enemy => target is MiniEnemy,
        _ => true,
    };

    // A shot against the follower's hitbullet parts; a follower with none is a sphere of its radius.
    private bool Hit(TrackFollower target, Vector3 from, Vector3 to, out Vector3 point, out Vector3 normal, out string part)
    {
        point = normal = default;
        part = "";
        bool meshes = false;
        foreach (MiniModel model in target.Models)
        {
            if (model.Removed || model == CameraModel || HitMesh(model.Model) is not { } mesh)
                continue;
            meshes = true;
            if (mesh.Hit(from, to, model.World, out point, out normal))
            {
                part = BulletHitMesh.PartName;
                return true;
            }
        }
        Vector3 centre = target.Position;
        if (meshes || target.SphereRadius <= 0 || !MiniGameGeometry.SegmentNearOrigin(from - centre, to - centre, target.SphereRadius))
            return false;
        Vector3 d = to - from;
        point = from + d * Math.Clamp(Vector3.Dot(centre - from, d) / d.LengthSquared(), 0, 1);
        normal = point != centre ? Vector3.Normalize(point - centre) : Vector3.UnitZ;
        return true;
    }

    private BulletHitMesh? HitMesh(MdlModel model)
    {
        if (!_hitMeshes.TryGetValue(model, out BulletHitMesh? mesh))
            _hitMeshes[model] = mesh = BulletHitMesh.Build(model);
        return mesh;
    }

    private ModelSphere Sphere(MdlModel model)
    {
        if (!_spheres.TryGetValue(model, out ModelSphere sphere))
            _spheres[model] = sphere = ModelSphere.Of(model);
        return sphere;
    }

    // Where the view is drawn from: the camera model's camerahook, else the model itself.
    private Matrix4x4? CameraWorld()
    {
        if (CameraModel is not { } camera)
            return null;
        return camera.Model.FindNode("camerahook") is { } hook ? HookPose.RestWorld(hook) * camera.World : camera.World;
    }

    private void Sound(TrackFollower owner, string? resRef, MiniGameSoundKind kind, Vector3? at = null)
    {
        if (string.IsNullOrEmpty(resRef))
            return;
        SoundGroup group = owner is MiniEnemy ? SoundGroup.MiniGameEnemy
            : kind is MiniGameSoundKind.EngineStart or MiniGameSoundKind.EngineStop ? SoundGroup.LoopingPlayer
            : SoundGroup.SingleShotPositional;
        int volume = kind switch
        {
            MiniGameSoundKind.EngineStart or MiniGameSoundKind.EngineStop => owner.SoundVolume[0],
            MiniGameSoundKind.Death => owner.SoundVolume[1],
            _ => 127,
        };
        SoundRequested?.Invoke(new MiniGameSound(owner, resRef, kind, (int)group, volume, at ?? owner.Position));
    }
}
