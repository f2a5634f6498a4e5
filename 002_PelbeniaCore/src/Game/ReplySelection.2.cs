using System;
using Pelbenia.Core.Input;

namespace Pelbenia.Core.Game;

/// <summary>The selected dialogue reply and the number keys that pick one.</summary>
public sealed class ReplySelection
{
    public int Count { get; private set; }
    public int Selected { get; private set; } = -1;

    /// <summary>Starts over with the given number of replies, the first one selected.</summary>
    public void Reset(int count)
    {
        // A negative count is treated as zero, leaving nothing selected at -1.
        Count = Math.Max(0, count);
        Selected = Count > 0 ? 0 : -1;
    }

    public void Clear() => Reset(0);

    /// <summary>Selects a reply; false when the index is out of range or already selected.</summary>
    public bool Select(int index)
    {
        // Reselecting the current reply returns false, so callers can skip redraws on no change.
        if (index < 0 || index >= Count || index == Selected) return false;
        Selected = index;
        return true;
    }

    /// <summary>Moves the selection by <paramref name="delta"/>, stopping at either end.</summary>
    public bool Move(int delta)
    {
        // With no replies, Math.Clamp would get an upper bound of -1 below its lower bound and
        // throw, so this returns first.
        if (Count == 0) return false;
        return Select(Math.Clamp(Selected + delta, 0, Count - 1));
    }

    /// <summary>The reply a number key 1..9 picks, or -1 when there is none.</summary>
    public int NumberKey(int number)
    {
        // Key 3 with only two replies gives -1; key n maps to index n - 1.
        if (number < 1 || number > 9 || number - 1 >= Count) return -1;
        return number - 1;
    }

    /// <summary>The reply's row text, numbered 1..9 and dashed after that.</summary>
    public static string RowText(int index, string text) =>
        (index < 9 ? $"{index + 1}. " : "-. ") + text;

    /// <summary>
    /// Unnumbered rows keep their text bare, without the dash used past the ninth.
    /// </summary>
    public static string RowText(int index, string text, bool numbered) =>
        numbered ? RowText(index, text) : text;

    /// <summary>Whether the rows carry their numbers: always, or on keyboard only while no pad is in use.</summary>
    public static bool ShowsNumbers(ReplyNumbersMode setting, InputModeKind mode) => setting switch
    {
        ReplyNumbersMode.OnKeyboard => mode != InputModeKind.Pad,
        ReplyNumbersMode.Always => true,
        _ => false,
    };
}
