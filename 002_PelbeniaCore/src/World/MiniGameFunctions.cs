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
        return r;
    }
}
