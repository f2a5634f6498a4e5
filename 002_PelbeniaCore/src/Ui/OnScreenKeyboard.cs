namespace Pelbenia.Core.Ui;

/// <summary>
/// The keyboard that pops up beneath a text box when a controller types.  Four rows of
/// character keys above one row of function keys (shift, space, page and delete), and one
/// cursor, moved a key at a time.
///
/// What the keyboard offers and what it draws are kept apart:
///
/// <list type="bullet">
///   <item>Offered is a character the <i>box</i> would accept.  A character key the box
///         refuses is drawn but does not type.</item>
///   <item>Drawable is a character the <i>font</i> has.  A glyph the font cannot draw is
///         left off the keyboard altogether.</item>
/// </list>
///
/// <para>
/// Two pages, each with a shifted form:
/// <list type="bullet">
///   <item>Standard is digits, then QWERTYUIOP / ASDFGHJKL' / ZXCVBNM,.- and their shifted
///         counterparts.</item>
///   <item>International is accented letters and a few marks.</item>
/// </list>
/// </para>
/// </summary>
public sealed class OnScreenKeyboard
{
    /// <summary>The grid is ten units wide: one unit per character key.</summary>
    public const int Width = 10;

    /// <summary>The number of character rows.  The function row comes after them.</summary>
    public const int CharacterRows = 4;

    /// <summary>Every row, the function row included.</summary>
    public const int Rows = CharacterRows + 1;

    /// <summary>The grid's left edge, in units.</summary>
    public const float Left = 0f;

    /// <summary>The grid's full width, in units.  Equal to <see cref="Width"/>.</summary>
    public const float TotalWidth = Width;

    /// <summary>
    /// Every page's character rows, keyed by <see cref="OnScreenKeyboardPage"/> and whether
    /// shift is on.
    /// </summary>
    public static readonly IReadOnlyDictionary<(OnScreenKeyboardPage Page, bool Shifted), string[]> Layouts =
        new Dictionary<(OnScreenKeyboardPage, bool), string[]>
        {
            [(OnScreenKeyboardPage.Standard, false)] =
            [
                "1234567890",
                "qwertyuiop",
                "asdfghjkl'",
                "zxcvbnm,.-",
            ],
            [(OnScreenKeyboardPage.Standard, true)] =
            [
                "¢Ð€ƒ£¤§@()",
                "QWERTYUIOP",
                "ASDFGHJKL\"",
                "ZXCVBNM?!:",
            ],
            [(OnScreenKeyboardPage.International, false)] =
            [
                "àáâãäåæçèé",
                "êëìíîïñòóô",
                "õöøœšùúûü'",
                "ýÿžß-.,?!_",
            ],
            [(OnScreenKeyboardPage.International, true)] =
            [
                "ÀÁÂÃÄÅÆÇÈÉ",
                "ÊËÌÍÎÏÑÒÓÔ",
                "ÕÖØŒŠÙÚÛÜ\"",
                "ÝŸŽß-.,:@_",
            ],
        };

    /// <summary>
    /// Consulted on every press, so a box whose accepted set changes is reflected without
    /// rebuilding the keyboard.
    /// </summary>
    private readonly Func<char, bool> _offered;
    private readonly Dictionary<(OnScreenKeyboardPage, bool), OnScreenKeySlot[]> _keys = new();

    /// <summary>
    /// The column the cursor last settled on, in units.  Vertical moves read it and leave it alone,
    /// so going down through a wide key and back up returns to the starting column.
    /// </summary>
    private float _column;

    /// <param name="offered">What the box accepts.</param>
    /// <param name="random">Whether the screen has a Random key.</param>
    /// <param name="drawable">
    /// What the font has.  Defaults to everything, which is right for a font that does
    /// carry Latin-1, and only that font.
    /// </param>
    public OnScreenKeyboard(Func<char, bool> offered, bool random = false, Func<char, bool>? drawable = null)
    {
        _offered = offered;
        HasRandom = random;

        // Every page and shift state is laid out once here; switching page or shift only changes
        // which array is read.
        foreach ((var key, var rows) in Layouts)
        {
            // Function keys go first in every layout, so their slot indices are the same on all
            // four layouts.
            var slots = new List<OnScreenKeySlot>(FunctionKeys);

            for (var y = 0; y < CharacterRows; y++)
            {
                // What is drawn may be a subset of what is in the layout.
                var visible = drawable is null ? rows[y] : new string(rows[y].Where(drawable).ToArray());

                // Centred rather than left-packed, so a row that lost keys to the font
                // still sits in the middle of the grid.
                var x = (Width - visible.Length) / 2f;

                // A row the font emptied entirely adds no slots, and the cursor can never land on
                // that row.
                for (var i = 0; i < visible.Length; i++)
                {
                    // Character keys are one unit wide and one row tall.  A row of ten fills the
                    // grid from 0; a row of eight that lost two glyphs starts at (10 - 8) / 2 = 1.
                    slots.Add(new OnScreenKeySlot(new OnScreenKey(OnScreenKeyKind.Character, visible[i]), x + i, 1f, y, 1));
                }
            }

            // From here on a layout's slot positions never change.
            _keys[key] = slots.ToArray();
        }

        Reset();
    }

    /// <summary>Whether the screen offers a Random key.</summary>
    public bool HasRandom { get; }

    public OnScreenKeyboardPage Page { get; private set; }
    public OnScreenKeyboardPage OtherPage => Page == OnScreenKeyboardPage.Standard
        ? OnScreenKeyboardPage.International
        : OnScreenKeyboardPage.Standard;
    public bool Shifted { get; private set; }

    /// <summary>The keys of the current page and shift state, function keys first.</summary>
    public IReadOnlyList<OnScreenKeySlot> Keys => _keys[(Page, Shifted)];
    public int Cursor { get; private set; }
    public int Row { get; private set; }

    /// <summary>
    /// Back to the unshifted Standard page, with the cursor on the first key of the
    /// second row.
    /// </summary>
    public void Reset()
    {
        Page = OnScreenKeyboardPage.Standard;
        Shifted = false;
        Row = 1;
        // 0.5 is the centre of the first unit, so this is the leftmost key on the row, whether or
        // not the font trimmed it.
        Cursor = Nearest(1, 0.5f);
        _column = Keys[Cursor].Centre;
    }

    /// <summary>The highlighted key.</summary>
    public OnScreenKey Current => Keys[Cursor].Key;

    /// <summary>
    /// Whether pressing a key does anything.  A character key is offered when the box
    /// accepts its character; no key is never offered; every other key always is.
    /// </summary>
    public bool Offered(OnScreenKey key)
        => key.Kind switch
        {
            OnScreenKeyKind.Character => _offered(key.Character),
            OnScreenKeyKind.None => false,
            _ => true,
        };

    /// <summary>
    /// Two different walks.  Along, the cursor goes to the nearest key on the current row
    /// in that direction, wrapping round to the far end at an edge.  Across, it goes to
    /// the key on the next row, wrapping round top and bottom, that lies nearest the
    /// column the cursor last settled on.
    /// </summary>
    public void Move(int dx, int dy)
    {
        var keys = Keys;

        if (dx != 0)
        {
            // Along a row: the nearest key strictly beyond the cursor's left edge in the direction
            // of travel.
            var best = -1;
            var x = keys[Cursor].X;
            var estimate = 0f;
            var rightward = dx > 0;

            for (var i = 0; i < keys.Count; i++)
            {
                if (i == Cursor || !keys[i].Covers(Row))
                {
                    continue;
                }

                var k = keys[i].X;

                if (rightward ? k <= x : k >= x)
                {
                    continue;
                }

                // A key further from the cursor than the best so far is passed over.
                if (best >= 0 && (rightward ? k >= estimate : k <= estimate))
                {
                    continue;
                }

                (best, estimate) = (i, k);
            }

            // Nothing further that way: wrap round to the far end of the row.
            if (best < 0)
            {
                // Second pass, with no "beyond" test: rightward the minimum X wins, leftward the
                // maximum, which is the far end of the row.
                for (var i = 0; i < keys.Count; i++)
                {
                    if (i == Cursor || !keys[i].Covers(Row))
                    {
                        continue;
                    }

                    var k = keys[i].X;

                    if (best >= 0 && (rightward ? k >= estimate : k <= estimate))
                    {
                        continue;
                    }

                    (best, estimate) = (i, k);
                }
            }

            // The only key on the row: the cursor stays where it is.
            if (best < 0)
            {
                return;
            }

            Cursor = best;
            // A sideways step resets the held column to the key it arrived at.
            _column = keys[best].Centre;
            return;
        }

        if (dy == 0)
        {
            return;
        }

        // The held column, not the current key's position, picks the key on the new row.
        var slot = keys[Cursor];
        // Down steps past the key's full height, so a key spanning several rows is left from its
        // bottom edge.
        var target = dy > 0 ? slot.Y + slot.Height : slot.Y - 1;

        // The double modulo wraps in both directions: -1 becomes 4, the function row, and 5
        // becomes 0.
        Row = ((target % Rows) + Rows) % Rows;

        // A row the font emptied has no keys; keep stepping the same way.  The function row always
        // has keys, so this ends.
        while (!keys.Any(k => k.Covers(Row)))
        {
            Row = ((Row + Math.Sign(dy)) % Rows + Rows) % Rows;
        }

        Cursor = Nearest(Row, _column);
    }

    /// <summary>
    /// The key on a row whose span meets <paramref name="x"/>, or otherwise the one whose
    /// centre lies nearest it.
    /// </summary>
    private int Nearest(int row, float x)
    {
        var keys = Keys;
        // With no key on the row, index 0 is returned, which is the Shift slot.
        var best = 0;
        var distance = float.MaxValue;

        for (var i = 0; i < keys.Count; i++)
        {
            var slot = keys[i];

            if (!slot.Covers(row))
            {
                continue;
            }

            // Inside a key's span counts as distance 0, so a wide key such as Space wins over any
            // narrower neighbour whose centre happens to be nearer.  On a tie the earlier slot
            // wins.
            var d = x >= slot.X && x < slot.X + slot.Width ? 0f : MathF.Abs(slot.Centre - x);

            if (d < distance)
            {
                (best, distance) = (i, d);
            }
        }

        return best;
    }

    /// <summary>
    /// Puts the cursor on a slot the host has chosen.  Returns whether the index was in range.
    /// </summary>
    public bool Focus(int index)
    {
        if (index < 0 || index >= Keys.Count)
        {
            return false;
        }

        Cursor = index;

        var slot = Keys[index];

        // A key off the current row takes the row with it.
        if (!slot.Covers(Row))
        {
            // Set to the key's top row, so a key taller than one row puts the cursor on its first.
            Row = slot.Y;
        }

        _column = slot.Centre;

        return true;
    }

    /// <summary>The slot carrying this very key on the current page, or <c>-1</c>.</summary>
    public int Find(OnScreenKey key)
    {
        var keys = Keys;

        for (var i = 0; i < keys.Count; i++)
        {
            // Matched by value, so a function key is found by kind with a default character.
            if (keys[i].Key == key)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>The slot of the function key of this kind, or <c>-1</c>.</summary>
    public int Find(OnScreenKeyKind kind) => Find(new OnScreenKey(kind, default));

    /// <summary>Turns shift on or off.</summary>
    public void ToggleShift() => Relayout(() => Shifted = !Shifted);

    /// <summary>Turns to the other page.</summary>
    public void SwitchPage() => Relayout(() => Page = OtherPage);

    /// <summary>
    /// Every key changes value at once, so a cursor on a character key moves to the key
    /// nearest its old position on the new layout.
    /// </summary>
    private void Relayout(Action change)
    {
        // Only a character key changes under the cursor; a function key keeps its slot index,
        // since those come first in every layout.
        var standOn = Current.Kind == OnScreenKeyKind.Character;
        // Read before the change, while Keys still returns the old layout.
        var x = Keys[Cursor].Centre;

        change();

        if (standOn)
        {
            Cursor = Nearest(Row, x);
        }
    }

    /// <summary>
    /// The key under the cursor, if it is <see cref="Offered"/>; otherwise no key.
    /// </summary>
    public OnScreenKey Press() => Offered(Current) ? Current : default;

    public static string PageName(OnScreenKeyboardPage page) => page == OnScreenKeyboardPage.International ? "International" : "Standard";

    /// <summary>
    /// The text a key shows.
    /// </summary>
    public string Label(OnScreenKey key)
        => key.Kind switch
        {
            OnScreenKeyKind.Character => key.Character.ToString(),
            OnScreenKeyKind.Shift => "shift",
            OnScreenKeyKind.Page => OtherPage == OnScreenKeyboardPage.International ? "àé" : "abc",
            OnScreenKeyKind.Space => "Space",
            OnScreenKeyKind.Delete => "Delete",
            _ => "",
        };

    /// <summary>
    /// Function row widths: 1.75 + 5.25 + 1.5 + 1.5 = 10, the grid's full width.  Every one sits on
    /// row 4 only.
    /// </summary>
    private static readonly OnScreenKeySlot[] FunctionKeys =
    [
        new(new OnScreenKey(OnScreenKeyKind.Shift, default),    0.0f,  1.75f, 4, 1),
        new(new OnScreenKey(OnScreenKeyKind.Space, default),    1.75f, 5.25f, 4, 1),
        new(new OnScreenKey(OnScreenKeyKind.Page, default),     7.0f,  1.50f, 4, 1),
        new(new OnScreenKey(OnScreenKeyKind.Delete, default),   8.5f,  1.50f, 4, 1),
    ];
}
