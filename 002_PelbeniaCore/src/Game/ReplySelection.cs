using Pelbenia.Core.Input;

namespace Pelbenia.Core.Game;

/// <summary>
/// The dialog-reply selection's bookkeeping: the pointer, the wheel, and the number keys drive it.
/// </summary>
public sealed class ReplySelection
{
    /// <summary>The selected index, or -1 before the first listing or on a dialog with no replies.</summary>
    public int Selected { get; private set; } = -1;

    /// <summary>The listing's row count.</summary>
    public int Count { get; private set; }

    /// <summary>A new reading: a new listing, back at the first row.</summary>
    public void Reset(int count)
    {
        // A negative count is treated as an empty listing.
        Count = Math.Max(0, count);
        // An empty listing leaves -1, which Select never accepts as a target.
        Selected = Count > 0 ? 0 : -1;
    }

    /// <summary>No reading: no rows to select.</summary>
    public void Clear() => Reset(0);

    /// <summary>
    /// Select a row, returning whether the selection moved. Out-of-range rows are ignored.
    /// </summary>
    public bool Select(int index)
    {
        // With Count 0 every index is refused. Re-selecting the current row also returns false, so
        // callers see no move.
        if (index < 0 || index >= Count || index == Selected)
        {
            return false;
        }

        Selected = index;
        return true;
    }

    /// <summary>Move by one row, clamping at the ends.</summary>
    public bool Move(int delta) => Count != 0 && Select(Math.Clamp(Selected + delta, 0, Count - 1));

    /// <summary>
    /// The number key's row, or -1: keys 1 to 9 pick the rows of those ordinals while the
    /// listing has them.
    /// </summary>
    public int NumberKey(int number) => number is >= 1 and <= 9 && number - 1 < Count ? number - 1 : -1;

    /// <summary>A reply row's line: its ordinal's number, or a dash past the ninth.</summary>
    public static string RowText(int index, string text)
        => $"{(index < 9 ? $"{index + 1}. " : "-. ")}{text}";

    /// <summary>A reply row's line, numbered only when <paramref name="numbered"/>.</summary>
    public static string RowText(int index, string text, bool numbered)
        => numbered ? RowText(index, text) : text;

    /// <summary>
    /// Whether the rows carry their numbers at all: always, on the keyboard outside pad mode, or never.
    /// </summary>
    public static bool ShowsNumbers(ReplyNumbersMode setting, InputModeKind mode) => setting switch
    {
        ReplyNumbersMode.OnKeyboard => mode != InputModeKind.Pad,
        ReplyNumbersMode.Always => true,
        _ => false,
    };

    /// <summary>The digit actions, row order.</summary>
    public static readonly string[] NumberKeyActions =
        ["Dialog1", "Dialog2", "Dialog3", "Dialog4", "Dialog5", "Dialog6", "Dialog7", "Dialog8", "Dialog9"];
}
