using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The MovementSpeed rule hook: the creature's walk, run and stealth-walk
/// speeds under the module's scripts, cached per kind.</summary>
public static class ModMovementSpeed
{
    public const int Walk = 0;
    public const int Run = 1;
    public const int StealthWalk = 2;

    /// <summary>The highest speed the hook may yield.</summary>
    public const float MaxSpeed = 20f;

    /// <summary>How long a cached hook result stays valid, in seconds.</summary>
    public const double RefreshSeconds = 1;

    public static readonly HookEnum Kinds = new("movement-speed-kinds", "MovementSpeed kinds",
        [(Walk, "walk"), (Run, "run"), (StealthWalk, "stealth walk")], true);

    public static float Apply(CreatureObject creature, int kind, float speed)
    {
        var world = creature.World;
        if (world is null || !world.RuleHooked("MovementSpeed"))
        {
            return speed;
        }

        // The cache is created on first use and edited in place through the ref, so the write
        // below lands in the creature's array; kind must be 0 to 2.
        ref var cache = ref (creature.MovementSpeedCache ??= new()).Entries[kind];
        // A cached value holds only while the input speed, movement stamp and patcher are
        // unchanged and under a second has passed; the absolute difference also drops it if world
        // time goes backwards.
        if (cache.Valid && cache.Speed == speed && cache.Stamp == creature.MovementStamp
                && cache.Patcher == world.Data.Resources.Patcher
                && Math.Abs(world.Time - cache.Time) < RefreshSeconds)
        {
            return cache.Value;
        }

        var value = world.RunRuleHook("MovementSpeed",
            new RuleInputs().Object("creature", creature.Id).Int("kind", kind).Float("speed", speed), speed);
        // A NaN from the hook falls back to the engine speed rather than reaching the clamps.
        if (float.IsNaN(value))
        {
            value = speed;
        }

        // Capped at 20, then the run never drops below 1 while walk kinds snap to 0 at or under
        // 0.1; for example a hook run of 0.4 yields 1 and a walk of 0.08 yields 0.
        value = Math.Min(value, MaxSpeed);
        value = kind == Run
                ? MathF.Max(1f, value)
                : value <= 0.1f ? 0f : value;
        cache = new()
        {
            Valid = true,
            Speed = speed,
            Stamp = creature.MovementStamp,
            Patcher = world.Data.Resources.Patcher,
            Time = world.Time,
            Value = value,
        };
        return value;
    }

    /// <summary>The ratio of the effective to the engine speed for the current gait
    /// (walk while stealthed, run otherwise); 1 when the hook is not in use.</summary>
    public static float KeyboardScale(CreatureObject creature)
    {
        var world = creature.World;
        if (world is null || !world.RuleHooked("MovementSpeed"))
        {
            return 1f;
        }

        var engine = creature.StealthMovement ? creature.EngineWalkSpeed : creature.EngineRunSpeed;
        var effective = creature.StealthMovement ? creature.EffectiveWalkSpeed : creature.EffectiveRunSpeed;
        // A zero engine speed yields 1 instead of dividing by zero.
        return engine > 0f ? effective / engine : 1f;
    }
}

/// <summary>One kind's cached outcome: the speed the creature moves at, the value
/// the hook returned, and the keys that locked it in.</summary>
public sealed class MovementSpeedCache
{
    internal readonly Entry[] Entries = new Entry[3];

    internal struct Entry
    {
        public bool Valid;
        public float Speed, Value;
        public int Stamp;
        public object? Patcher;
        public double Time;
    }
}
