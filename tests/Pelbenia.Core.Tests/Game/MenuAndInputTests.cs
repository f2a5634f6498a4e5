/*
 * Tests the pure helpers behind menus and input: grid focus moves, list scrolling, reply
 * selection, stick and mouse math, the bindable-key table and outfit row choice. Tables are built
 * inline from column names, row labels and flat cell arrays, and each assertion traces one input
 * to its result.
 */
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Xunit;

namespace Pelbenia.Core.Tests.Game;

public class MenuAndInputTests
{
    [Fact]
    public void GridFocusWrapsOffTheEdges()
    {
        // Six widgets three wide: 0 1 2 / 3 4 5.
        Assert.Equal(0, FocusNavigation.NextInGrid(6, 3, 2, FocusDirection.Right, null));
        // Index 4 sits in the bottom row, column 1, so moving down wraps to 1; without wrapping
        // the result is -1.
        Assert.Equal(1, FocusNavigation.NextInGrid(6, 3, 4, FocusDirection.Down, null));
        Assert.Equal(-1, FocusNavigation.NextInGrid(6, 3, 4, FocusDirection.Down, null, wrap: false));
        // A widget that can't take focus is passed over.
        Assert.Equal(5, FocusNavigation.NextInGrid(6, 3, 3, FocusDirection.Right, i => i != 4));
    }

    [Fact]
    public void ListsScrollOnlyAsFarAsTheLastRowNeeds()
    {
        // Ten rows with four in view from any row.
        Func<int, int> four = _ => 4;
        // Ten rows with four in view can scroll no further than first row 6, showing rows 6 to 9.
        // Stepping from 5 by 3 clamps there too.
        Assert.Equal(6, ListScroll.MaxFirst(10, four));
        Assert.Equal(6, ListScroll.Step(5, 3, 10, four));
        // Selecting row 6 from first row 0 scrolls to 3, so row 6 is the last visible. Selecting
        // row 2 from first row 5 scrolls back to 2.
        Assert.Equal(3, ListScroll.KeepInView(0, 6, 10, four));
        Assert.Equal(2, ListScroll.KeepInView(5, 2, 10, four));
        // A row taller than the view still counts as one.
        Assert.Equal(1, ListScroll.VisibleCount(0, 3, _ => 500f, 0f, 2f, 100f));
    }

    [Fact]
    public void RepliesArePickedByNumberAndMovedWithinTheList()
    {
        var replies = new ReplySelection();
        replies.Reset(3);

        // Moving up from the first reply fails. Moving by 5 clamps to the last of the three and
        // reports true.
        Assert.False(replies.Move(-1));
        Assert.True(replies.Move(5));
        Assert.Equal(2, replies.Selected);
        // Key 4 is past three replies, so it selects nothing.
        Assert.Equal(-1, replies.NumberKey(4));
        Assert.Equal("-. Bye", ReplySelection.RowText(9, "Bye"));
        Assert.False(ReplySelection.ShowsNumbers(ReplyNumbersMode.OnKeyboard, InputModeKind.Pad));
    }

    [Fact]
    public void TheDeadZoneComesFromTheOptionsAndRescalesTheStick()
    {
        Assert.Equal(0.25f, StickMath.DeadZoneOf(null));
        Assert.Equal(0f, StickMath.Axis(0.2f));
        // Outside the 0.25 dead zone the rest is stretched to full range with its sign kept:
        // (0.625 − 0.25) / 0.75 = 0.5. A value of 0.2 lies inside and gives 0, and NaN also gives
        // 0.
        Assert.Equal(-0.5f, StickMath.Axis(-0.625f), 5);
        Assert.Equal(0f, StickMath.Axis(float.NaN));
    }

    [Fact]
    public void TheReversedMouseTiltsUpWhenMovedDown_AsThePadDoes()
    {
        Assert.Equal(3f, StickMath.TiltUp(3f, reverseYAxis: true));
        Assert.Equal(-3f, StickMath.TiltUp(3f, reverseYAxis: false));
    }

    [Fact]
    public void BindableKeysAreFoundByIdAndByEitherName()
    {
        // The columns are keyname, keynamestrref and bindable. The row labels key25, key0 and
        // mouse1 come with three rows of three cells.
        var table = new TwoDATable(["keyname", "keynamestrref", "bindable"], ["key25", "key0", "mouse1"],
            ["KEYBOARD_ESCAPE", "100", "0", "KEYBOARD_A", "101", "1", "MOUSE_1", "102", "1"]);
        BindableKeys keys = BindableKeys.FromTable(table);

        // "ESCAPE" finds KEYBOARD_ESCAPE without its prefix, and "keyboard_a" matches in any case.
        Assert.Equal(BindableKeys.Escape, keys.IdOf("ESCAPE"));
        Assert.Equal(BindableKeys.FirstId, keys.IdOf("keyboard_a"));
        Assert.False(keys.IsBindable(BindableKeys.Escape));
        Assert.Equal(101, keys.Get(BindableKeys.FirstId)!.KeyNameStrRef);
        // The mouse row is in the table but gets no id by name.
        Assert.Null(keys.IdOf("MOUSE_1"));
    }

    [Fact]
    public void OutfitsStepByBodyVariationAndAlignment()
    {
        // The tag maid has two rows, for outfit variations 1 and 2. Each row holds a darkmax of 30
        // and dark, light and other rows.
        var outfits = new TwoDATable(["tag", "outfitvar", "darkmax", "darkrow", "lightrow", "otherrow"], ["0", "1"],
            ["maid", "1", "30", "10", "11", "12",
             "maid", "2", "30", "20", "21", "22"]);

        // The last row of the tag decides.
        Assert.Equal(new OutfitStep(20, true), OutfitRows.Step(outfits, "MAID", true, 2, 30, 0));
        Assert.Equal(new OutfitStep(21, true), OutfitRows.Step(outfits, "maid", true, 2, 31, 0));
        Assert.Equal(new OutfitStep(22, false), OutfitRows.Step(outfits, "maid", true, 1, 0, 0));
        // The appearance already in effect gives no row.
        Assert.Equal(new OutfitStep(null, true), OutfitRows.Step(outfits, "maid", true, 2, 0, 20));
        // With the fourth argument false, no step is given at all.
        Assert.Null(OutfitRows.Step(outfits, "maid", false, 2, 0, 0));
    }
}
