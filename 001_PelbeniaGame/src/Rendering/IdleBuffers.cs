namespace Pelbenia.Game.Rendering;

/// <summary>The policy for the rendering-thread buffers that only exist while something in them changes.</summary>
public static class IdleBuffers
{
    /// <summary>Seconds a terrain, weight or sparse buffer may go uninstalled before its memory is returned.</summary>
    public const double ReleaseAfterSeconds = 10;

    /// <summary>The instance buffer's placeholder size while it is idle.</summary>
    public static readonly Godot.Vector2I IdleSize = new(1, 1);

    /// <summary>The monotonic clock both release elapsed times compare.</summary>
    public static long Now => System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary><paramref name="since"/> was never stamped, or passed <see cref="ReleaseAfterSeconds"/> ago.</summary>
    public static bool Expired(long since) =>
        since == 0 || System.Diagnostics.Stopwatch.GetElapsedTime(since).TotalSeconds >= ReleaseAfterSeconds;
}
