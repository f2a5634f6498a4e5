using System;
using System.Globalization;
using Pelbenia.Core.Localization;
using Pelbenia.Game.Ui;
using Godot;

// <summary>
//      Developer FPS overlay. It is a CanvasLayer (layer 121) that hosts a drawing
//      Control which ignores the mouse. The layer sits far above every HUD layer.
//      It processes always, so it can still be read behind a paused tree.
//      <para>
//      Per-frame cost while visible is one Time.GetTicksUsec() in _Process. The line
//      is rebuilt once per sample window. The canvas redraws only when the readout,
//      the yield state or the display scale changes.
// </para>
//      <para>
//      On a VSync-capped build the rounded number is the *achieved* rate. While
//      frames render fast enough, a 60 Hz cap reads 60.
// </para>
// </summary>
namespace Pelbenia.Game.Gui;

public partial class FpsOverlay : CanvasLayer
{
    /// <summary>Sample window: once per ~half second the count is converted to a rate
    /// and the line redrawn — per-frame work elsewhere is one clock read.</summary>
    public const double SampleSeconds = 0.5;

    private const float TextSize = 13f;     // mono — readouts are tabular
    private const float Inset = 4f;
    private const float PadX = 5f;
    private const float PadY = 2f;

    private static readonly Color TextColor = new(1f, 1f, 1f, 0.92f);
    private static readonly Color BackColor = new(0f, 0f, 0f, 0.50f);

    private readonly Canvas _canvas;

    private ulong _windowStart;
    private int _frames;
    private int _fps = -1;          // last displayed (rounded)
    private int _tenths = -1;
    private string _text = "";
    private float _scale;
    private Rect2 _drawnRect;
    private bool _yielding;

    /// <summary>The update gate's mode query. While it holds, the readout is hidden:
    /// idle frames can legitimately finish with no updates, so an FPS figure
    /// would be misleading.</summary>
    public Func<bool>? Yield { get; set; }

    public FpsOverlay()
    {
        Name = nameof(FpsOverlay);
        Layer = 121;
        ProcessMode = ProcessModeEnum.Always;
        Visible = false;

        _canvas = new Canvas(this)
        {
            Name = "Readout",
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _canvas.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_canvas);
    }

    public override void _Ready()
    {
        // Processing follows visibility, which is false from construction, so a hidden overlay
        // does no per-frame work.
        SetProcess(Visible);
    }

    /// <summary>Whether the readout is drawn at all (= the profile's FpsOverlay
    /// flag). Turning it on restarts the sampling window, so the first displayed
    /// reading covers the immediately following frames — one off-cadence half second,
    /// which reads as honest where a stale window would read as a lie.</summary>
    public bool Shown
    {
        get => Visible;
        set
        {
            // Assigning the same value must not restart the sampling window.
            if (Visible == value) return;
            Visible = value;
            SetProcess(value);
            _windowStart = Time.GetTicksUsec();
            _frames = 0;
            // -1 is never a rounded reading, so the first sample after showing always rebuilds the
            // text.
            _fps = _tenths = -1;
            _text = "";
            _drawnRect = default;
            _canvas.QueueRedraw();
        }
    }

    public override void _Process(double delta)
    {
        _frames++;

        // The readout hides or reappears with the redraw the mode flip triggers.
        var yielding = Yield?.Invoke() ?? false;
        if (yielding != _yielding)
        {
            _yielding = yielding;
            _canvas.QueueRedraw();
        }

        var now = Time.GetTicksUsec();
        var window = now - _windowStart;
        // The window is in microseconds, so a sample closes at 500,000 µs. The frame that crosses
        // the threshold is counted in the sample it closes.
        if (window < SampleSeconds * 1e6) return;

        // _frames is at least 1 here and window is at least 500,000, so neither division can hit
        // zero. For example, 30 frames in 500,000 µs gives 60 fps and 16.67 ms, stored as 167
        // tenths.
        double fps = _frames * 1e6 / window;
        double ms = window / 1000.0 / _frames;
        _windowStart = now;
        _frames = 0;

        int f = (int)Math.Round(fps);
        int t = (int)Math.Round(ms * 10.0);      // tenths of a millisecond
        float scale = PelbeniaUi.Scale(GetViewport());
        if (f != _fps || t != _tenths)
        {
            _fps = f;
            _tenths = t;
            _text = Strings.T("hud.fps.readout", f, t / 10.0);
            _canvas.QueueRedraw();
        }
        else if (scale != _scale)
        {
            // Same counts, display scale changed (resize / HiDPI move) — redraw at the
            // new size next frame; the current sample already covers it.
            _canvas.QueueRedraw();
        }
    }

    /// <summary>Debug dump: current state, scaled box and the last drawn rect.</summary>
    public string Describe()
        => string.Create(CultureInfo.InvariantCulture,
            $"fps: shown={(Visible ? 1 : 0)} text=\"{_text}\" size={(int)MathF.Round(TextSize * _scale)} rect={_drawnRect.Position.X:0},{_drawnRect.Position.Y:0},{_drawnRect.Size.X:0},{_drawnRect.Size.Y:0}");

    /// <summary>
    /// Draws the number on a translucent panel in the top-left corner, or nothing while
    /// there is no text or updates are yielding.
    /// </summary>
    private sealed partial class Canvas : Control
    {
        private readonly FpsOverlay _owner;

        public Canvas(FpsOverlay owner)
        {
            _owner = owner;
        }

        public override void _Draw()
        {
            // Storing the scale here lets _Process compare against the scale last drawn. That
            // comparison is reached only when the counts are unchanged, since a count change
            // already redraws.
            _owner._scale = PelbeniaUi.Scale(GetViewport());
            if (_owner._text.Length == 0 || _owner._yielding)
            {
                // The rect is cleared so Describe reports an empty rect while nothing is drawn.
                _owner._drawnRect = default;
                return;
            }
            float scale = _owner._scale;

            Font font = UiFonts.Mono;
            // The floor of 9 keeps the text legible at small scales. At scale 1 the size is 13.
            int size = Math.Max(9, (int)MathF.Round(TextSize * scale));
            Vector2 sz = font.GetStringSize(_owner._text, HorizontalAlignment.Left, -1f, size);
            float padX = MathF.Round(PadX * scale);
            float padY = MathF.Round(PadY * scale);
            float inset = MathF.Round(Inset * scale);

            var box = new Rect2(inset, inset, sz.X + 2 * padX, sz.Y + 2 * padY);
            _owner._drawnRect = box;
            DrawRect(box, BackColor);
            // DrawString places the baseline, so the ascent is added to put the glyph tops at the
            // padding.
            DrawString(font, new Vector2(box.Position.X + padX,
                box.Position.Y + padY + font.GetAscent(size)),
                _owner._text, fontSize: size, modulate: TextColor);
        }
    }
}
