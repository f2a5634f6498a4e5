namespace Pelbenia.Core.Game;

/// <summary>
/// The per-movie "already shown" flags.
/// </summary>
public sealed class MoviesShownSettings(GameOptions o)
{
    /// <summary>
    /// The count is fixed at 11 and must match the length of OptionsSchema.MoviesShown.
    /// </summary>
    public int Count => 11;

    public byte this[int index]
    {
        // The stored int is cast to byte, so values above 255 wrap.
        get => (byte)o.GetInt(OptionsSchema.MoviesShown[index]);
        set => o.Set(OptionsSchema.MoviesShown[index], value);
    }
}
