using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

// A vertical meter: a track whose ends bow out to the right, shaded along a colour
// spectrum, with a dart marking `Value`. `_top`/`_bottom` caption the two ends
// (Light/Dark by default).
[Tool, GlobalClass]
public partial class UiAlignmentMeter : UiControl
{
    // The dart's position: 0 at the bottom of the track, 1 at the top.
    private float _value = 0.5f;

    // The captions, centred over the top and bottom ends of the track.
    private string _top = "Light";
    private string _bottom = "Dark";

    private float _trackWidth = 32f;
    // How far the track's ends bow out from its middle, in unscaled px (see `CentreX`).
    private float _bow = 34f;
    private float _outline = 2f;
    private int _captionSize = 21;
    // The caption stroke, in unscaled px; `0` is bare.
    private float _captionOutline = 3f;

    // The track is drawn as `Segments` shaded quads every frame, so the points and colours
    // live in fixed static arrays sized to it (a steady-state display allocates nothing).
    private const int Segments = 40;
    // How far the dart reaches into the track, as a fraction of the track width.
    private const float DartOverlap = 0.25f;
    /// <summary>
    /// These are shared by every meter. Each `_Draw` writes every element it reads before drawing
    /// with it.
    /// </summary>
    private static readonly Vector2[] Band = new Vector2[(Segments + 1) * 2];
    private static readonly Color[] BandColors = new Color[(Segments + 1) * 2];
    /// <summary>
    /// One slot longer than `Band`, so the first point can be repeated to close the ring.
    /// </summary>
    private static readonly Vector2[] BandOutline = new Vector2[(Segments + 1) * 2 + 1];
    private static readonly Vector2[] Quad = new Vector2[4];
    private static readonly Color[] QuadColors = new Color[4];
    private static readonly Color Dark = new(0f, 0f, 0f, 0.9f);

    // The spectrum along the track, from the top (0) to the bottom (1): blue, through
    // violet in the middle, to red.
    private static readonly (float P, Color C)[] Stops =
    {
        (0.02f, Color.FromHtml("0fbffbff")), (0.15f, Color.FromHtml("31b4ebff")),
        (0.30f, Color.FromHtml("50a4d7ff")), (0.42f, Color.FromHtml("7092c0ff")),
        (0.52f, Color.FromHtml("8882abff")), (0.64f, Color.FromHtml("a06886ff")),
        (0.75f, Color.FromHtml("c05570ff")), (0.86f, Color.FromHtml("da3d4dff")),
        (0.94f, Color.FromHtml("ed252eff")), (0.99f, Color.FromHtml("fb0c0fff")),
    };

    #region Properties

    [Export(PropertyHint.Range, "0,1,0.01")]
    public float Value
    {
        get => _value;
        // Values outside 0–1, including ones set from code past the inspector range, are clamped.
        set => Change(ref _value, Mathf.Clamp(value, 0f, 1f));
    }

    [Export]
    public string TopCaption
    {
        get => _top;
        // Null is stored as an empty caption.
        set => Change(ref _top, value ?? "");
    }

    [Export]
    public string BottomCaption
    {
        get => _bottom;
        set => Change(ref _bottom, value ?? "");
    }

    [Export(PropertyHint.Range, "2,80,1")]
    public float TrackWidth
    {
        get => _trackWidth;
        set => Change(ref _trackWidth, value);
    }

    [Export(PropertyHint.Range, "0,120,1")]
    public float Bow
    {
        get => _bow;
        set => Change(ref _bow, value);
    }

    [Export(PropertyHint.Range, "0,8,0.5")]
    public float Outline
    {
        get => _outline;
        set => Change(ref _outline, value);
    }

    [Export(PropertyHint.Range, "8,48,1")]
    public int CaptionSize
    {
        get => _captionSize;
        set => Change(ref _captionSize, value);
    }

    [Export(PropertyHint.Range, "0,8,0.5")]
    public float CaptionOutline
    {
        get => _captionOutline;
        set => Change(ref _captionOutline, value);
    }

    #endregion

    // Draws the two captions, then the shaded, outlined track between them and the dart
    // at `Value`'s height.
    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        var r = draw.Rect(new Rect2(Vector2.Zero, Size));
        var font = UiFonts.Title;
        var fontPx = draw.FontPx(_captionSize);
        // The height of each caption row
        var capH = Mathf.Round(font.GetHeight(fontPx) + draw.Px(6f));
        // The track is never narrower than 2 px, whatever the scale.
        var trackW = Mathf.Max(2f, Mathf.Round(draw.Px(_trackWidth)));
        var dartW = Mathf.Round(trackW * 0.7f);
        var bow = Mathf.Round(draw.Px(_bow));
        var xMid = r.Position.X + dartW + trackW / 2f;    // the track's centre at its middle
        var xMax = xMid + bow;                            // the track's centre at its ends
        var yTop = r.Position.Y + capH;                   // the track's top, below the top caption
        var yBottom = r.End.Y - capH;                     // ...and its bottom, above the bottom caption
        var ink = UiStyle.Color(UiColorRole.TitleText);
        var captionOl = draw.OutlineSize(_captionOutline);

        // Each caption is centred over its end of the track.
        draw.Text(new Rect2(xMax - r.Size.X / 2f, r.Position.Y, r.Size.X, capH), _top, font, fontPx,
            ink, HorizontalAlignment.Center, true, Dark, captionOl);
        draw.Text(new Rect2(xMax - r.Size.X / 2f, yBottom, r.Size.X, capH), _bottom, font, fontPx,
            ink, HorizontalAlignment.Center, true, Dark, captionOl);

        // The track: a ribbon of `Segments` quads, shaded along the spectrum from top to
        // bottom, outlined, with the dart pointing into it from the right at `Value`.
        if (yBottom - yTop > 0f)
        {
            for (var i = 0; i <= Segments; i++)
            {
                var t = (float)i / Segments;
                var y = yTop + t * (yBottom - yTop);              // top → bottom
                var xx = CentreX(y, yTop, yBottom, xMid, bow);
                var shade = Shade(t);
                // Both edges of a row share its shade.
                Band[i] = new Vector2(xx - trackW / 2f, y);
                // The right edges are stored in reverse, so `Band` runs down the left side and
                // back up the right as one ring. The quad indices and the outline both rely on
                // this order.
                Band[(Segments + 1) * 2 - 1 - i] = new Vector2(xx + trackW / 2f, y);
                BandColors[i] = shade;
                BandColors[(Segments + 1) * 2 - 1 - i] = shade;
            }

            for (var k = 0; k < Segments; k++)
            {
                var i0 = k;                              // left edge, this row
                var i1 = k + 1;                          // left edge, next row
                var j0 = (Segments + 1) * 2 - 1 - k;     // right edge, this row
                var j1 = (Segments + 1) * 2 - 1 - (k + 1);
                Quad[0] = Band[i0];
                Quad[1] = Band[i1];
                Quad[2] = Band[j1];
                Quad[3] = Band[j0];
                QuadColors[0] = BandColors[i0];
                QuadColors[1] = BandColors[i1];
                QuadColors[2] = BandColors[j1];
                QuadColors[3] = BandColors[j0];
                DrawPolygon(Quad, QuadColors);
            }

            var os = draw.Stroke(_outline);
            if (os > 0)
            {
                Array.Copy(Band, 0, BandOutline, 0, Band.Length);
                // The last slot repeats the first point, so the polyline ends where it started.
                BandOutline[^1] = Band[0];               // close the outline ring
                DrawPolyline(BandOutline, Dark, os, true);
            }

            // The dart's tip reaches into the track's right edge by `DartOverlap` of the
            // track width; its size follows the track width.
            var dartY = Mathf.Round(yBottom - Value * (yBottom - yTop));
            var dartX = Mathf.Round(CentreX(dartY, yTop, yBottom, xMid, bow) + trackW / 2f - trackW * DartOverlap);
            var dartTip = Mathf.Round(trackW * 1.4f);
            var dartHalfW = Mathf.Round(trackW * 0.72f);
            // The dart's tail keeps at least 1 px.
            var dartTail = Mathf.Max(1f, trackW * 0.1f);
            UiDart.Draw(this, new Vector2(dartX, dartY), Vector2.Left, dartTip, dartHalfW, dartTail,
                UiStyle.Color(UiColorRole.Accent), outline: Dark, outlineWidth: draw.Stroke(1.5f));
        }
    }

    // Blends between the spectrum's stops around `t`.
    private static Color Shade(float t)
    {
        // Anything before the first stop (t ≤ 0.02) takes its colour unblended, as anything past
        // the last stop does below.
        if (t <= Stops[0].P) return Stops[0].C;

        for (var i = 1; i < Stops.Length; i++)
        {
            if (t <= Stops[i].P)
            {
                // Stops must ascend strictly in P, or this divides by zero. For example, t = 0.5
                // lies between 0.42 and 0.52, giving a blend weight of 0.8 toward the 0.52 stop.
                return Stops[i - 1].C.Lerp(Stops[i].C, (t - Stops[i - 1].P) / (Stops[i].P - Stops[i - 1].P));
            }
        }

        return Stops[^1].C;
    }

    // The track's centre x at height `y`: straight at `xMid` without a bow; otherwise a
    // circular arc through the middle at `xMid` and both ends at `xMid + bow`.
    private static float CentreX(float y, float yTop, float yBottom, float xMid, float bow)
    {
        // Below half a pixel the bow is drawn straight, which also keeps the radius formula from
        // dividing by zero or a near-zero bow.
        if (bow < 0.5f) return xMid;

        var half = (yBottom - yTop) / 2f;
        // The radius of a circle through the middle point and both ends, from the chord's
        // half-length and the bow. For example, with half = 100 and bow = 34, r = (10000 + 1156) /
        // 68 ≈ 164.06. At the ends, r − √(r² − 100²) ≈ 164.06 − 130.06 = 34, so the track lands at
        // xMid + bow.
        var r = (half * half + bow * bow) / (2f * bow);
        var dy = y - (yTop + half);
        // Max(0, …) keeps the square root defined when rounding pushes r² − dy² slightly below
        // zero near the ends. At dy = 0 this returns xMid.
        return xMid + r - Mathf.Sqrt(Mathf.Max(0f, r * r - dy * dy));
    }
}
