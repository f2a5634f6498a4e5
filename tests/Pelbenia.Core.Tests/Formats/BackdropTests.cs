/*
 * Covers BackdropSlotCover.Cover, which paints out a flat plate around button slots in an RGBA
 * backdrop, and BackdropDonor. BackdropDonor blends a donor's band over a frame by alpha, and
 * finds and removes plates by comparing a frame with its content art. The helpers make 40×10 grey
 * images and paint boxes with exclusive right and bottom edges, leaving alpha alone.
 */
using Pelbenia.Core.Formats.Gui;
using Xunit;
using Box = Pelbenia.Core.Formats.Gui.BackdropSlotCover.Box;

namespace Pelbenia.Core.Tests.Formats;

/// <summary>Painting button plates out of a backdrop, and a donor's band laid over a frame.</summary>
public sealed class BackdropTests
{
    private const int Width = 40, Height = 10;

    private static byte[] Filled(byte grey)
    {
        var rgba = new byte[Width * Height * 4];
        for (int i = 0; i < rgba.Length; i += 4)
            (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (grey, grey, grey, 255);
        return rgba;
    }

    private static void Paint(byte[] rgba, Box box, byte grey)
    {
        for (int y = box.Top; y < box.Bottom; y++)
            for (int x = box.Left; x < box.Right; x++)
                (rgba[(y * Width + x) * 4], rgba[(y * Width + x) * 4 + 1], rgba[(y * Width + x) * 4 + 2]) = (grey, grey, grey);
    }

    private static byte Grey(byte[] rgba, int x, int y) => rgba[(y * Width + x) * 4];

    [Fact]
    public void ThePlateUnderAButton_IsPaintedOut_AndTheBackdropAroundItKept()
    {
        byte[] rgba = Filled(20);
        // A plate of 60 covers x 10..30, y 2..8, and a separate 200 patch sits outside it at x
        // 2..4, y 4..6.
        Paint(rgba, new Box(10, 2, 30, 8), 60);
        Paint(rgba, new Box(2, 4, 4, 6), 200);

        // The slot lies inside the plate. Both the plate's corner and its middle go back to the
        // backdrop's 20, and the patch outside keeps its 200.
        Assert.True(BackdropSlotCover.Cover(rgba, Width, Height, [new Box(14, 3, 26, 7)], 12, 2, default));

        Assert.Equal(20, Grey(rgba, 10, 2));
        Assert.Equal(20, Grey(rgba, 20, 5));
        Assert.Equal(200, Grey(rgba, 3, 5));
    }

    [Fact]
    public void ABackdropWithoutAPlate_IsLeftAlone()
    {
        byte[] rgba = Filled(20);

        // With no plate to find, Cover paints nothing and returns false.
        Assert.False(BackdropSlotCover.Cover(rgba, Width, Height, [new Box(14, 3, 26, 7)], 12, 2, default));
    }

    [Fact]
    public void TheDonorsBand_IsLaidOverTheFrameByItsAlpha()
    {
        // Band fractions 0.4..0.6 of height 10 give rows 4 to 6. Donor 200 at alpha 128 over 0
        // gives 200 × 128 / 255, about 100.
        var family = new BackdropDonor.Family("frame", "donor", null, 0.4, 0.6);
        byte[] frame = Filled(0);
        byte[] donor = Filled(200);
        for (int i = 3; i < donor.Length; i += 4)
            donor[i] = 128;

        Assert.True(BackdropDonor.Composite(frame, donor, Width, Height, family));

        Assert.Equal((4, 6), family.Outlines(Height));
        Assert.Equal(0, Grey(frame, 5, 3));
        Assert.Equal(100, Grey(frame, 5, 4));
        Assert.Equal(100, Grey(frame, 5, 6));
        Assert.Equal(0, Grey(frame, 5, 7));
    }

    [Fact]
    public void PlatesAreFoundAgainstTheContentArt_OutsideTheBandAndTheSlots_AndRemovedBackToIt()
    {
        // This band is 0.5..0.6, rows 5 and 6. The box at x 20..26 holds the slot (22,1,24,3), the
        // box at y 5..7 lies in the band, and the one-pixel box at x 30 stands alone; only the box
        // at x 2..8 is reported.
        var family = new BackdropDonor.Family("frame", "donor", "content", 0.5, 0.6);
        byte[] content = Filled(20);
        byte[] frame = Filled(20);
        Paint(frame, new Box(2, 0, 8, 4), 90);
        Paint(frame, new Box(20, 0, 26, 4), 90);
        Paint(frame, new Box(12, 5, 18, 7), 90);
        Paint(frame, new Box(30, 8, 31, 9), 90);

        List<BackdropDonor.Plate> plates = BackdropDonor.Plates(frame, content, Width, Height, family,
            [new Box(22, 1, 24, 3)], 1, 1);

        BackdropDonor.Plate plate = Assert.Single(plates);
        Assert.Equal(new Box(2, 0, 8, 4), plate.Bounds);
        // Touching is overlap with exclusive edges: (7,3,12,9) overlaps at x 7 and y 3, but a box
        // starting at x 8 only meets the plate's right edge.
        Assert.True(plate.Touches(new Box(7, 3, 12, 9)));
        Assert.False(plate.Touches(new Box(8, 0, 12, 4)));
        // Removal copies the content pixels back over the plate, so the frame reads 20 there
        // again.
        BackdropDonor.Remove(frame, content, Width, plate);
        Assert.Equal(20, Grey(frame, 4, 2));
    }
}
