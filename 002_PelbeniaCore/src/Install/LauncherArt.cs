using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Bink;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Install;

/// <summary>Where the launcher's wordmark and backgrounds come from, and how they are brought to it.</summary>
/// <remarks>
/// The games find their art by texture resref, so that is how it is asked for here.  Logos are
/// cut to their glyphs, scaled up and outlined; backgrounds are cut to a band, stretched to the
/// aspect they are drawn at and blurred.
/// </remarks>
public static class LauncherArt
{
    /// <summary>Bumped when a branding decision below changes, so every derivative regenerates.</summary>
    public const int Version = 6;

    /// <summary>The last row of the legal screen's picture band.</summary>
    public const int LegalPictureBottom = 352;

    /// <summary>
    /// The TSL logo is kept at its own size with no stroke; the other game's logo is doubled and
    /// given a 1.5-pixel solid, 7-pixel soft black outline.
    /// </summary>
    public static LauncherArtPiece Logo(GameKind game)
    {
        if (game is GameKind.TSL)
        {
            return new LauncherArtPiece("kotor2logo", 0, 0, 0f, 0, 0, true, false, 1, null, 0);
        }

        return new LauncherArtPiece("logo_sw_02", 0, 0, 0f, 0, 0, true, false, 2, new LogoStroke(1.5f, 7, 0, 0, 0), 0);
    }

    /// <summary>
    /// The TSL band rows 224 to 800 were measured on an 800-row picture, then stretched to 4:3 and
    /// blurred twice with radius 3.
    /// </summary>
    public static LauncherArtPiece Background(GameKind game)
    {
        if (game is GameKind.TSL)
        {
            return new LauncherArtPiece("load_default", 224, 800, 1.3333334f, 3, 2, false, false, 1, null, 800);
        }

        // Kotor 1's background is a still off its legal movie.
        return new LauncherArtPiece("legal", 0, LegalPictureBottom, 0f, 3, 2, false, true, 1, null, 480);
    }

    /// <summary>The picture a Kotor 1 install falls back to when its own is not there.
    /// None for TSL.</summary>
    public static LauncherArtPiece? FallbackBackground(GameKind game) =>
        game is GameKind.TSL
            ? null
            : new LauncherArtPiece("load_danm14aa", 168, 295, 1.3333334f, 1, 2, false, false, 1, null, 0);

    /// <summary>Reads a piece from the install's own files; null when it is not there.</summary>
    /// <param name="folder">The game folder, or its Modules folder - whichever the user pointed at.</param>
    /// <param name="filter">Which of the install's files may be read.</param>
    /// <param name="movieFrame">Asked for when the piece is a movie, to turn its path and the time
    /// into the frame showing there; null leaves movies unread.</param>
    public static RgbaImage? Read(string folder, LauncherArtPiece piece,
                                  Func<string, bool>? filter = null,
                                  Func<string, double, RgbaImage?>? movieFrame = null)
    {
        // Every read opens the install afresh, so a changed filter or folder is seen on the next
        // call.
        var install = GameInstall.Open(folder, null, filter);

        // A movie's picture is wherever its file is, not in any archive the game reads as art.
        if (piece.Movie)
        {
            if (movieFrame is null)
            {
                return null;
            }

            // A movie is looked up by path in the install, never through the resource archives.
            var movie = install.Resolve("movies/" + piece.ResRef + ".bik");

            if (movie is null)
            {
                return null;
            }

            // The still is taken half a second in, so a fade from black at the very start is not
            // what gets picked.
            var frame = movieFrame(movie, 0.5);

            return frame is null ? null : Process(frame, piece);
        }

        using var resources = ResourceManager.ForInstall(install);

        // Texture rows come bottom-first, so they are flipped before processing.
        var loaded = TextureLoader.Load(resources, piece.ResRef);

        // Loader rows are bottom-first, and the flip has to come before Process, because band rows
        // count from the top.
        return loaded is null ? null : Process(FlipRows(new RgbaImage(loaded.Width, loaded.Height, loaded.ToRgba8())), piece);
    }

    /// <summary>One still off a Bink movie.</summary>
    public static RgbaImage? BinkFrame(string path, double at)
    {
        try
        {
            var (width, height, bgra) = BinkMovie.ReadStill(path, at);

            return new RgbaImage(width, height, bgra);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A movie that cannot be read is the same as one that is not there.
            return null;
        }
    }

    /// <summary>Rows reversed, for a picture stored bottom-row-first.</summary>
    public static RgbaImage FlipRows(RgbaImage image)
    {
        // Four bytes per pixel; each row is moved whole, so this relies on Pixels holding exactly
        // Width * Height * 4 bytes.
        var stride = image.Width * 4;
        var flipped = new byte[image.Pixels.Length];

        for (var y = 0; y < image.Height; y++)
        {
            Buffer.BlockCopy(image.Pixels, y * stride, flipped, (image.Height - 1 - y) * stride, stride);
        }

        return image with { Pixels = flipped };
    }

    /// <summary>Cut out of the picture, scaled, stroked or blurred as the piece asks.</summary>
    public static RgbaImage Process(RgbaImage image, LauncherArtPiece piece)
    {
        // A picture kept whole: the writing is cut flush, scaled up, then stroked.
        if (piece.TrimAlpha)
        {
            var trimmed = TrimTransparent(image);

            if (piece.Scale > 1)
            {
                trimmed = ScaleUp(trimmed, piece.Scale);
            }

            return piece.Stroke is null ? trimmed : AddStroke(trimmed, piece.Stroke);
        }

        var picture = image;
        var top = piece.BandTop;
        var bottom = piece.BandBottom;

        // BandOf is the picture height BandTop and BandBottom were measured on; another
        // height has its band scaled by the ratio.
        if (piece.BandOf > 0 && image.Height != piece.BandOf)
        {
            // For example a band of 224..800 measured on 800 rows becomes 168..600 on a 600-row
            // picture.
            top = (int)MathF.Round((float)top * image.Height / piece.BandOf);
            bottom = (int)MathF.Round((float)bottom * image.Height / piece.BandOf);
        }

        // A measured band is cut at the last row that carries anything, nothing more.
        // Unmeasured pictures keep their given bounds.
        if (piece.BandOf > 0 && bottom > top && bottom <= image.Height)
        {
            // Only bands given with a measured height are tightened, so the crop loses dark rows
            // left over from letterboxing.
            bottom = LastLitRow(image, top, bottom);
        }

        // A band that is empty, inverted or taller than the picture leaves the picture uncropped.
        if (bottom > top && bottom <= image.Height)
        {
            picture = Crop(image, 0, top, image.Width, bottom - top);
        }

        // The picture is stretched to the proportions it is drawn at.
        if (piece.DrawAspect > 0f)
        {
            // The target width comes from the full picture height, not the cropped band, so a 4:3
            // aspect on 600 rows gives 800 columns whatever the band.
            var width = (int)MathF.Round(piece.DrawAspect * image.Height);
            picture = ResizeWidth(picture, width);
        }

        // Repeated box passes bring the blur closer to a Gaussian; zero passes leave the picture
        // sharp.
        for (var pass = 0; pass < piece.BlurPasses; pass++)
        {
            picture = BoxBlur(picture, piece.BlurRadius);
        }

        return picture;
    }

    /// <summary>Moves the band's bottom up past rows whose colour, summed, stays below a
    /// small average per pixel.</summary>
    static int LastLitRow(RgbaImage image, int top, int bottom)
    {
        // The band never shrinks below one row, so the result is always greater than top.
        for (; bottom > top + 1; bottom--)
        {
            long total = 0;
            var row = (bottom - 1) * image.Width * 4;

            for (var x = 0; x < image.Width; x++)
            {
                total += image.Pixels[row + x * 4];
                total += image.Pixels[row + x * 4 + 1];
                total += image.Pixels[row + x * 4 + 2];
            }

            // This is an average below 4 per channel across R, G and B; e.g. a 640-wide row is
            // dark while its sum stays under 7680.
            if (total >= 12L * image.Width)
            {
                break;
            }
        }

        return bottom;
    }

    public static RgbaImage Crop(RgbaImage image, int x, int y, int width, int height)
    {
        // The caller keeps the rectangle inside the image; nothing here clamps it.
        var pixels = new byte[width * height * 4];

        for (var row = 0; row < height; row++)
        {
            Buffer.BlockCopy(image.Pixels, ((y + row) * image.Width + x) * 4, pixels, row * width * 4, width * 4);
        }

        return new RgbaImage(width, height, pixels);
    }

    /// <summary>The smallest rectangle, plus a pixel of margin, holding the rows and columns
    /// with at least <paramref name="minCount"/> pixels more opaque than
    /// <paramref name="threshold"/>; the picture itself when there are none.</summary>
    public static RgbaImage TrimTransparent(RgbaImage image, byte threshold = 32, int minCount = 3)
    {
        var rows = new int[image.Height];
        var columns = new int[image.Width];

        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                if (image.Pixels[(y * image.Width + x) * 4 + 3] > threshold)
                {
                    rows[y]++;
                    columns[x]++;
                }
            }
        }

        // A column or row needs minCount visible pixels, so stray specks of noise do not widen the
        // trim.
        var left = Array.FindIndex(columns, count => count >= minCount);
        var right = Array.FindLastIndex(columns, count => count >= minCount);
        var top = Array.FindIndex(rows, count => count >= minCount);
        var bottom = Array.FindLastIndex(rows, count => count >= minCount);

        // No qualifying column means no qualifying row either, so the picture is returned
        // unchanged.
        if (left < 0 || top < 0)
        {
            return image;
        }

        // The single pixel of margin keeps the antialiased edge of the glyphs, clamped to the
        // picture.
        left = Math.Max(0, left - 1);
        top = Math.Max(0, top - 1);
        right = Math.Min(image.Width - 1, right + 1);
        bottom = Math.Min(image.Height - 1, bottom + 1);

        return Crop(image, left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>Width only, with linear resampling of every channel.</summary>
    public static RgbaImage ResizeWidth(RgbaImage image, int width)
    {
        // A width of zero or less is ignored rather than producing an empty picture.
        if (width == image.Width || width <= 0)
        {
            return image;
        }

        var pixels = new byte[width * image.Height * 4];
        var step = (float)image.Width / width;

        for (var x = 0; x < width; x++)
        {
            // Samples are taken at pixel centres, so halving a width averages neighbouring pairs
            // instead of dropping alternate columns.
            var fx = Math.Clamp((x + 0.5f) * step - 0.5f, 0f, image.Width - 1);
            var x0 = (int)fx;
            var x1 = Math.Min(x0 + 1, image.Width - 1);
            var tx = fx - x0;

            for (var y = 0; y < image.Height; y++)
            {
                var row = y * image.Width;

                for (var channel = 0; channel < 4; channel++)
                {
                    float left = image.Pixels[(row + x0) * 4 + channel];
                    float right = image.Pixels[(row + x1) * 4 + channel];
                    pixels[(y * width + x) * 4 + channel] = (byte)MathF.Round(left + (right - left) * tx);
                }
            }
        }

        return new RgbaImage(width, image.Height, pixels);
    }

    /// <summary>Bilinear enlargement by a whole <paramref name="factor"/>, averaged over
    /// opacity so transparent neighbours do not darken the edges.</summary>
    public static RgbaImage ScaleUp(RgbaImage image, int factor)
    {
        var width = image.Width * factor;
        var height = image.Height * factor;
        var pixels = new byte[width * height * 4];
        Span<float> accumulated = stackalloc float[4];

        for (var y = 0; y < height; y++)
        {
            // For factor 2, output rows 0 and 1 sample source row 0 (the first after clamping),
            // row 2 samples 0.75, and row 3 samples 1.25.
            var fy = Math.Clamp((y + 0.5f) / factor - 0.5f, 0f, image.Height - 1);
            var y0 = (int)fy;
            var y1 = Math.Min(y0 + 1, image.Height - 1);
            var ty = fy - y0;

            for (var x = 0; x < width; x++)
            {
                var fx = Math.Clamp((x + 0.5f) / factor - 0.5f, 0f, image.Width - 1);
                var x0 = (int)fx;
                var x1 = Math.Min(x0 + 1, image.Width - 1);
                var tx = fx - x0;

                accumulated.Clear();
                Accumulate(accumulated, image, x0, y0, (1 - tx) * (1 - ty));
                Accumulate(accumulated, image, x1, y0, tx * (1 - ty));
                Accumulate(accumulated, image, x0, y1, (1 - tx) * ty);
                Accumulate(accumulated, image, x1, y1, tx * ty);

                var offset = (y * width + x) * 4;
                var alpha = accumulated[3];

                for (var channel = 0; channel < 3; channel++)
                {
                    // A fully transparent neighbour drags the black it is stored as into the
                    // average, so the average is taken over opacity alone.
                    pixels[offset + channel] = alpha > 0 ? (byte)Math.Clamp(MathF.Round(accumulated[channel] / alpha * 255), 0, 255) : (byte)0;
                }

                // Alpha is the plain weighted sum of opacities; the colour above has already been
                // divided by it, so it is stored straight.
                pixels[offset + 3] = (byte)Math.Clamp(MathF.Round(alpha * 255), 0, 255);
            }
        }

        return new RgbaImage(width, height, pixels);
    }

    /// <summary>A line around every opaque glyph: solid within the stroke's solid width, then
    /// fading over its soft width, composited beneath the picture.</summary>
    public static RgbaImage AddStroke(RgbaImage image, LogoStroke stroke)
    {
        // The canvas grows by the whole stroke reach plus one on each side; for 1.5 + 7 that is 10
        // pixels per side.
        var padding = (int)MathF.Ceiling(stroke.Solid + stroke.Soft) + 1;
        var width = image.Width + padding * 2;
        var height = image.Height + padding * 2;
        var opaque = new bool[width * height];

        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                // Only pixels at least half opaque anchor the stroke, so faint edge fringe is not
                // outlined.
                opaque[(y + padding) * width + x + padding] = image.Pixels[(y * image.Width + x) * 4 + 3] >= 128;
            }
        }

        var pixels = new byte[width * height * 4];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Distance to the nearest opaque pixel, bounded by the padding.
                var reach = padding;
                var nearest = int.MaxValue;

                for (var dy = -reach; dy <= reach && nearest > 0; dy++)
                {
                    var sy = y + dy;

                    // Skipping rows with dy² >= nearest prunes the search once a closer pixel has
                    // been found; once nearest reaches 0 the outer loop stops.
                    if (sy < 0 || sy >= height || dy * dy >= nearest)
                    {
                        continue;
                    }

                    for (var dx = -reach; dx <= reach; dx++)
                    {
                        var sx = x + dx;
                        var d2 = dx * dx + dy * dy;

                        if (sx >= 0 && sx < width && d2 < nearest && opaque[sy * width + sx])
                        {
                            nearest = d2;
                        }
                    }
                }

                var distance = nearest == int.MaxValue ? float.MaxValue : MathF.Sqrt(nearest);
                // Distances within Solid + 0.5 are fully covered; past that, cover falls off
                // linearly to zero across Soft pixels. With a soft width of zero the stroke has a
                // hard edge.
                var glowAlpha = distance <= stroke.Solid + 0.5f ? 1f :
                                 stroke.Soft <= 0 ? 0f : Math.Clamp(1 - (distance - stroke.Solid - 0.5f) / stroke.Soft, 0f, 1f);

                // The glyph over the stroke: source-over at the stroke's strength.
                var sourceX = x - padding;
                var sourceY = y - padding;
                float r = 0, g = 0, b = 0, a = 0;

                if (sourceX >= 0 && sourceX < image.Width && sourceY >= 0 && sourceY < image.Height)
                {
                    var offset = (sourceY * image.Width + sourceX) * 4;
                    r = image.Pixels[offset];
                    g = image.Pixels[offset + 1];
                    b = image.Pixels[offset + 2];
                    a = image.Pixels[offset + 3] / 255f;
                }

                // Source-over: the glyph's own alpha covers the stroke, and the stroke shows only
                // through what the glyph leaves uncovered.
                var alpha = a + glowAlpha * (1 - a);
                var offset2 = (y * width + x) * 4;

                // Where both alphas are zero the colour bytes stay 0, giving transparent black.
                if (alpha > 0)
                {
                    pixels[offset2] = (byte)MathF.Round((r * a + stroke.R * glowAlpha * (1 - a)) / alpha);
                    pixels[offset2 + 1] = (byte)MathF.Round((g * a + stroke.G * glowAlpha * (1 - a)) / alpha);
                    pixels[offset2 + 2] = (byte)MathF.Round((b * a + stroke.B * glowAlpha * (1 - a)) / alpha);
                }

                pixels[offset2 + 3] = (byte)MathF.Round(alpha * 255);
            }
        }

        return new RgbaImage(width, height, pixels);
    }

    /// <summary>Separable box blur, horizontal then vertical, over a
    /// (2*<paramref name="radius"/>+1)-wide window.</summary>
    public static RgbaImage BoxBlur(RgbaImage image, int radius)
    {
        if (radius <= 0)
        {
            return image;
        }

        var part = new byte[image.Pixels.Length];
        var target = new byte[image.Pixels.Length];

        // The vertical pass reads the horizontal result, so the two passes must run in this order
        // and into separate buffers.
        Blur1D(image.Pixels, part, image.Width, image.Height, radius, horizontal: true);
        Blur1D(part, target, image.Width, image.Height, radius, horizontal: false);

        return image with { Pixels = target };
    }

    static void Blur1D(byte[] src, byte[] dst, int width, int height, int radius, bool horizontal)
    {
        // For radius 3 each output pixel is the mean of 7 samples, truncated toward zero.
        var count = radius * 2 + 1;
        var area = horizontal ? height : width;
        var length = horizontal ? width : height;

        Span<int> sum = stackalloc int[4];

        for (var line = 0; line < area; line++)
        {
            sum.Clear();

            // Reaching past either end of the line repeats the end pixel.
            int Index(int offset)
            {
                var clamped = Math.Clamp(offset, 0, length - 1);

                return horizontal
                    ? (line * width + clamped) * 4
                    : (clamped * width + line) * 4;
            }

            // This primes the window centred on position 0, with the clamped positions counting
            // the first pixel several times.
            for (var offset = -radius; offset <= radius; offset++)
            {
                for (var channel = 0; channel < 4; channel++)
                {
                    sum[channel] += src[Index(offset) + channel];
                }
            }

            for (var along = 0; along < length; along++)
            {
                var at = Index(along);

                for (var channel = 0; channel < 4; channel++)
                {
                    dst[at + channel] = (byte)(sum[channel] / count);
                }

                // The running sum moves along by one; both ends clamp, so near the edges the end
                // pixel is added or dropped repeatedly.
                var enter = Index(along + radius + 1);
                var leave = Index(along - radius);

                for (var channel = 0; channel < 4; channel++)
                {
                    sum[channel] += src[enter + channel] - src[leave + channel];
                }
            }
        }
    }

    internal static void Accumulate(Span<float> accumulated, RgbaImage image, int x, int y, float weight)
    {
        var offset = (y * image.Width + x) * 4;
        // Colours are premultiplied by opacity here; ScaleUp divides by the summed alpha
        // afterwards.
        var alpha = image.Pixels[offset + 3] / 255f * weight;

        accumulated[0] += image.Pixels[offset] * alpha / 255;
        accumulated[1] += image.Pixels[offset + 1] * alpha / 255;
        accumulated[2] += image.Pixels[offset + 2] * alpha / 255;
        accumulated[3] += alpha;
    }
}
