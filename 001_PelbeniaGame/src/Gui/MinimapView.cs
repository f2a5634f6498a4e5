using Pelbenia.Core.World;
using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The on-screen minimap: the area map drawn clipped to the frame, centred on the map's first marker,
/// with an arrow in the middle that turns with the camera.
/// </summary>
public partial class MinimapView : Control
{
    /// <summary>The frame's native width in pixels; the sized overload of <see cref="UpdateFrame(float, Vector2)"/> scales to it.</summary>
    public const int OriginalViewPixels = 120;

    private GuiControlNode? _frame;
    private MinimapLayer? _layer;
    private Control? _arrow;
    private DartArrow? _dart;
    private Texture2D? _arrowTexture;
    private int _arrowPixels = 32;
    /// <summary>
    /// NaN never equals a number, so the first Place always sets the arrow's rotation.
    /// </summary>
    private float _arrowDegrees = float.NaN;

    public void Initialize(GuiResources gui) => Initialize(gui, null);

    /// <remarks>
    /// The arrow's definition supplies its size and, through its border fill, its texture;
    /// <c>mm_barrow</c> otherwise.
    /// </remarks>
    public void Initialize(GuiResources gui, GuiControlNode? frame, GuiControlNode? arrow = null)
    {
        _frame = frame;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Ignore;

        _layer = new MinimapLayer { Name = "Map", MouseFilter = MouseFilterEnum.Ignore };
        _layer.Initialize(gui);
        AddChild(_layer);

        if (arrow is not null)
            _arrowPixels = arrow.Definition.Extent.Width;
        _arrowTexture = (arrow?.Definition.Border?.Fill is { Length: > 0 } fill ? gui.Texture(fill) : null)
            ?? gui.Texture("mm_barrow");
        _arrow = new TextureRect
        {
            Name = "Arrow",
            Texture = _arrowTexture,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = gui.BlendMaterial(_arrowTexture),
        };
        AddChild(_arrow);

        _dart = new DartArrow { Name = "Dart", MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        AddChild(_dart);
    }

    /// <summary>
    /// Swaps the sprite arrow for a drawn one of the given colour; <see langword="null"/> while
    /// the sprite draws instead.
    /// </summary>
    public Color? DrawnArrow
    {
        // This reads null whenever the sprite arrow shows, even if a colour was set earlier.
        get => _dart!.Visible ? _dart.Color : null;
        set
        {
            bool drawn = value is not null;
            if (drawn)
            {
                if (_dart!.Color != value)
                {
                    _dart.Color = value!.Value;
                    _dart.QueueRedraw();
                }
            }
            // Exactly one of the drawn arrow and the sprite arrow stays visible.
            if (_dart!.Visible != drawn)
                _dart.Visible = drawn;
            if (_arrow!.Visible == drawn)
                _arrow.Visible = !drawn;
        }
    }

    public AreaMap? Map
    {
        get => _layer!.Map;
        set => _layer!.Map = value;
    }

    /// <summary>The drawn-fog colour (<see cref="MinimapLayer.DrawnFogColor"/>), forwarded.</summary>
    public Color? DrawnFogColor
    {
        get => _layer!.DrawnFogColor;
        set
        {
            if (_layer!.DrawnFogColor == value)
                return;
            _layer.DrawnFogColor = value;
            QueueRedraw();
        }
    }

    /// <remarks>
    /// Fills the frame under the map with the drawn-fog colour, black without one.
    /// </remarks>
    public override void _Draw() =>
        DrawRect(new Rect2(Vector2.Zero, Size), DrawnFogColor ?? Colors.Black);

    /// <summary>
    /// Places the minimap over its frame, centres the map on the first marker and turns the arrow
    /// to <paramref name="cameraHeading"/> (degrees) plus the map's heading offset.
    /// </summary>
    public void UpdateFrame(float cameraHeading)
    {
        if (_layer!.Map is null || _frame is null)
            return;
        // This gives the frame's width in native pixels, at least 1. The 0.01 floor keeps a zero
        // scale from dividing by zero. For example, a width of 240 at scale 2 gives a view of 120,
        // so the centre is 60 by 60.
        int view = System.Math.Max(1, (int)System.MathF.Round(_frame.Size.X / System.Math.Max(0.01f, _frame.Scale)));
        // The frame is treated as square: its width serves as both sides.
        Place(cameraHeading, _frame.Scale, _frame.Position, new Vector2(_frame.Size.X, _frame.Size.X), view / 2, view / 2);
    }

    public void UpdateFrame(float cameraHeading, Vector2 size)
    {
        if (_layer!.Map is null || size.X <= 0)
            return;
        float scale = size.X / OriginalViewPixels;
        // Width is fixed at the native 120, so the centre is 60 across. Height follows the given
        // aspect: a size of 240×360 gives scale 2, so the centre is (360 / 2 / 2) = 90 down.
        Place(cameraHeading, scale, Vector2.Zero, size, OriginalViewPixels / 2, (int)(size.Y / scale / 2));
    }

    private void Place(float cameraHeading, float s, Vector2 position, Vector2 size, int halfW, int halfH)
    {
        var map = _layer!.Map!;
        if (Position != position || Size != size)
        {
            Position = position;
            Size = size;
            QueueRedraw();
        }

        // This needs at least one marker; an empty list throws here.
        var start = map.Markers[0];
        // This offset, in native pixels, puts the first marker at the frame centre. It is
        // truncated to whole pixels before scaling.
        int ox = (int)(halfW - start.X * map.InverseZoom), oy = (int)(halfH - start.Y * map.InverseZoom);
        // Multiply by s because the layer scales its own drawing through PixelScale, not through
        // Control.Scale.
        _layer.Position = new Vector2(ox, oy) * s;
        _layer.PixelScale = s;
        var extent = new Vector2(map.MinimapExtent.Width, map.MinimapExtent.Height) * map.InverseZoom * s;
        if (_layer.Size != extent) _layer.Size = extent;

        float arrowSize = _arrowPixels * s;
        var arrowPos = new Vector2(halfW - _arrowPixels / 2f, halfH - _arrowPixels / 2f) * s;
        // Size, position and pivot are set only on change. The drawn arrow copies the sprite's
        // values so both turn about the same centre.
        if (_arrow!.Position != arrowPos || _arrow.Size.X != arrowSize)
        {
            _arrow.Position = arrowPos;
            _arrow.Size = new Vector2(arrowSize, arrowSize);
            _arrow.PivotOffset = _arrow.Size / 2f;
            _dart!.Position = arrowPos;
            _dart.Size = _arrow.Size;
            _dart.PivotOffset = _arrow.PivotOffset;
        }
        float arrowTurn = cameraHeading + map.HeadingOffset;
        if (arrowTurn != _arrowDegrees)
        {
            _arrowDegrees = arrowTurn;
            // Godot rotates clockwise for positive angles, so the heading is negated before it is
            // applied.
            _arrow.Rotation = -Mathf.DegToRad(arrowTurn);
            _dart!.Rotation = _arrow.Rotation;
        }
    }
}

/// <summary>
/// A drawn arrow (<see cref="MinimapView.DrawnArrow"/>) in the given colour with a dark outline.
/// </summary>
internal sealed partial class DartArrow : Control
{
    private static readonly Color Outline = new(0, 0, 0, 0.9f);

    public Color Color { get; set; }

    /// <summary>
    /// Sizes are relative to a native 32-pixel arrow: at 32 wide the arrow's size is 15 and the
    /// outline is 1.5, and at 64 wide they are 30 and 3.
    /// </summary>
    public override void _Draw() =>
        Ui.Components.UiDart.DrawCentred(
            this, Size / 2f, Vector2.Up, 15 * (Size.X / 32), Color, Outline, 1.5f * (Size.X / 32));
}
