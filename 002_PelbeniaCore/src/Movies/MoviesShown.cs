using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Movies;

/// <summary>
/// The shown flags: 88 bits, bit i of byte i&gt;&gt;3, row i's MovieName
/// being the .bik file's path or name.
/// </summary>
public sealed class MoviesShown
{
    /// <summary>
    /// 11 bytes hold the 88 row flags, eight per byte.
    /// </summary>
    public const int ByteCount = 11;

    /// <summary>Only the first 88 rows carry a shown flag; later rows show only
    /// through alwaysshow.</summary>
    public const int Rows = 88;
    private readonly byte[] _bits = new byte[ByteCount];
    private readonly Pelbenia.Core.Formats.TwoDA.TwoDATable? _movies;

    public MoviesShown(Pelbenia.Core.Formats.TwoDA.TwoDATable? movies) =>
        _movies = movies;

    /// <summary>The MOVIES.2da the flags index.</summary>
    public Pelbenia.Core.Formats.TwoDA.TwoDATable? Table => _movies;

    /// <summary>
    /// Copies exactly ByteCount bytes; the options array must hold at least that many.
    /// </summary>
    public static MoviesShown Load(GameOptions options, Pelbenia.Core.Formats.TwoDA.TwoDATable? movies)
    {
        MoviesShown shown = new(movies);
        for (int i = 0; i < ByteCount; i++)
            shown._bits[i] = options.MoviesShown[i];
        return shown;
    }

    public void WriteTo(GameOptions options)
    {
        for (int i = 0; i < ByteCount; i++)
            options.MoviesShown[i] = _bits[i];
    }

    public byte this[int index] => _bits[index];

    /// <summary>Looks the name up as given, then with path and extension stripped.</summary>
    public int RowOf(string pathOrName)
    {
        if (_movies is null)
            return -1;
        int row = _movies.FindRow(pathOrName);
        if (row >= 0)
            return row;

        string name = pathOrName;
        // Both separators are handled so Windows and forward-slash paths resolve alike.
        int slash = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/'));
        if (slash >= 0)
            name = name[(slash + 1)..];
        int dot = name.LastIndexOf('.');
        if (dot >= 0)
            name = name[..dot];
        return _movies.FindRow(name);
    }

    /// <summary>
    /// Rows outside 0..87, including the -1 of a failed lookup, read as not shown.
    /// </summary>
    public bool IsShown(int row) =>
        row >= 0 && row < Rows && (_bits[row >> 3] & (1 << (row & 7))) != 0;

    public bool IsShown(string movie) =>
        IsShown(RowOf(movie));

    public void Clear() =>
        Array.Clear(_bits);

    /// <summary>Raised when a movie is flagged as shown.</summary>
    public event Action? Flagged;

    /// <summary>
    /// Unknown names and rows past 88 are ignored, and Flagged is not raised for them.
    /// </summary>
    public void Flag(string pathOrName)
    {
        int row = RowOf(pathOrName);
        if (row < 0 || row >= Rows)
            return;
        _bits[row >> 3] |= (byte)(1 << (row & 7));
        // Raised even when the bit was already set.
        Flagged?.Invoke();
    }
}
