namespace Pelbenia.Core.World;

/// <summary>
/// The auto-pause triggers turned on or off while playing (the console, the game's own switches):
/// they outlive a reload of the options, which applies them again on top.
/// </summary>
public sealed class AutoPauseOverrides
{
    private readonly Dictionary<AutoPauseTrigger, bool> _set = new();

    public void Set(AutoPauseTrigger trigger, bool enabled) => _set[trigger] = enabled;

    /// <summary>Sets every trigger on or off.</summary>
    public void SetAll(bool enabled)
    {
        foreach (var trigger in Enum.GetValues<AutoPauseTrigger>())
            Set(trigger, enabled);
    }

    /// <summary>Applies every override to freshly loaded options.</summary>
    public void ApplyTo(AutoPauseOptions options)
    {
        foreach (var (trigger, enabled) in _set)
            options.SetEnabled(trigger, enabled);
    }
}
