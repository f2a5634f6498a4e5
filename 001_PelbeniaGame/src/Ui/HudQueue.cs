/*
 * Draws a queue of up to four action icons: a band shaped like an arrow pointing right, with small
 * badges for later entries laid out leftward inside it, and a rounded box past the tip holding the
 * first entry. Callers push state through Set, which keeps icon references and asks for a redraw
 * only when something drawn has changed. _Draw rebuilds every shape from the exported sizes on
 * each redraw. A left press followed by a release, while shown and interactive, raises Clicked.
 */
using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui
{
    [Tool]
    [GlobalClass]
    public partial class HudQueue : UiControl
    {
        /// <summary>
        /// Slot 0 is the large step box and slots 1 to 3 are badges; icons past this count are
        /// never fetched or stored.
        /// </summary>
        public const int Slots = 4;

        [Export(PropertyHint.Range, "16,160,1")] public float SlotSize { get; set; } = 88;
        [Export(PropertyHint.Range, "8,120,1")] public float SmallIconSize { get; set; } = 36;
        [Export(PropertyHint.Range, "0,400,1")] public float ArrowLength { get; set; } = 180;
        [Export(PropertyHint.Range, "8,120,1")] public float BandHeight { get; set; } = 54;

        /// <summary>
        /// Holds the icon from the last Set for each slot, compared by reference so only a
        /// different texture object counts as a change.
        /// </summary>
        private readonly Texture2D?[] _icons = new Texture2D?[Slots];
        private int _count;
        private bool _active;
        private bool _shown;
        private bool _interactive;
        private bool _pressed;

        /// <summary>
        /// Static scratch buffers shared by all instances and refilled on every _Draw, so drawing
        /// allocates no arrays.
        /// </summary>
        private static readonly Vector2[] Band = new Vector2[5];
        private static readonly Vector2[] Outline = new Vector2[5];
        private static readonly Vector2[] Marker = new Vector2[3];
        private static readonly Vector2[] MarkerOutline = new Vector2[4];

        public event Action? Clicked;

        /// <summary>
        /// With the defaults, 180 + 10 + 88 = 278.
        /// </summary>
        public float Width => ArrowLength + 10f + SlotSize;

        /// <summary>
        /// In the editor, mouse input is ignored, so Clicked can fire only in a running game.
        /// </summary>
        public override void _Ready() { MouseFilter = Engine.IsEditorHint() ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop; }

        public void Set(bool shown, bool interactive, int count, bool active, Func<int, Texture2D?> icon)
        {
            // Hiding forces count to 0, so the loop below clears every slot to null.
            if (!shown)
                count = 0;
            _interactive = shown && interactive;
            // Clears a press that was still held, so a release arriving after interactivity
            // returns does not raise Clicked.
            if (!_interactive)
                _pressed = false;

            bool dirty = shown != _shown || count != _count || active != _active;
            for (int i = 0; i < Slots; i++)
            {
                // The icon callback is asked only for indices below count and below Slots.
                Texture2D? texture = i < count ? icon(i) : null;
                if (!ReferenceEquals(texture, _icons[i]))
                {
                    _icons[i] = texture;
                    dirty = true;
                }
            }

            _shown = shown;
            _count = count;
            _active = active;

            if (dirty)
                QueueRedraw();
        }

        /// <summary>
        /// When not interactive the hit test fails, so clicks fall through to controls underneath.
        /// </summary>
        public override bool _HasPoint(Vector2 point) => _interactive && new Rect2(Vector2.Zero, Size).HasPoint(point);
        public bool Interactive => _interactive;

        public override void _Draw()
        {
            // The editor still draws a hidden queue so its layout can be previewed.
            if (!_shown && !Engine.IsEditorHint())
                return;

            UiDraw dc = UiDraw.Begin(this);
            float cy = Size.Y / 2f;
            int stroke = dc.Stroke(2f);
            int thick = dc.Stroke(3f);
            Color edge = UiStyle.Color(UiColorRole.Accent);
            Color arrowEdge = UiStyle.Color(UiColorRole.Combat);

            float halfBand = BandHeight / 2f;
            float stemHalf = halfBand * 0.75f;
            Vector2 bandTopLeft = dc.Point(new Vector2(0, cy - halfBand));
            Vector2 bandTopStem = dc.Point(new Vector2(ArrowLength - stemHalf, cy - halfBand));
            Vector2 bandTip = dc.Point(new Vector2(ArrowLength, cy));
            Vector2 bandBotStem = dc.Point(new Vector2(ArrowLength - stemHalf, cy + halfBand));
            Vector2 bandBotLeft = dc.Point(new Vector2(0, cy + halfBand));
            Band[0] = bandTopLeft;
            Band[1] = bandTopStem;
            Band[2] = bandTip;
            Band[3] = bandBotStem;
            Band[4] = bandBotLeft;
            dc.Polygon(Band, UiStyle.Color(UiColorRole.Panel));

            float lip = stroke * 0.5f;
            // Along the slanted edge, a vertical inset of lip equals a horizontal shift of lip
            // times edge length over rise. With default sizes the run is 20.25 and the rise is 27,
            // giving a length of 33.75 and bpR = lip × 1.25. Max(1) keeps the divisor from
            // reaching zero.
            float bxR = Math.Max(1f, bandTip.X - bandTopStem.X);
            float bYR = Math.Max(1f, bandTip.Y - bandTopStem.Y);
            float bpR = lip * MathF.Sqrt(bxR * bxR + bYR * bYR) / bYR;
            Outline[0] = new Vector2(bandTopLeft.X, bandTopLeft.Y + lip);
            Outline[1] = new Vector2(bandTopStem.X, bandTopStem.Y + lip);
            Outline[2] = new Vector2(bandTip.X - bpR, bandTip.Y);
            Outline[3] = new Vector2(bandBotStem.X, bandBotStem.Y - lip);
            Outline[4] = new Vector2(bandBotLeft.X, bandBotLeft.Y - lip);
            dc.Polyline(Outline, edge, stroke);

            // The marker's tip sits 2 units left of where the band starts to narrow.
            Vector2 arrowTipPos = dc.Point(new Vector2(ArrowLength - stemHalf - 2f, cy));
            float arrowHalf = dc.Px(9f);
            float arrowHeight = dc.Px(8f);
            Marker[0] = arrowTipPos;
            Marker[1] = new Vector2(arrowTipPos.X - arrowHalf, arrowTipPos.Y - arrowHeight);
            Marker[2] = new Vector2(arrowTipPos.X - arrowHalf, arrowTipPos.Y + arrowHeight);
            dc.SmoothPolygon(Marker, MarkerOutline, arrowEdge);

            // The badges of the next actions grow to the left, apart from the wedge.
            float badgesRight = ArrowLength - stemHalf - 2f - 9f - 6f;
            // Starts at 1 because slot 0 is drawn in the step box instead.
            for (int i = 1; i < _count && i < Slots; i++)
            {
                Texture2D? icon = _icons[i];
                if (icon == null)
                    continue;
                // With the defaults, badgesRight is 142.75, so badge 1 spans 106.75 to 142.75 and
                // badge 2 spans 66.75 to 102.75, leaving a gap of 4.
                float x = badgesRight - i * SmallIconSize - (i - 1) * 4;
                dc.Texture(dc.Rect(new Rect2(x, cy - SmallIconSize / 2f, SmallIconSize, SmallIconSize)), icon, Colors.White);
            }

            Rect2 stepRect = dc.Rect(new Rect2(this.ArrowLength + 10f, cy - SlotSize / 2f, SlotSize, SlotSize));
            float stepRadius = dc.Px(20f);
            // Only the fill is drawn here; the border at the end goes over the icon.
            dc.Box(stepRect, UiStyle.Color(UiColorRole.Panel), default, 0, stepRadius);
            if (_count > 0)
            {
                Texture2D? stepIcon = _icons[0];
                if (stepIcon != null)
                {
                    Rect2 inner = stepRect.Grow(-thick - dc.Px(6f));
                    // Shrinks the corner radius to match the inset rectangle, and never lets it go
                    // below zero.
                    float inset = Math.Max(0f, stepRadius - thick - dc.Px(4f));
                    // An inactive first entry is shown at a quarter of its full opacity.
                    dc.RoundedTexture(inner, stepIcon, new Color(1f, 1f, 1f, _active ? 1f : 0.25f), inset, inset, inset, inset);
                }
            }
            dc.Box(stepRect, default, arrowEdge, thick, stepRadius);
        }

        public override void _GuiInput(InputEvent @event)
        {
            if (!_interactive)
                return;
            if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
            {
                if (button.Pressed)
                    _pressed = true;
                else if (_pressed)
                {
                    _pressed = false;
                    Clicked?.Invoke();
                }
                // Every left-button event is consumed, whether it is a press or a release.
                AcceptEvent();
            }
        }
    }
}
