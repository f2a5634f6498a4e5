/*
 * Script event slots for a minigame, numbered in declared order from OnCreate 0 to OnHitWorld 12.
 */
namespace Pelbenia.Core.Game
{
    public enum MiniGameScript
    {
        OnCreate,
        OnHitBullet,
        OnHitFollower,
        OnAnimEvent,
        OnHeartbeat,
        OnDamage,
        OnDeath,
        OnFire,
        OnHitObstacle,
        OnTrackLoop,
        OnAccelerate,
        OnBrake,
        OnHitWorld
    }
}
