using System.Numerics;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.World;

/// <summary>
/// The mini-game script functions: they read and drive the area's <see cref="MiniGameWorld"/> and its objects. A
/// mini-game object's script runs with the object's id as OBJECT_SELF, so the last-event and last-hit reads are the
/// caller's. Outside a mini-game, or for an id that is none of its objects, a read gives 0, "" or OBJECT_INVALID and
/// an order does nothing. A function with no member to carry its work has no handler here: a script that calls one is
/// answered by the registry's fallback and counted in its MissingCalls.
/// </summary>
public static class MiniGameFunctions
{
    private const uint Invalid = 0x7F000000u;

    public static EngineFunctionRegistry RegisterMiniGame(this EngineFunctionRegistry r, GameWorld w)
    {
        MiniGameObject? Self(EngineCall c) => w.MiniGame?.Get(c.Caller);
        MiniGameObject? ObjectArg(EngineCall c, int parameter) => w.MiniGame?.Get(c.GetObject(parameter));
        TrackFollower? FollowerArg(EngineCall c, int parameter) => ObjectArg(c, parameter) as TrackFollower;
        MiniPlayer? Player() => w.MiniGame?.Player;
        TrackFollower? SelfFollower(EngineCall c) => Self(c) as TrackFollower;
        EngineResult SetFollower(EngineCall c, Action<TrackFollower> set) { if (FollowerArg(c, 0) is { } f) set(f); return EngineResult.Void; }
        EngineResult SetPlayer(Action<MiniPlayer> set) { if (Player() is { } p) set(p); return EngineResult.Void; }
        // A follower's engine sound (0) or death sound (1), as argument 1.
        int? SoundArg(EngineCall c) => FollowerArg(c, 0) != null && (uint)c.GetInt(1) < 2 ? c.GetInt(1) : null;

        // ---- the game's objects ----

        r.Register("SWMG_GetPlayer", _ => EngineResult.OfObject(Player()?.Id ?? Invalid));
        r.Register("SWMG_GetEnemyCount", _ => EngineResult.Of(w.MiniGame?.Enemies.Count ?? 0));
        r.Register("SWMG_GetEnemy", c => EngineResult.OfObject(
            w.MiniGame is { } game && (uint)c.GetInt(0) < (uint)game.Enemies.Count ? game.Enemies[c.GetInt(0)].Id : Invalid));
        r.Register("SWMG_GetObstacleCount", _ => EngineResult.Of(w.MiniGame?.Obstacles.Count ?? 0));
        r.Register("SWMG_GetObstacle", c => EngineResult.OfObject(
            w.MiniGame is { } game && (uint)c.GetInt(0) < (uint)game.Obstacles.Count ? game.Obstacles[c.GetInt(0)].Id : Invalid));
        r.Register("SWMG_GetPosition", c => EngineResult.Of(ObjectArg(c, 0) switch
        {
            TrackFollower follower => follower.Position,
            MiniObstacle obstacle => obstacle.Model.Position,
            _ => Vector3.Zero,
        }));

        // Looping is the default; one that does not loop plays once. A queued clip waits under the one playing, an
        // overlay plays over it.
        r.Register("SWMG_PlayAnimation", c =>
        {
            ClipFlags flags = (c.GetInt(2) == 0 ? ClipFlags.FireAndForget : ClipFlags.None)
                | (c.GetInt(3) != 0 ? ClipFlags.Queue : ClipFlags.None)
                | (c.GetInt(4) != 0 ? ClipFlags.Overlay : ClipFlags.None);
            ObjectArg(c, 0)?.PlayAnimation(c.GetString(1), 1f, flags);
            return EngineResult.Void;
        });

        // ---- what the event and the last hit were, on OBJECT_SELF ----

        r.Register("SWMG_GetLastEvent", c => EngineResult.Of(Self(c)?.LastEvent ?? ""));
        r.Register("SWMG_GetLastEventModelName", c => EngineResult.Of(Self(c)?.LastEventModel ?? ""));
        r.Register("SWMG_GetLastFollowerHit", c => EngineResult.OfObject(Self(c)?.LastFollowerHit ?? Invalid));
        r.Register("SWMG_GetLastBulletHitDamage", c => EngineResult.Of(Self(c)?.LastBulletHitDamage ?? 0));
        r.Register("SWMG_GetLastBulletHitTarget", c => EngineResult.Of(Self(c)?.LastBulletHitTarget ?? 0));
        r.Register("SWMG_GetLastBulletHitShooter", c => EngineResult.OfObject(Self(c)?.LastBulletHitShooter ?? Invalid));
        r.Register("SWMG_GetLastBulletHitPart", c => EngineResult.Of(Self(c)?.LastBulletHitPart ?? ""));
        r.Register("SWMG_GetLastHPChange", c => EngineResult.Of(SelfFollower(c)?.LastHpChange ?? 0));
        r.Register("SWMG_GetLastObstacleHit", c => EngineResult.OfObject(SelfFollower(c)?.LastObstacleHit ?? Invalid));
        r.Register("SWMG_GetLastBulletFiredDamage", c => EngineResult.Of(SelfFollower(c)?.LastBulletFiredDamage ?? 0));
        r.Register("SWMG_GetLastBulletFiredTarget", c => EngineResult.Of(SelfFollower(c)?.LastBulletFiredTarget ?? 0));

        // ---- followers: speed, hit points, invulnerability ----

        r.Register("SWMG_GetSpeed", c => EngineResult.Of(FollowerArg(c, 0)?.Speed ?? 0f));
        r.Register("SWMG_SetSpeed", c =>
        {
            FollowerArg(c, 0)?.SetSpeed(c.GetFloat(1));
            return EngineResult.Void;
        });
        r.Register("SWMG_GetHitPoints", c => EngineResult.Of(FollowerArg(c, 0)?.HitPoints ?? 0));
        r.Register("SWMG_SetHitPoints", c =>
        {
            if (FollowerArg(c, 0) is { } follower)
                follower.HitPoints = c.GetInt(1);
            return EngineResult.Void;
        });
        // A change through the follower's OnDamage, and its OnDeath where it leaves it at zero or below.
        r.Register("SWMG_AdjustFollowerHitPoints", c =>
        {
            if (FollowerArg(c, 0) is { } follower)
                w.MiniGame!.Damage(follower, c.GetInt(1));
            return EngineResult.Void;
        });
        r.Register("SWMG_GetNumLoops", c => EngineResult.Of(FollowerArg(c, 0)?.NumLoops ?? 0));
        r.Register("SWMG_SetNumLoops", c => SetFollower(c, f => f.NumLoops = c.GetInt(1)));
        r.Register("SWMG_GetSphereRadius", c => EngineResult.Of(FollowerArg(c, 0)?.SphereRadius ?? 0f));
        r.Register("SWMG_SetSphereRadius", c => SetFollower(c, f => f.SphereRadius = c.GetFloat(1)));
        r.Register("SWMG_GetSoundFrequency", c => EngineResult.Of(SoundArg(c) is int i ? FollowerArg(c, 0)!.SoundFrequency[i] : 0));
        r.Register("SWMG_SetSoundFrequency", c => SetFollower(c, f => { if (SoundArg(c) is int i) f.SoundFrequency[i] = c.GetInt(2); }));
        r.Register("SWMG_GetSoundFrequencyIsRandom", c => ScriptArgs.Bool(SoundArg(c) is int i && FollowerArg(c, 0)!.SoundFrequencyRandom[i]));
        r.Register("SWMG_SetSoundFrequencyIsRandom", c => SetFollower(c, f => { if (SoundArg(c) is int i) f.SoundFrequencyRandom[i] = c.GetInt(2) != 0; }));
        r.Register("SWMG_GetSoundVolume", c => EngineResult.Of(SoundArg(c) is int i ? FollowerArg(c, 0)!.SoundVolume[i] : 0));
        r.Register("SWMG_SetSoundVolume", c => SetFollower(c, f => { if (SoundArg(c) is int i) f.SoundVolume[i] = c.GetInt(2); }));
        r.Register("SWMG_GetIsInvulnerable", c => ScriptArgs.Bool(FollowerArg(c, 0) is { IsInvulnerable: true }));
        // The spell a bump starts: the follower's invulnerability period.
        r.Register("SWMG_StartInvulnerability", c =>
        {
            if (FollowerArg(c, 0) is { } follower)
                follower.InvulnerabilityTimer = follower.InvincePeriod;
            return EngineResult.Void;
        });

        // ---- the player ----

        r.Register("SWMG_GetPlayerMaxSpeed", _ => EngineResult.Of(Player()?.MaxSpeed ?? 0f));
        r.Register("SWMG_SetPlayerMaxSpeed", c =>
        {
            if (Player() is { } player)
                player.MaxSpeed = c.GetFloat(0);
            return EngineResult.Void;
        });
        r.Register("SWMG_GetPlayerMinSpeed", _ => EngineResult.Of(Player()?.MinSpeed ?? 0f));
        r.Register("SWMG_SetPlayerMinSpeed", c => SetPlayer(p => p.MinSpeed = c.GetFloat(0)));
        r.Register("SWMG_GetPlayerTunnelPos", _ => EngineResult.Of(Player()?.TunnelPos ?? Vector3.Zero));
        r.Register("SWMG_SetPlayerTunnelPos", c => SetPlayer(p => p.TunnelPos = c.GetVector(0)));
        r.Register("SWMG_GetPlayerTunnelNeg", _ => EngineResult.Of(Player()?.TunnelNeg ?? Vector3.Zero));
        r.Register("SWMG_SetPlayerTunnelNeg", c => SetPlayer(p => p.TunnelNeg = c.GetVector(0)));
        r.Register("SWMG_GetPlayerTunnelInfinite", _ => EngineResult.Of(Player()?.TunnelInfinite ?? Vector3.Zero));
        r.Register("SWMG_SetPlayerTunnelInfinite", c => SetPlayer(p => p.TunnelInfinite = c.GetVector(0)));
        r.Register("SWMG_SetJumpSpeed", c => SetPlayer(p => p.JumpSpeed = c.GetFloat(0)));
        return r;
    }
}
