using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Formats.Dialog;

/// <summary>
/// The two tables K2's dialog puts between an unvoiced actor line and no voice at all.
/// </summary>
/// <remarks>
/// alienvo is laid out race row by emotion column, the column named by the LABEL of the emotion table's
/// row, and each cell is the voice file for that race feeling that way.
/// </remarks>
public sealed class AlienVoiceTables
{
    private readonly TwoDATable alienVo;

    private readonly TwoDATable emotion;

    public AlienVoiceTables(TwoDATable alienVo, TwoDATable emotion)
    {
        this.alienVo = alienVo;
        this.emotion = emotion;
    }

    /// <summary>
    /// Null when either table is absent, which disables alien voices entirely.
    /// </summary>
    public static AlienVoiceTables? Load(GameData data)
    {
        return data.TryGet2DA("alienvo") is { } alien && data.TryGet2DA("emotion") is { } emoter
            ? new AlienVoiceTables(alien, emoter)
            : null;
    }

    /// <summary>The cell for this race feeling this emotion, null when either read is off the end or the label names no column.</summary>
    public string? Cell(int race, int emotionRow)
    {
        // The unsigned casts reject negative rows in the same comparison, so a negative race or
        // emotion returns null.
        if ((uint)emotionRow >= (uint)emotion.RowCount || (uint)race >= (uint)alienVo.RowCount)
        {
            return null;
        }

        // The emotion row names the alienvo column through its LABEL; a null label means no voice.
        string? name = emotion.GetString(emotionRow, "LABEL");
        if (name is null)
        {
            return null;
        }

        // A label that matches no alienvo column yields null rather than an error.
        int column = alienVo.ColumnIndex(name);
        return column >= 0 ? alienVo.GetString(race, column) : null;
    }
}
