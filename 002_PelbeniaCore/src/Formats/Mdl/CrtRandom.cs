namespace Pelbenia.Core.Formats.Mdl;

/** The C runtime's rand(), which has to be bit for bit to draw the same sequence. */
public sealed class CrtRandom {
    private uint _state;
    public CrtRandom(uint seed = 1) => _state = seed;
    public int Next() {
        // The constants and the 15 bits taken from bit 16 must stay as written; a uint wraps the
        // same way as the C runtime.
        _state = _state * 214013 + 2531011;
        return (int)((_state >> 16) & 0x7FFF);
    }
}
