using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Game.Launcher;
using Godot;

namespace Pelbenia.Game.Gui
{
    /// <summary>
    ///     Cooperative-mode SCROLLBAR / LINE_UP / LINE_DOWN or SCROLLTHUMB: up/down buttons around a thumb that tracks the
    ///     list position. A press on an arrow fires Scrolled, and the list that moves redraws both. Mode 1 draws the
    ///     arrows with a clock-driven fade and shows only those the list position allows; only mode 0 draws the border
    ///     and the thumb.
    /// </summary>
    [Tool]
    [GlobalClass]
    public partial class GuiScrollBar : GuiControlNode
    {
        private ScrollValues _values = new(1, 1, 1);

        /// <summary>Set the list's range (reference WM_SCROLLBARSETRANGE + redraw).</summary>
        public void SetRange(ScrollValues values)
        {
            _values = values;
            // A range of one page or less hides the bar entirely.
            Visible = values.Max > 1;
            QueueRedraw();
        }

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
        }

        public override void _Process(double delta)
        {
            using var _ = Profiler.Scope("GuiListBox");
            // This redraws every frame while visible, because the arrow fade follows the clock
            // rather than any event.
            if (IsVisibleInTree()) QueueRedraw();
        }

        public override void _GuiInput(InputEvent @event)
        {
            if (@event is InputEventMouseButton { Pressed: true } button && button.ButtonIndex == MouseButtons.Primary)
            {
                // Both arrow buttons are square with side equal to the bar width. A press between
                // them scrolls nothing.
                var arrow = Size.X;
                if (button.Position.Y < arrow)
                    Scrolled?.Invoke(-1);
                else if (button.Position.Y > Size.Y - arrow)
                    Scrolled?.Invoke(1);
                // It is accepted even between the arrows, so the press never reaches controls
                // underneath.
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            var arrow = Size.X;
            var mode0 = Definition.DrawMode == 0;
            var track = new Rect2(0, arrow, Size.X, Size.Y - 2 * arrow);
            if (mode0 && Definition.Border is { } border)
                DrawEdgeFrame(border, track);

            if (Definition.Dir is { } dir && Resources.Texture(dir.Image) is { } arrowTexture)
            {
                var modulate = new Color(1, 1, 1,
                    ScrollBarGeometry.ArrowAlpha(Time.GetTicksMsec() / 1000.0));
                // Mode 0 always shows both arrows; mode 1 asks the list position which ones apply.
                var (showUp, showDown) = mode0
                    ? (true, true)
                    : ScrollBarGeometry.Mode1Arrows(_values);
                if (showUp)
                    Piece(arrowTexture, Vector2.Zero,
                        0, Vector2.One, new Vector2(arrow, arrow), modulate);
                if (showDown)
                    Piece(arrowTexture, new Vector2(0, Size.Y),
                        0, new Vector2(1, -1), new Vector2(arrow, arrow), modulate);
            }

            // Mode 1 stops after the arrows; border and thumb belong to mode 0 only.
            if (!mode0 || Definition.Thumb is not { } thumb) return;
            // Scale divides the height below, so zero or negative scale draws no thumb.
            if (Resources.Texture(thumb.Image) is not { } thumbTexture || Scale <= 0) return;
            var inset = Definition.Border is { } bdr
                ? ScrollBarGeometry.Inset(bdr.Dimension, bdr.InnerOffset) : 0;
            var width = Definition.Extent.Width;
            // Thumb math works in unscaled units. For example, Size.Y 300 at Scale 2 gives height
            // 150. With width 10 and inset 2, top is 12 and range is 150 - 20 - 4 = 126.
            var height = Mathf.RoundToInt(Size.Y / Scale);
            var top = width + inset;
            var range = height - 2 * width - 2 * inset;
            var (gy, gh) = ScrollBarGeometry.Thumb(top, range, _values);
            // A zero-height thumb (nothing to scroll) is not drawn.
            if (gh <= 0) return;
            var trackRect = Snap(track);
            // The rail keeps the border's inner inset on both sides: the C++ thumb band is the
            // clipped window's full client width with no rail, so SCROLLBAR_DIM restates the
            // inset's pixels there; here the rail is the track itself and the inset applies.
            var railInset = inset > 0 ? Mathf.Max(1f, Mathf.Round(inset * Scale)) : 0f;
            // gy and gh are unscaled and converted back to pixels here. The rail is snapped like
            // the track so they share edges.
            var railRect = Snap(new Rect2(trackRect.Position.X + railInset, gy * Scale,
                trackRect.Size.X - 2 * railInset, gh * Scale));
            DrawTextureRect(thumbTexture, railRect, false);
        }

        /// <summary>Fired with -1 for a press on the up arrow and 1 for a press on the down arrow.</summary>
        public event System.Action<int> Scrolled;
    }

    /// <summary>
    ///     Keeps the last pointer position seen in any mouse input, independent of the engine's per-control tracking.
    /// </summary>
    [Tool]
    [GlobalClass]
    public partial class PointerTracker : Node
    {
        /// <summary>The tracked position, nil until the first mouse input.</summary>
        public Vector2? Position { get; private set; }

        public override void _Input(InputEvent @event)
        {
            if (@event is InputEventMouse mouse) Position = mouse.Position;
        }
    }

    /// <summary>
    ///     The reference's pointer memory around modal screens: it saves the position + control on a modal dialog and
    ///     restores both when dismissed. A nil saved position on restore touches nothing.
    /// </summary>
    public static class GuiPointer
    {
        /// <summary>Saved absolute position + control instance id; a nil position touches nothing.</summary>
        private static Vector2? _saved;
        private static ulong _savedControl;

        /// <summary>
        ///     Save the absolute position + control for Restore. When that control was last warped under the pointer,
        ///     the saved position is where the warp put it; otherwise it is the viewport's mouse position.
        /// </summary>
        public static void Save(Viewport viewport, GuiControlNode? under)
        {
            _savedControl = under != null && GodotObject.IsInstanceValid(under)
                ? under.GetInstanceId() : 0;
            // The recorded warp point is used instead of the viewport's reading only when the
            // saved control is the one last warped onto.
            _saved = _savedControl != 0 && _savedControl == _warpedOnto
                ? _warpedTo : viewport.GetMousePosition();
        }

        /// <summary>
        ///     Tell the control holding the pointer that it loses it to a modal panel; a panel already containing its
        ///     holder is left alone. Returns null when there is nothing to announce.
        /// </summary>
        public static GuiControlNode? PushModal(Control panel)
        {
            var holder = GuiControlNode.PointerControl;
            // When the holder sits inside the modal panel, it keeps the pointer and is not told it
            // left.
            if (holder == null || !GodotObject.IsInstanceValid(holder) || panel.IsAncestorOf(holder)) return null;
            holder.PointerLeft();
            return holder;
        }

        private static ulong _warpedOnto;
        private static Vector2 _warpedTo;

        /// <summary>
        ///     Warp the pointer to the center of a control and record it as live there (editor tool switches). The
        ///     warp itself is skipped while the window runs in the background.
        /// </summary>
        /// <param name="silent">Passed on to the control's PointerArrived.</param>
        public static void WarpOnto(Viewport viewport, GuiControlNode control, bool silent)
        {
            // This is the control's center in canvas coordinates, the space WarpMouse takes.
            var point = control.GetGlobalTransformWithCanvas() * (control.Size / 2);
            Warp(viewport, point);
            _warpedOnto = control.GetInstanceId();
            _warpedTo = point;
            control.PointerArrived(silent);
        }

        /// <summary>
        ///     Restore the pointer to its saved position once, announcing it to the saved control when that control is
        ///     still visible under it. Returns false when nothing was saved.
        /// </summary>
        public static bool Restore(Viewport viewport)
        {
            if (_saved is not { } point) return false;
            var controlId = _savedControl;
            // Cleared before warping, so a second Restore returns false and moves nothing.
            _saved = null;
            _savedControl = 0;
            Warp(viewport, point);
            // The hit test uses the same canvas transform as WarpOnto, so a pointer restored onto
            // a control's center lands inside it.
            if (controlId != 0 && GodotObject.InstanceFromId(controlId) is GuiControlNode control
                && control.IsVisibleInTree()
                && (control.GetGlobalTransformWithCanvas()
                        * new Rect2(Vector2.Zero, control.Size)).HasPoint(point))
            {
                control.PointerArrived(false);
                ConsoleLog.Print($"pointer: restored onto {control.Name}");
            }
            else
            {
                ConsoleLog.Print("pointer: restored");
            }
            return true;
        }

        public static void Warp(Viewport viewport, Vector2 point)
        {
            // The recorded warp point and announcements still happen while in the background; only
            // the OS pointer stays put.
            if (!NativeWindow.Background) viewport.WarpMouse(point);
        }
    }

    /// <summary>GuiFont with its texture and measured - and cached - capital ink height.</summary>
    public sealed record GuiFontSheet(GuiFont Font, Texture2D Texture)
    {
        private (float Top, float Bottom)? _capitalInk;

        /// <summary>
        ///     Inked top..bottom of "A".."Z" in the sheet, taken as the most common value across the letters so that
        ///     a single glyph trimmed differently does not shift the label's vertical centering.
        /// </summary>
        public (float Top, float Bottom) CapitalInk => _capitalInk ??= MeasureCapitalInk();

        private (float Top, float Bottom) MeasureCapitalInk()
        {
            var ink = new List<int>();
            var bottoms = new List<int>();
            if (Texture.GetImage() is { } sheet)
            {
                // GetPixel needs uncompressed data.
                if (sheet.IsCompressed()) sheet.Decompress();
                var width = sheet.GetWidth();
                var height = sheet.GetHeight();
                for (var c = 'A'; c <= 'Z'; c++)
                {
                    if (Font.Glyph(c) is not { } glyph) continue;
                    var left = (int)MathF.Round(glyph.U0 * width);
                    var right = (int)MathF.Round(glyph.U1 * width);
                    var bakedTop = (int)MathF.Round((1 - glyph.VTop) * height);
                    var bakedBottom = (int)MathF.Round((1 - glyph.VBottom) * height);
                    var inkTop = int.MaxValue;
                    var inkBottom = int.MinValue;
                    // V runs upward and image rows run downward, hence the 1 - V above. For
                    // example, VTop 0.75 on a 256-row sheet gives bakedTop 64. The rows are
                    // clamped to the image.
                    for (var y = Math.Max(0, bakedTop); y < Math.Min(height, bakedBottom); y++)
                    {
                        for (var x = Math.Max(0, left); x < Math.Min(width, right); x++)
                        {
                            var pixel = sheet.GetPixel(x, y);
                            // A pixel counts as ink only when alpha times its brightest channel
                            // reaches 0.4, so faint edges and dark outline pixels are ignored. The
                            // first ink pixel is enough for a row, since only which rows hold ink
                            // matters.
                            if (pixel.A * Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) >= 0.4f)
                            {
                                // Offsets are relative to the glyph's own top, and the bottom is
                                // exclusive. Ink on rows 3 through 14 gives (3, 15).
                                inkTop = Math.Min(inkTop, y - bakedTop);
                                inkBottom = Math.Max(inkBottom, y - bakedTop + 1);
                                break;
                            }
                        }
                    }
                    // A glyph with no ink keeps MaxValue above MinValue and is left out of the
                    // vote.
                    if (inkTop <= inkBottom)
                    {
                        ink.Add(inkTop);
                        bottoms.Add(inkBottom);
                    }
                }
            }

            // With no sheet image or no inked capital, the whole font height is used.
            if (ink.Count == 0) return (0, Font.Height);
            // This returns the modal inked top..bottom across the capital glyphs.
            int Mode(List<int> values) => values.GroupBy(v => v).OrderByDescending(r => r.Count()).ThenBy(s => s.Key).First().Key;
            return (Mode(ink), Mode(bottoms));
        }
    }

    /// <summary>
    ///     One horizontal run of a CvBorderSty edge line: Length pixels from Start, Height rows tall, drawn in Color.
    /// </summary>
    public sealed record EdgeLineInfo(int Start, int Length, int Height, Color Color);
}
