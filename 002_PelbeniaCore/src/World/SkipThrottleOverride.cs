namespace Pelbenia.Core.World;

/// <summary>
/// A host override of the render skip's throttle condition: <c>null</c> follows the default,
/// <c>true</c> always skips, <c>false</c> never skips.
/// </summary>
public sealed class SkipThrottleOverride
{
    /// <summary>
    /// <c>null</c> defers to the default; non-null pins the condition on or off.
    /// </summary>
    public bool? Enabled { get; set; }
}
