using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The difficulty a campaign is played at, read from and restored to a save.
///
/// Difficulty lives in the option store, so loading a save restores it there.
/// </summary>
public static class SaveDifficulty
{
    /// <summary>The save field that holds the difficulty.</summary>
    public const string Label = "BRDIFFICULTY";

    /// <summary>
    /// `null` where the save names none.
    /// </summary>
    public static int? Read(GffStruct info)
        => info.Contains(Label) ? info.GetInt(Label) : null;

    /// <summary>
    /// Only the low byte is kept; for example, 258 becomes 2.
    /// </summary>
    public static byte Of(GameOptions options) => (byte)(options.Game.Difficulty & 0xff);

    /// <remarks>
    /// Written through <see cref="GameOptions.WriteNow"/> so it lands in this session and the
    /// next one alike.
    /// </remarks>
    /// <returns>
    /// The value that was replaced and the one restored, where restoring actually changed
    /// anything; otherwise null.
    /// </returns>
    public static (int Was, int Now)? Restore(GameOptions options, GffStruct info)
    {
        if (Read(info) is not { } level)
        {
            return null;
        }
        int was = options.Game.Difficulty;
        // An unchanged level writes nothing and returns null, so nothing is reported to the
        // player.
        if (was == level)
        {
            return null;
        }
        options.WriteNow(OptionsSchema.DifficultyLevel, level);
        // Reads the value back after the write rather than returning level, so it reports what the
        // store actually holds.
        return (was, options.Game.Difficulty);
    }

    /// <remarks>
    /// The string reference in the difficulty table's `name` column, null where the row or a
    /// positive reference is missing.
    /// </remarks>
    public static int? NameStrRef(GameData data, int difficulty)
    {
        TwoDATable? table = data.TryGet2DA("difficultyopt");
        if (table is null || difficulty < 0 || difficulty >= table.RowCount)
        {
            return null;
        }
        int? strref = table.GetInt(difficulty, "name");
        // Zero and negative references count as missing.
        return strref is > 0 ? strref : null;
    }
}
