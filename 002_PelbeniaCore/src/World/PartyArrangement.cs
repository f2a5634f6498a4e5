using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>
/// Where a party puts its screens: which slots are shown and how the arrow keys reach
/// one from another - a plain grid, or TSL's ring of placements.
/// </summary>
public sealed class PartyArrangement
{
    /// <summary>The slots a ring arrangement holds.</summary>
    public const int RingSlots = 12;

    private readonly int[]? _shown;

    public int SlotCount { get; }
    public int Columns { get; }

    private PartyArrangement(int slots, int columns, int[]? shown)
    {
        SlotCount = slots;
        Columns = columns;
        _shown = shown;
    }

    /// <summary>The size of every ring place.</summary>
    public const float RingPlaceSize = 80f;

    /// <summary>The ring's ten screen placements.</summary>
    public static readonly FocusRect[] RingPlaces =
    [
        new(118, 135, RingPlaceSize, RingPlaceSize),
        new(201, 135, RingPlaceSize, RingPlaceSize),
        new(284, 135, RingPlaceSize, RingPlaceSize),
        new( 78, 218, RingPlaceSize, RingPlaceSize),
        new(325, 218, RingPlaceSize, RingPlaceSize),
        new( 78, 301, RingPlaceSize, RingPlaceSize),
        new(325, 301, RingPlaceSize, RingPlaceSize),
        new(118, 384, RingPlaceSize, RingPlaceSize),
        new(201, 384, RingPlaceSize, RingPlaceSize),
        new(284, 384, RingPlaceSize, RingPlaceSize),
    ];

    /// <summary>A plain grid over <paramref name="slots"/> panels.</summary>
    public static PartyArrangement Grid(int slots) => new(slots, ColumnsFor(slots), null);

    /// <summary>The columns of a plain grid over <paramref name="count"/> panels - three, more once there are over nine.</summary>
    public static int ColumnsFor(int count) => count > RingSlots - 3 ? (int)Math.Ceiling(Math.Sqrt(count)) : 3;

    /// <summary>Where an NPC index's screen sits in the ring - 10 folds into 7's place, 11 into 4's.</summary>
    public static int RingPlaceOf(int slot) => slot switch { 10 => 7, 11 => 4, _ => slot };

    /// <summary>True when this is a ring arrangement rather than a grid.</summary>
    public bool IsRing => _shown != null;

    /// <summary>
    /// The arrangement this game puts its party on screen with: the ring for TSL with twelve
    /// slots, unless both a slot and the one folding into its place are available; a grid otherwise.
    /// </summary>
    public static PartyArrangement For(GameKind game, int slots, Func<int, bool> available)
    {
        // Only TSL with exactly twelve slots gets the ring.
        if (game != GameKind.TSL || slots != RingSlots) return Grid(slots);
        int[] shown = new int[RingPlaces.Length];
        for (int place = 0; place < shown.Length; place++) shown[place] = place;
        // A member in slot 11 or 10 takes the place of slot 4 or 7; when both are present
        // the ring cannot show them all and a grid is used instead.
        (int slot, int middle)[] outer = [(4, 11), (7, 10)];
        foreach ((int slot, int place) in outer)
        {
            bool slotHere = available(slot);
            bool placeHere = available(place);
            if (slotHere && placeHere) return Grid(slots);
            // The folding slot takes the place only when it is available; otherwise the place
            // keeps its own slot.
            if (placeHere) shown[RingPlaceOf(place)] = place;
        }
        // Columns is zero for a ring; it is used only on the grid path.
        return new PartyArrangement(slots, 0, shown);
    }

    /// <summary>The place a slot's screen sits at, or -1 when this arrangement does not show it.</summary>
    public int PlaceOf(int slot)
    {
        if (slot < 0 || slot >= SlotCount) return -1;
        if (_shown == null) return slot;
        int place = RingPlaceOf(slot);
        // A slot whose place was taken by the slot folding into it reads as not shown.
        return _shown[place] == slot ? place : -1;
    }

    public bool IsShown(int slot) => PlaceOf(slot) >= 0;

    /// <summary>The slot the arrow keys would reach from one of this arrangement's slots.</summary>
    public int Neighbour(PartySelection selection, int from, int dx, int dy)
        => _shown == null
            ? selection.Neighbour(from, dx, dy, Columns, true)
            : RingNeighbour(from, dx, dy, selection.IsAvailable);

    /// <summary>
    /// The slot the arrow keys would reach from a shown slot in the ring.
    /// </summary>
    /// <remarks>
    /// A slot not shown moves to the first available shown one. Otherwise the ring's move table
    /// is walked in the pressed direction until an available screen is found; failing that,
    /// the nearest available place in that direction is taken.
    /// </remarks>
    public int RingNeighbour(int from, int dx, int dy, Func<int, bool> available)
    {
        int[] shown = _shown ?? throw new InvalidOperationException("Not a ring.");
        int at = PlaceOf(from);
        if (at < 0)
        {
            for (int place = 0; place < shown.Length; place++)
            {
                if (available(shown[place])) return shown[place];
            }
            return -1;
        }
        // No direction means no move from a shown slot.
        if (dx == 0 && dy == 0) return -1;

        FocusDirection direction = dx < 0 ? FocusDirection.Left
            : dx > 0 ? FocusDirection.Right
            : dy < 0 ? FocusDirection.Up
            : FocusDirection.Down;
        // Index into each RingMoves row: up, down, left, right.
        int step = direction switch
        {
            FocusDirection.Up => 0,
            FocusDirection.Down => 1,
            FocusDirection.Left => 2,
            _ => 3
        };

        int current = at;
        // Walks at most one lap of the move table; meeting the start place again means no
        // available screen lies that way.
        for (int cell = 0; cell < shown.Length; cell++)
        {
            current = RingMoves[current][step];
            if (current == at) break;
            if (available(shown[current])) return shown[current];
        }

        // When the table finds nothing, falls back to the nearest available place found among the
        // ring's screen rectangles.
        int fallback = FocusNavigation.Next(RingPlaces, at, direction, place => available(shown[place]));
        if (fallback >= 0) return shown[fallback];
        return -1;
    }

    /// <summary>
    /// Each ring place's neighbour up, down, left and right.
    /// </summary>
    private static readonly int[][] RingMoves =
    [
        [7, 3, 2, 1],
        [8, 8, 0, 2],
        [9, 4, 1, 0],
        [0, 5, 4, 4],
        [2, 6, 3, 3],
        [3, 7, 6, 6],
        [4, 9, 5, 5],
        [5, 0, 9, 8],
        [1, 1, 7, 9],
        [6, 2, 8, 7]
    ];
}
