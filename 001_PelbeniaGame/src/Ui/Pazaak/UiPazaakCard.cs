using Godot;
using Pelbenia.Core.Game;
using Pelbenia.Core.World.Pazaak;
using Pelbenia.Game.Ui.Components;
using System;

namespace Pelbenia.Game.Ui.Pazaak;

/// A playing card drawn at the control's size. Faces with art sheets draw from
/// them; the rest are code-drawn: a coloured head carrying the sign, a foot in
/// the card's colours and the value in a well between them. There is also a back,
/// an empty slot look and an optional count badge in the corner.
[Tool, GlobalClass]
public partial class UiPazaakCard : UiControl
{
    private UiPazaakCardFace _face;
    private string _value = "";
    private string _count = "";
    private bool _dim;
    private bool _focused;
    private bool _selected;
    private bool _hovered;
    private bool _armed;

    /// The corners of the back's diamond, preallocated so drawing stays alloc-free.
    private readonly Vector2[] _diamond = new Vector2[4];

    /// The gold used by the special faces.
    public static readonly Color Gold = new(0.57254905f, 0.47843137f, 0.101960786f);

    /// True for the special faces, which share the gold colour.
    public static bool IsGold(UiPazaakCardFace face) =>
        face is UiPazaakCardFace.TieBreaker or UiPazaakCardFace.ValueChange or UiPazaakCardFace.Double
            or UiPazaakCardFace.Flip24 or UiPazaakCardFace.Flip36;

    /// The left button's down edge; the flag tells whether it was a double click.
    public event Action<UiPazaakCard, bool>? Pressed;

    /// A completed left click: the press landed on the card and was released on it.
    /// Distinct from [Pressed], which fires on the down edge.
    public event Action<UiPazaakCard>? Clicked;

    /// The right button. Whether the press means anything is the owner's to decide.
    public event Action<UiPazaakCard>? SecondaryPressed;

    /// The mouse entered the card.
    public event Action<UiPazaakCard>? Hovered;

    /// The drop edge: a card picked up by a [DragSource] let go over this one.
    public event Action<UiPazaakCard, UiPazaakCard>? Dropped;

    /// The position in the owner's collection, so a click and a drop can answer
    /// for the card and never its text.
    public int Index { get; set; }

    /// Whether this card offers itself to a drag.
    public bool DragSource { get; set; }

    /// Whether a dragged card can be let go on this one.
    public bool DropTarget { get; set; }

    [Export]
    public UiPazaakCardFace Face
    {
        get => _face;
        set => Change(ref _face, value);
    }

    /// The face text: `1`, `-3`, `2&4` and so on.
    [Export]
    public string Value
    {
        get => _value;
        set => Change(ref _value, value ?? "");
    }

    /// The corner badge. Empty hides it.
    [Export]
    public string Count
    {
        get => _count;
        set => Change(ref _count, value ?? "");
    }

    /// Greys and darkens the card, for one that cannot be played right now.
    [Export]
    public bool Dim
    {
        get => _dim;
        set => Change(ref _dim, value);
    }

    /// Draws the accent ring around the card.
    [Export]
    public bool Focused
    {
        get => _focused;
        set => Change(ref _focused, value);
    }

    /// Same ring as focus.
    [Export]
    public bool Selected
    {
        get => _selected;
        set => Change(ref _selected, value);
    }

    /// True while the pointer is over the card.
    public bool IsHovered => _hovered;

    /// Shows a card; `kind` picks the alternative spellings of [TextOf].
    public void Show(PazaakCard card, bool kind = false)
    {
        Face = FaceOf(card);
        // Empty and back faces never show text, even when the card has some.
        Value = Face is UiPazaakCardFace.Empty or UiPazaakCardFace.Back ? "" : TextOf(card, kind);
    }

    /// The face a card draws with. Cards of the other game go by their id alone;
    /// these map their specials onto the gold faces and ids outside the pack onto
    /// the back.
    public static UiPazaakCardFace FaceOf(PazaakCard card)
    {
        // An empty card always draws as the empty slot, whatever its id.
        if (card.IsEmpty) return UiPazaakCardFace.Empty;
        // Ids of the other game are mapped by id alone, where 18 to 27 is the Main face rather
        // than the specials.
        if (card.Game != GameKind.TSL) return FaceOf(card.Id);
        return card.Id switch
        {
            >= 0 and <= 5 => UiPazaakCardFace.Plus,
            >= 6 and <= 11 => UiPazaakCardFace.Minus,
            >= 12 and <= 17 => UiPazaakCardFace.PlusMinus,
            18 => UiPazaakCardFace.TieBreaker,
            19 => UiPazaakCardFace.Double,
            20 => UiPazaakCardFace.Flip24,
            21 => UiPazaakCardFace.Flip36,
            22 => UiPazaakCardFace.ValueChange,
            >= 23 and <= 32 => UiPazaakCardFace.MainTsl,
            _ => UiPazaakCardFace.Back,
        };
    }

    private static bool IsSplit(UiPazaakCardFace face) => face == UiPazaakCardFace.PlusMinus;

    /// A card's face by its id alone.
    public static UiPazaakCardFace FaceOf(int id) => id switch
    {
        -1 => UiPazaakCardFace.Empty,
        >= 0 and <= 5 => UiPazaakCardFace.Plus,
        >= 6 and <= 11 => UiPazaakCardFace.Minus,
        >= 12 and <= 17 => UiPazaakCardFace.PlusMinus,
        >= 18 and <= 27 => UiPazaakCardFace.Main,
        _ => UiPazaakCardFace.Back,
    };

    /// The same text as [PazaakCards.Text], except that with `kind` on the special
    /// cards read their short forms: `±1T`, `1±2`, `D`, `2&4` and `3&6`.
    public static string TextOf(PazaakCard card, bool kind = false)
    {
        // Only cards of this game have short forms; for any other id or game the text falls
        // through to PazaakCards.Text.
        if (kind && card.Game == GameKind.TSL) switch (card.Id)
        {
            case 18: return "±1T";
            case 22: return "1±2";
            case 19: return "D";
            case 20: return "2&4";
            case 21: return "3&6";
        }
        return PazaakCards.Text(card);
    }

    /// The font size at which the text fits the width, never below one pixel.
    private static int Fit(Font font, string text, int px, float width)
    {
        float have = font.GetStringSize(text, HorizontalAlignment.Left, -1, px).X;
        // Shrinks in proportion to the overshoot: text measuring 120px at size 30 for a width of
        // 80 gives (int)(30*80/120) = 20. The have > 0 test guards the division; text that already
        // fits keeps its size.
        return have > width && have > 0 ? Math.Max(1, (int)(px * width / have)) : px;
    }

    public override void _Ready()
    {
        // Stopping the mouse lets the card receive its own clicks, hovering and drops at runtime;
        // in the editor the filter is left as set.
        if (!Engine.IsEditorHint() && MouseFilter != MouseFilterEnum.Ignore) MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // In the editor hover and drag state are never tracked, so the drawn look there does not
        // depend on the pointer.
        if (Engine.IsEditorHint()) return;
        if (what == NotificationMouseEnter)
        {
            // Change records the new hover state before listeners hear of it, so IsHovered already
            // reads true inside Hovered.
            Change(ref _hovered, true);
            Hovered?.Invoke(this);
        }
        else if (what == NotificationMouseExit)
        {
            Change(ref _hovered, false);
        }
        else if (what == NotificationDragBegin)
        {
            // A drag that starts from a press disarms it, so letting go after the drag does not
            // also fire Clicked.
            _armed = false;
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        // A click is a press and a release, and it counts only if the release comes
        // where the press did.
        if (e is InputEventMouseButton up && !up.Pressed && up.ButtonIndex == MouseButton.Left)
        {
            // The press must have started on this card (_armed) and the release must fall inside
            // its own rect, so a press that drifts off and is let go elsewhere never counts as a
            // click.
            bool landed = _armed && new Rect2(Vector2.Zero, Size).HasPoint(up.Position);
            _armed = false;
            if (landed)
            {
                AcceptEvent();
                Clicked?.Invoke(this);
            }
            return;
        }
        if (e is not InputEventMouseButton mb || !mb.Pressed) return;
        if (mb.ButtonIndex == MouseButton.Left)
        {
            AcceptEvent();
            _armed = true;
            Pressed?.Invoke(this, mb.DoubleClick);
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            AcceptEvent();
            SecondaryPressed?.Invoke(this);
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Returning default refuses the drag, so empty slots and cards not marked as sources can
        // never be picked up.
        if (!DragSource || _face == UiPazaakCardFace.Empty) return default;
        var preview = new UiPazaakCard { Face = _face, Value = _value, Size = Size, MouseFilter = MouseFilterEnum.Ignore };
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
        holder.AddChild(preview);
        // The preview lives outside this control's transform, so it is scaled by this card's
        // canvas scale to look the same size as the card under the pointer.
        float scale = GetGlobalTransformWithCanvas().X.Length();
        holder.Scale = new Vector2(scale, scale);
        // Puts the pointer at the preview's centre.
        preview.Position = -Size / 2;
        SetDragPreview(holder);
        return this;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        DropTarget && data.VariantType == Variant.Type.Object
        && data.AsGodotObject() is UiPazaakCard;

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // Reports the dragged card first and this card, the target, second.
        if (data.AsGodotObject() is UiPazaakCard from) Dropped?.Invoke(from, this);
    }

    /// The dim look applied to a colour: pulled toward its grey and darkened, with
    /// its alpha kept. Every draw that sets its own colour goes through this so a
    /// dimmed card stays dim throughout.
    private Color Tone(Color c)
    {
        if (!_dim) return c;
        float luminance = c.Luminance;
        // Moves 60% of the way toward the colour's own grey, keeping alpha, before darkening by
        // 45%.
        var pulled = c.Lerp(new Color(luminance, luminance, luminance, c.A), 0.6f);
        var darkened = pulled.Darkened(0.45f);
        // Alpha is set back explicitly so translucent parts such as the empty slot fill keep their
        // transparency when dimmed.
        darkened.A = c.A;
        return darkened;
    }

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        var bounds = d.Rect(new Rect2(Vector2.Zero, Size));
        float w = bounds.Size.X, h = bounds.Size.Y;
        // The corner radius, scaled off the width.
        float radius = MathF.Round(w * 0.12f);
        int stroke = d.Stroke(2f);
        var panel = UiStyle.Color(UiColorRole.Panel);
        // The empty slot below overrides this with a faint alpha of its own.
        panel.A = 1f; // The rect itself is opaque.

        switch (_face)
        {
            case UiPazaakCardFace.Empty:
                // An empty slot: a faint panel with its outline.
                d.Box(bounds, panel with { A = 0.35f }, Tone(UiStyle.Color(UiColorRole.FadedBorder)), stroke, radius);
                break;
            default:
                // Art takes priority; code drawing runs only when the face has no art sheets.
                if (DrawArt(d, bounds, _face)) break;
                if (_face == UiPazaakCardFace.Back) DrawBack(d, bounds, radius, stroke, panel);
                else DrawFace(d, bounds, w, h, radius, stroke, panel);
                break;
        }

        // The count badge, overlapping the card's bottom-right corner.
        if (_count.Length > 0)
        {
            float side = MathF.Round(h * 0.2f);
            // Wide enough for a two digit count even when the draw box is square.
            float width = MathF.Max(side, MathF.Round(side * 0.55f * (_count.Length + 1)));
            // Shifted right by 8% of the width and down by 35% of its height so it overhangs the
            // card's corner.
            var badge = new Rect2(bounds.End.X - width + MathF.Round(w * 0.08f),
                                  bounds.End.Y - side + MathF.Round(side * 0.35f), width, side);
            d.Box(badge, panel, Tone(UiStyle.Color(UiColorRole.Accent)), stroke, side / 2);
            d.Text(badge, _count, UiStyle.Font(UiFontRole.Title), d.FontPx(Size.Y * 0.13f), Tone(UiStyle.Color(UiColorRole.TitleText)), HorizontalAlignment.Center);
        }

        if (_focused || _selected)
        {
            var state = UiStyle.State(_focused, _selected);
            int halo = d.Stroke(UiStyle.StateStroke(state, 2f));
            // The halo is added so the ring's inner edge keeps a whole-pixel gap from the card at
            // any stroke width.
            float gap = MathF.Round(d.Px(4f)) + halo; // Rounded so the ring ends whole px from the edge.
            // The ring's radius grows with the gap so it stays parallel to the card's rounded
            // corners.
            d.Box(bounds.Grow(gap), Colors.Transparent, UiStyle.BorderColor(state, UiColorRole.Accent, UiColorRole.FadedBorder), halo, MathF.Round(w * 0.075f) + gap);
        }
    }

    /// The face's art sheets, when this face has them; code drawing is the fallback
    /// for the rest. Split faces showing a negative value draw their art turned.
    private bool DrawArt(UiDraw d, Rect2 r, UiPazaakCardFace face)
    {
        // The art is requested at the card's rounded pixel height.
        var (front, over) = UiPazaakArt.Card(face, (int)MathF.Round(r.Size.Y));
        if (front == null && over == null) return false;

        // Only the split face flips, and only when its value text begins with a minus sign.
        bool flip = IsSplit(face) && _value.StartsWith('-');
        if (front != null)
            if (flip) d.TextureTurned(r, front, Tone(FaceColor(face)));
            else d.Texture(r, front, Tone(FaceColor(face)));
        if (over != null)
            if (flip) d.TextureTurned(r, over, Tone(new Color(1f, 1f, 1f)));
            else d.Texture(r, over, Tone(new Color(1f, 1f, 1f)));

        // The face carries a well whose width the number is fitted to.
        if (_value.Length > 0 && face != UiPazaakCardFace.Back)
        {
            var scale = r.Size / UiPazaakArt.CardViewBox;
            var well = UiPazaakArt.ValueBox;
            var place = new Rect2(r.Position + well.Position * scale, well.Size * scale);
            var font = UiStyle.Font(UiFontRole.Title);
            // Size 40 is in the art's view-box units and is scaled by the card's vertical scale,
            // never below one pixel, then fitted to the well's width.
            DrawValue(d, place, font, Math.Max(1, (int)MathF.Round(40f * scale.Y)), place.Size.X);
        }
        return true;
    }

    /// The face's value, fitted to the given width. A paired value such as `2&4`
    /// draws its two numbers around a smaller ampersand.
    private void DrawValue(UiDraw d, Rect2 rect, Font font, int px, float width)
    {
        var ink = Tone(UiStyle.Color(UiColorRole.BodyText));
        int join = _value.IndexOf('&');
        if (join < 0)
        {
            d.Text(rect, _value, font, Fit(font, _value, px, width), ink, HorizontalAlignment.Center);
            return;
        }
        // The pair is measured as a whole and shrunk together when it runs wide.
        var mono = UiStyle.Font(UiFontRole.Mono);
        string left = _value[..join], right = _value[(join + 1)..];
        float Measure(int size) => font.GetStringSize(left, HorizontalAlignment.Left, -1, size).X
            + mono.GetStringSize("&", HorizontalAlignment.Left, -1, (int)(size * 0.75f)).X
            + font.GetStringSize(right, HorizontalAlignment.Left, -1, size).X;
        float measure = Measure(px);
        // One proportional shrink for the whole pair, then a re-measure, because the ampersand's
        // size is derived from px and truncation changes it.
        if (measure > width && measure > 0) { px = Math.Max(1, (int)(px * width / measure)); measure = Measure(px); }
        // Centres the measured pair in the rect; the three parts are then laid left to right from
        // this start.
        float start = rect.Position.X + (rect.Size.X - measure) / 2;
        float leftWidth = font.GetStringSize(left, HorizontalAlignment.Left, -1, px).X;
        // The ampersand is three quarters of the number size and at least one pixel, matching what
        // Measure assumed.
        int ampersand = Math.Max(1, (int)(px * 0.75f));
        float joinWidth = mono.GetStringSize("&", HorizontalAlignment.Left, -1, ampersand).X;
        d.Text(new Rect2(start, rect.Position.Y, leftWidth, rect.Size.Y), left, font, px, ink, HorizontalAlignment.Center);
        d.Text(new Rect2(start + leftWidth, rect.Position.Y, joinWidth, rect.Size.Y), "&", mono, ampersand, ink, HorizontalAlignment.Center);
        d.Text(new Rect2(start + leftWidth + joinWidth, rect.Position.Y, rect.End.X - start - leftWidth - joinWidth, rect.Size.Y),
            right, font, px, ink, HorizontalAlignment.Left);
    }

    /// The tint a face's art is drawn in.
    private Color FaceColor(UiPazaakCardFace face) => face switch
    {
        UiPazaakCardFace.Plus => UiStyle.Color(UiColorRole.CardPlus),
        UiPazaakCardFace.Minus => UiStyle.Color(UiColorRole.CardMinus),
        UiPazaakCardFace.PlusMinus => UiStyle.Color(_value.StartsWith('-') ? UiColorRole.CardMinus : UiColorRole.CardPlus),
        UiPazaakCardFace.Main or UiPazaakCardFace.MainTsl => UiStyle.Color(UiColorRole.CardMain),
        _ => IsGold(face) ? Gold : UiStyle.Color(UiColorRole.Accent), // The specials are gold.
    };

    /// The code-drawn face: a dark card in its colour's rim, a coloured head with
    /// the sign, a coloured foot, and the value's well between them.
    private void DrawFace(UiDraw d, Rect2 r, float w, float h, float radius, int stroke, Color panel)
    {
        var plus = UiStyle.Color(UiColorRole.CardPlus);
        var minus = UiStyle.Color(UiColorRole.CardMinus);
        bool negative = _value.StartsWith('-');
        bool split = IsSplit(_face);
        var card = _face switch
        {
            UiPazaakCardFace.Plus => plus,
            UiPazaakCardFace.Minus => minus,
            _ when split => negative ? minus : plus,
            _ when IsGold(_face) => Gold,
            _ => UiStyle.Color(UiColorRole.CardMain),
        };
        var colour = Tone(card);
        // The dark fill comes from the already toned colour, so a dimmed card's body dims with it.
        var ink = colour.Darkened(0.72f);

        d.Box(r, ink, colour, stroke, radius);
        float headHeight = MathF.Round(h * 0.26f);
        var head = new Rect2(r.Position, new Vector2(w, headHeight));
        // Only the top corners are rounded so the head sits flush with the card's top edge.
        d.Box(head, colour, colour, 0, radius, radius, 0, 0);

        // The sign, big and white, centred in the head.
        string symbol = _face switch
        {
            UiPazaakCardFace.Plus => "+",
            UiPazaakCardFace.Minus => "-",
            _ when split => "±",
            _ => "",
        };
        var sign = Tone(new Color(1f, 1f, 1f));
        if (symbol.Length > 0)
            d.Text(head, symbol, UiStyle.Font(UiFontRole.Title), d.FontPx(Size.Y * 0.27f), sign, HorizontalAlignment.Center);

        // The foot: split faces show the minus colour on the left and the plus
        // colour on the right; the others take their own colour.
        float bodyHeight = MathF.Round(h * 0.13f);
        var body = new Rect2(r.Position.X, r.End.Y - bodyHeight, w, bodyHeight);
        if (split)
        {
            float half = MathF.Round(w / 2);
            // Each half rounds only its own outer bottom corner so the two halves meet square in
            // the middle.
            d.Box(new Rect2(body.Position, new Vector2(half, bodyHeight)), Tone(minus), Tone(minus), 0, 0, 0, 0, radius);
            d.Box(new Rect2(body.Position.X + half, body.Position.Y, w - half, bodyHeight), Tone(plus), Tone(plus), 0, 0, 0, radius, 0);
        }
        else d.Box(body, colour, colour, 0, 0, 0, radius, radius);

        // The rim is drawn again after the head and foot so their fills do not cover the outline.
        d.Box(r, Colors.Transparent, colour, stroke, radius);

        // The value, fitted to its well between the head and the foot.
        float wellWidth = MathF.Round(w * 0.74f), wellHeight = MathF.Round(h * 0.34f);
        var font = UiStyle.Font(UiFontRole.Title);
        // Centres the well vertically in the space left between the head and the foot.
        float wellTop = r.Position.Y + headHeight + MathF.Round((h - headHeight - bodyHeight - wellHeight) / 2);
        var well = new Rect2(r.Position.X + MathF.Round((w - wellWidth) / 2), wellTop, wellWidth, wellHeight);
        d.Box(well, panel, colour.Lightened(0.15f), stroke, MathF.Round(wellHeight * 0.22f));
        // Fitted to 92% of the well so the value keeps a margin from the well's border.
        DrawValue(d, well, font, d.FontPx(Size.Y * 0.24f), well.Size.X * 0.92f);
    }

    /// The back when no art is available: a muted panel, an inner frame and a
    /// diamond in the middle.
    private void DrawBack(UiDraw d, Rect2 r, float radius, int stroke, Color panel)
    {
        var border = Tone(UiStyle.Color(UiColorRole.FadedBorder));
        var accent = Tone(UiStyle.Color(UiColorRole.Accent));
        d.Box(r, panel.Lerp(border, 0.35f), accent, stroke, radius);

        var frame = r.Grow(-MathF.Round(r.Size.X * 0.1f));
        // The frame's radius shrinks by the inset, so its corners stay concentric with the card's
        // and never go below zero.
        d.Box(frame, Colors.Transparent, border, stroke, MathF.Max(0, radius - (r.Size.X - frame.Size.X) / 2));

        // The translucent diamond, at a card's size.
        var centre = r.GetCenter();
        // The diamond is 40% of the width across and 32% of the height tall, so it keeps the
        // card's proportions.
        float across = r.Size.X * 0.2f, down = r.Size.Y * 0.16f;
        _diamond[0] = centre + new Vector2(0, -down);
        _diamond[1] = centre + new Vector2(across, 0);
        _diamond[2] = centre + new Vector2(0, down);
        _diamond[3] = centre + new Vector2(-across, 0);
        d.Polygon(_diamond, accent with { A = accent.A * 0.55f });
    }
}
