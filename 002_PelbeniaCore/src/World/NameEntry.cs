using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.World;

/// <summary>
/// The name box of character creation: the text typed so far, a letter at a time, or a random
/// name of the character's gender (<see cref="RandomNames"/>).
/// </summary>
public sealed class NameEntry
{
    /// <summary>The box's visible cells; a longer name is refused a letter at a time.</summary>
    public const int MaxLength = 18;

    private readonly GameData _data;
    private readonly int _gender;
    private readonly Random _random;

    public NameEntry(GameData data, int gender, Random random, string text)
    {
        _data = data;
        _gender = gender;
        _random = random;
        Text = text;
    }

    public string Text { get; private set; }

    /// <summary>Whether <c>_</c> may be typed; the box refuses it otherwise.</summary>
    public bool AllowUnderscore { get; set; }

    /// <summary>
    /// The edit filter: a printable character, the underscore only where allowed, and only what
    /// the code page the name is saved in can hold (no page: no such check).
    /// </summary>
    public static bool Accepts(int c, bool underscore = false, TextCodePage? savedIn = null) =>
        c >= 32 && c != 127 && (underscore || c != '_') && (savedIn == null || savedIn.Holds(c));

    /// <summary>Adds one character at the end; false when it is refused or the box is full.</summary>
    public bool Type(int c)
    {
        if (Text.Length >= MaxLength || !Accepts(c, AllowUnderscore, _data.TextPage))
            return false;
        Text += (char)c;
        return true;
    }

    /// <summary>Takes back the last character; false when the box was already empty.</summary>
    public bool Erase()
    {
        if (Text.Length == 0)
            return false;
        Text = Text[..^1];
        return true;
    }

    /// <summary>Replaces the text with a random full name.</summary>
    public void Generate() => Text = RandomNames.FullName(_data, _gender, _random);
}
