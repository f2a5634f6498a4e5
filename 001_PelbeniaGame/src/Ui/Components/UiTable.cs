namespace Pelbenia.Game.Ui.Components;

using Godot;
using Pelbenia.Core.Formats.Gui;

/// <summary>
/// The option tables: text rows that may carry an icon, a right-aligned value (with an optional
/// secondary part to its left), and a smaller note or stacked lines under the title. Rows sit either
/// in a bordered panel or in a bare pane with rules on its given sides, with a divider above each
/// row, brighter above the first row of a group.
/// </summary>
public static class UiTable
{
    /// <summary>The alpha share of the interior rule between two rows of a group.</summary>
    public const float DividerAlpha = 0.45f;

    /// <summary>The table's side padding, the dividers' default.</summary>
    public const float Padding = 22f;

    /// <summary>How far the dividers reach past the padding toward the sides.</summary>
    public const float DividerReach = 8f;

    /// <summary>The icon's inset from the row's top and bottom.</summary>
    public const float IconInset = 8f;

    /// <summary>The largest the icon grows to.</summary>
    public const float IconMax = 64f;

    /// <summary>The gap between the icon column and the text.</summary>
    public const float IconGap = 18f;

    /// <summary>The size of the note under the title.</summary>
    public const int NoteSize = 17;

    /// <summary>How faded the note is drawn, against its title's alpha.</summary>
    public const float NoteAlpha = 0.8f;

    /// <summary>The size of the stacked lines under a title.</summary>
    public const int LinesSize = 21;

    /// <summary>A stacked line's pitch as a share of the lines' size.</summary>
    public const float LinesPitch = 1.2f;

    /// <summary>The space kept below the last stacked line.</summary>
    public const float LinesBottom = 14f;

    /// <summary>The floor a too-long title shrinks to, as a share of its size.</summary>
    public const float LabelMinScale = 0.7f;

    /// <summary>Where a stacking row's first line sits below the middle of its title band.</summary>
    private static float LinesTop(int labelSize) => Mathf.Round(labelSize * 0.45f) + 12;

    /// <summary>A line's pitch in design pixels.</summary>
    public static float LinePitch =>
        Mathf.Round(LinesPitch * LinesSize);

    /// <summary>The height a row that stacks <paramref name="lines"/> lines wants, no smaller than <paramref name="band"/>.</summary>
    public static float LinesRowHeight(float band, int lines, int labelSize) =>
        lines > 0 ? Mathf.Max(band, Mathf.Ceil(band / 2 + LinesTop(labelSize) + lines * LinePitch + LinesBottom)) : band;

    /// <summary>The frame's pulse alpha at the current time, for a focused row.</summary>
    public static float Pulse => ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000.0);

    /// <summary>A bordered panel behind a row group, its fill and faded edge selectable apart.</summary>
    public static void Panel(UiDraw d, Rect2 local, bool dark = false, bool fill = true, bool border = true)
    {
        var edge = UiStyle.Color(UiColorRole.FadedBorder);
        var rect = d.Rect(local);
        // Disabled parts pass a default colour and zero stroke rather than skipping the Box call,
        // so one call covers every combination.
        var fillColor = fill ? Fill(dark) : default;
        var edgeColor = border ? edge : default;
        var stroke = border ? d.Stroke(2) : 0;
        d.Box(rect, fillColor, edgeColor, stroke, d.Px(14f));
    }

    /// <summary>The panel behind a group's rows: the local rect, cut to the rows' height.</summary>
    public static Rect2 PanelRect(Rect2 local, float rowsHeight) =>
        new(local.Position, local.Size.X, Mathf.Min(local.Size.Y, rowsHeight));

    /// <summary>The filling alone, with no edge drawn.</summary>
    public static Color Fill(bool dark) => UiStyle.Color(dark ? UiColorRole.RaisedFill : UiColorRole.DarkFill);

    /// <summary>A bare strip of the table's filling, with rules along the given sides.</summary>
    public static void Pane(UiDraw d, Rect2 local, UiPaneSides open = UiPaneSides.None, bool dark = false)
    {
        d.Box(d.Rect(local), Fill(dark), default, 0, 0);
        PaneSides(d, local, open);
    }

    /// <summary>A pane's rules along the given sides, each kept inside the pane's rect.</summary>
    public static void PaneSides(UiDraw d, Rect2 local, UiPaneSides open)
    {
        // No sides requested means nothing to draw, so the colour and rect work is skipped.
        if (open == UiPaneSides.None)
        {
            return;
        }
        var edge = UiStyle.Color(UiColorRole.FadedBorder);
        var rect = d.Rect(local);
        var stroke = d.Stroke(2f);
        // Edges are rounded to whole pixels so the rules land crisp.
        var x0 = Mathf.Round(rect.Position.X);
        var y0 = Mathf.Round(rect.Position.Y);
        var x1 = Mathf.Round(rect.End.X);
        var y1 = Mathf.Round(rect.End.Y);
        if ((open & UiPaneSides.Top) != 0)
        {
            d.Line(new Vector2(x0, y0), new Vector2(x1, y0), edge, stroke);
        }
        if ((open & UiPaneSides.Bottom) != 0)
        {
            // The bottom and right rules are pulled in by one stroke so they stay inside the rect
            // rather than spilling past its end. The top and left rules already start on the edge.
            d.Line(new Vector2(x0, y1 - stroke), new Vector2(x1, y1 - stroke), edge, stroke);
        }
        if ((open & UiPaneSides.Left) != 0)
        {
            d.Line(new Vector2(x0, y0), new Vector2(x0, y1), edge, stroke);
        }
        if ((open & UiPaneSides.Right) != 0)
        {
            d.Line(new Vector2(x1 - stroke, y0), new Vector2(x1 - stroke, y1), edge, stroke);
        }
    }

    /// <summary>
    /// A group's backdrop: the bare pane over the whole rect for the pane look, otherwise the
    /// bordered panel cut to the rows' height.
    /// </summary>
    public static void Background(UiDraw d, Rect2 local, float rowsHeight, UiTableLook look, UiPaneSides open = UiPaneSides.None, bool dark = false)
    {
        if (look == UiTableLook.Pane)
        {
            Pane(d, local, open, dark);
        }
        else if (rowsHeight > 0f)
        {
            // The panel is cut to the rows' height, and a group with no row height draws no panel
            // at all.
            Panel(d, PanelRect(local, rowsHeight), dark);
        }
    }

    /// <summary>
    /// The line above a row, padded by 8 for the pane look and by the table padding otherwise,
    /// bright above the first row of a group and fainter above its others.
    /// </summary>
    public static void Divider(UiDraw d, float top, float left, float right, bool groupStart, UiTableLook look) =>
        Divider(d, top, left, right, groupStart, look == UiTableLook.Pane ? 8f : Padding);

    /// <summary>Explicit-padding divider draw: callers pass their own padding, tables default to 22.</summary>
    public static void Divider(UiDraw d, float top, float left, float right, bool groupStart, float padding = Padding)
    {
        var edge = UiStyle.Color(UiColorRole.FadedBorder);
        // Interior dividers keep the border colour but fade its alpha. A border alpha of 1 becomes
        // 0.45.
        var color = groupStart ? edge : edge with { A = edge.A * DividerAlpha };
        // The divider reaches 8 past the padding. The table's 22 gives an inset of 14, and the
        // pane look's 8 runs the line to the edges.
        var inset = padding - DividerReach;
        d.Line(
            d.Point(new Vector2(left + inset, top)),
            d.Point(new Vector2(right - inset, top)),
            color,
            groupStart ? d.Stroke(2) : d.Stroke(1));
    }

    /// <summary>
    /// A cell's text color by state: focused, disabled, new and selected each take their own role,
    /// pulsing when focused; the rest color otherwise.
    /// </summary>
    public static Color TextColor(UiVisualState state, UiColorRole rest)
    {
        var focused = (state & UiVisualState.Focused) != 0;
        // Focus wins over every other state, then disabled, new and selected in that order. A row
        // that is both disabled and new shows as disabled.
        var color = UiStyle.Color(
            focused ? UiColorRole.FocusBorder
            : (state & UiVisualState.Disabled) != 0 ? UiColorRole.DisabledText
            : (state & UiVisualState.New) != 0 ? UiColorRole.NewText
            : (state & UiVisualState.Selected) != 0 ? UiColorRole.SelectedBorder
            : rest);
        // Only focused text pulses. Other states keep their role's alpha steady.
        return focused ? FocusText(color) : color;
    }

    /// <summary>The color with its alpha scaled by the frame's pulse.</summary>
    public static Color FocusText(Color color)
    {
        var faded = color;
        // The pulse only scales alpha, so the hue of the role stays fixed while it breathes.
        faded.A = color.A * Pulse;
        return faded;
    }

    /// <summary>The focused cell's own type, with no color of its own to tint.</summary>
    public static Color FocusText() => FocusText(UiStyle.Color(UiColorRole.FocusBorder));

    /// <summary>The icon's square side for a row of the given height: the row less its two insets, capped.</summary>
    public static float IconSide(float rowHeight) => Mathf.Min(IconMax, Mathf.Max(0f, rowHeight - IconInset * 2));

    /// <summary>Where a row's text begins: past the padding and, with an icon column, past the icon and its gap.</summary>
    public static float LabelLeft(float rowHeight, bool icon, float padding = Padding) => padding + (icon ? IconSide(rowHeight) + IconGap : 0f);

    /// <summary>
    /// Draws one row's blocks on <paramref name="row"/>: the icon scaled into its square and centred,
    /// then the detail at the right edge, the value to its left, and the title up to the value,
    /// shrunk to fit where it is too wide and with its note under it where the row brought one.
    /// A row with stacked lines draws its title band, then the lines under it.
    /// </summary>
    public static void DrawRow(UiDraw d, Rect2 row, in UiTableCells cells, in UiTableColumns columns)
    {
        var stacked = cells.Lines;
        if (stacked is not null && stacked.Count > 0)
        {
            // The title band keeps its own height; the stacked lines run under it.
            var band = cells.Band > 0f ? Mathf.Min(cells.Band, row.Size.Y) : row.Size.Y;
            var titleBand = new Rect2(row.Position, row.Size.X, band);
            var titleCells = cells with { Lines = null };
            // The title band is drawn by recursing into this method, and only a row with no
            // stacked lines takes the flat path. Leaving Lines set would re-enter this branch
            // without end.
            DrawRow(d, titleBand, titleCells, columns);

            // This matches the flat path's text start, with the icon sized from the band rather
            // than the full row. That keeps the stacked lines aligned under the title.
            var left = row.Position.X + columns.Padding + (cells.Icon is not null ? IconSide(band) + IconGap : 0f);
            // The floor of 1 keeps the text rect's width positive when the padding and inset eat
            // the whole row.
            var span = Mathf.Max(1f, row.End.X - columns.Padding - columns.RightInset - left);
            var size = d.FontPx(LinesSize);
            // A line's pitch, rounded to whole device pixels.
            var pitch = Mathf.Max(1f, Mathf.Round(LinePitch * d.Scale)) / d.Scale;
            // The first line starts half a band plus LinesTop below the band's top. With band 60
            // and label size 28, LinesTop is round(12.6) + 12 = 25, so lines begin 55 below the
            // row's top.
            var top = titleBand.Position.Y + band / 2f + LinesTop(columns.LabelSize);
            foreach (var line in stacked)
            {
                d.Text(d.Rect(new Rect2(left, top, span, pitch)), line, UiFonts.Title, size, cells.LabelColor, HorizontalAlignment.Left, true);
                top += pitch;
            }
            return;
        }

        var font = UiFonts.Title;
        var icon = row.Position.X + columns.Padding;
        var side = cells.Icon is null ? 0f : IconSide(row.Size.Y);
        var limit = row.End.X - columns.Padding - columns.RightInset;
        if (cells.Icon is { } texture)
        {
            var box = IconSide(row.Size.Y);
            var texel = texture.GetSize();
            // A zero box or an empty texture would divide by zero, so the icon is skipped. Its
            // column is still reserved below.
            if (box > 0f && texel.X > 0f && texel.Y > 0f)
            {
                // The texture is fitted by its tighter axis so it keeps its aspect ratio. A 128×64
                // texture in a 48 box scales by min(0.375, 0.75) to 48×24, then is centred in the
                // square and the row.
                var scale = Mathf.Min(box / texel.X, box / texel.Y);
                var size = texel * scale;
                d.Art(
                    d.Rect(new Rect2(icon + (box - size.X) / 2f, row.Position.Y + (row.Size.Y - size.Y) / 2f, size.X, size.Y)),
                    texture,
                    cells.IconModulate);
            }
            // The gap is added only when an icon exists, so rows without one start their text at
            // the padding.
            icon += side + IconGap;
        }
        var valueSize = d.FontPx(columns.ValueSize);
        var edge = limit;
        if (columns.DetailWidth > 0f)
        {
            if (cells.Detail.Length > 0)
            {
                d.Text(
                    d.Rect(new Rect2(edge - columns.DetailWidth, row.Position.Y, columns.DetailWidth, row.Size.Y)),
                    cells.Detail,
                    font,
                    valueSize,
                    cells.DetailColor,
                    HorizontalAlignment.Right,
                    false);
            }
            edge -= columns.DetailWidth;
        }
        var valueTop = edge;
        if (cells.Value.Length > 0)
        {
            // Without a fixed width, the value may take everything between the text start and the
            // detail.
            var width = columns.ValueWidth > 0 ? columns.ValueWidth : Mathf.Max(0f, edge - icon);
            // The value packs inside its column; the title's right is the value's left.
            var value = new Rect2(edge - width, row.Position.Y, width, row.Size.Y);
            // The returned width is in device pixels and is brought back to design units to
            // compare with the layout.
            var span = d.Text(d.Rect(value), cells.Value, font, valueSize, cells.ValueColor, columns.ValueAlign, false) / d.Scale;
            valueTop = columns.ValueAlign == HorizontalAlignment.Right ? edge - span
                : columns.ValueAlign == HorizontalAlignment.Center ? value.Position.X + (width - span) / 2f
                : value.Position.X;
            if (columns.ValueWidth > 0f)
            {
                // With a fixed value column, the title must stop at the column's left even when
                // the value text is shorter. This keeps titles in a table aligned.
                valueTop = Mathf.Min(valueTop, value.Position.X);
            }
        }
        else if (columns.ValueWidth > 0f)
        {
            // A fixed value column is reserved even when this row has no value, so titles line up
            // with rows that do.
            valueTop = edge - columns.ValueWidth;
        }
        if (cells.Label.Length == 0)
        {
            return;
        }
        // A 16-pixel gap separates the title from the value column whenever one is present.
        var reserved = cells.Value.Length > 0 || columns.ValueWidth > 0 ? 16 : 0;
        var labelSpan = Mathf.Max(1f, valueTop - icon - reserved);
        // A title too wide for its span shrinks to fit, no smaller than its floor.
        var labelSize = d.FontPx(columns.LabelSize);
        var labelWidth = UiFonts.Width(font, cells.Label, labelSize, true);
        // The shrink is proportional, clamped to LabelMinScale. With size 28, width 400 and 300
        // available, floor(28 × 300 / 400) = 21, which stays above the floor of FontPx(19.6). A
        // title still too wide is left to the text call's own fitting.
        if (labelWidth > labelSpan * d.Scale)
        {
            labelSize = System.Math.Max(
                d.FontPx(columns.LabelSize * LabelMinScale),
                (int)Mathf.Floor(labelSize * labelSpan * d.Scale / labelWidth));
        }
        if (cells.Note.Length == 0)
        {
            d.Text(
                d.Rect(new Rect2(icon, row.Position.Y, labelSpan, row.Size.Y)),
                cells.Label,
                font,
                labelSize,
                cells.LabelColor,
                HorizontalAlignment.Left,
                true);
            return;
        }
        // A title with a note under it: the pair sits centred in the row.
        var noteSize = d.FontPx(NoteSize);
        var titleHeight = font.GetHeight(labelSize) / d.Scale;
        var noteHeight = UiFonts.Body.GetHeight(noteSize) / d.Scale;
        // Title and note are centred together as one block. In a 60 row with heights 30 and 20,
        // the title starts 5 below the row's top.
        var titleTop = row.Position.Y + (row.Size.Y - titleHeight - noteHeight) / 2f;
        d.Text(
            d.Rect(new Rect2(icon, titleTop, labelSpan, titleHeight)),
            cells.Label,
            font,
            labelSize,
            cells.LabelColor,
            HorizontalAlignment.Left,
            true);
        d.Text(
            d.Rect(new Rect2(icon, titleTop + titleHeight, labelSpan, noteHeight)),
            cells.Note,
            UiFonts.Body,
            noteSize,
            cells.LabelColor with { A = cells.LabelColor.A * NoteAlpha },
            HorizontalAlignment.Left,
            false);
    }
}
