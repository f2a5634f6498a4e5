namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>Whether a clip plays on the spot: its animations.2da row's <c>stationary</c> column,
    /// read once per clip name.</summary>
    internal bool IsStationaryClip(string clip)
    {
        if (!_stationaryClips.TryGetValue(clip, out bool stationary))
            _stationaryClips[clip] = stationary = CombatRules.AnimationRow(this, clip) is int row
                && Data.Get2DA("animations").GetInt(row, "stationary") == 1;
        return stationary;
    }
}
