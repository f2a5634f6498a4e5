using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The minimap's tiled layer: the art's picture and fog, with the start offset and scale supplied
/// by the owner.
/// </summary>
public partial class MinimapLayer : GuiBlendedControl
{
    private GuiResources? _gui;
    private Texture2D? _picture;
    private Texture2D? _dot;
    private AreaMap? _map;
    /// <summary>
    /// -1 matches no version, so the first frame and each new map force a redraw.
    /// </summary>
    private int _drawnFog = -1;
    private float _scale = 1;
    private Color? _drawnFogColor;
    private DrawnFog? _drawnFogArt;

    protected override GuiResources? BlendResources => _gui;

    /// <summary>
    /// The drawn-fog colour — when set, the fog is drawn by <see cref="DrawnFog"/> in this colour
    /// instead of the <c>blackdot</c> picture (<see cref="MapDrawing.DrawFog"/>).
    /// </summary>
    /// <value>The colour; <see langword="null"/> for the picture path.</value>
    public Color? DrawnFogColor
    {
        get => _drawnFogColor;
        set
        {
            if (_drawnFogColor == value)
                return;
            _drawnFogColor = value;
            if (value is not null)
                _drawnFogArt ??= new DrawnFog();
            QueueRedraw();
        }
    }

    public void Initialize(GuiResources gui)
    {
        _gui = gui;
        _dot = gui.Texture("blackdot");
    }

    public AreaMap? Map
    {
        get => _map;
        set
        {
            if (ReferenceEquals(_map, value))
                return;
            _map = value;
            _picture = value is null ? null : _gui!.Texture(value.Info.Texture);
            // A new map must redraw its fog even if its version number equals the old map's.
            _drawnFog = -1;
            QueueRedraw();
        }
    }

    /// <summary>
    /// The scale the layer draws at, applied in <see cref="_Draw"/> rather than through
    /// <see cref="Control.Scale"/>. Set by <see cref="MinimapView"/>.
    /// </summary>
    public float PixelScale
    {
        get => _scale;
        set
        {
            if (_scale == value)
                return;
            _scale = value;
            QueueRedraw();
        }
    }

    public override void _Process(double delta)
    {
        // Redraw only when the map's version has moved on since the last draw and the layer can be
        // seen.
        if (_map is null || _map.Version == _drawnFog || !IsVisibleInTree())
            return;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_map is not { } map)
            return;
        // The version is recorded here, so a change made during or after this draw triggers
        // another draw.
        _drawnFog = map.Version;
        DrawSetTransform(Vector2.Zero, 0, new Vector2(_scale, _scale));
        int w = (int)(map.MinimapExtent.Width * map.InverseZoom);
        int h = (int)(map.MinimapExtent.Height * map.InverseZoom);
        // Tile the picture across the extent in whole repeats of at most 512×256 each.
        if (_picture is not null)
        {
            // Each repeat is the picture's size, capped at 512×256. The count is then rounded down
            // and the tiles stretched to fill exactly. For example, a 1024×512 picture over a
            // width of 1300 gives 2 tiles across, each 650 wide.
            Vector2 ideal = _picture.GetSize().Min(new Vector2(512, 256));
            int across = System.Math.Max(1, (int)(w / ideal.X)), down = System.Math.Max(1, (int)(h / ideal.Y));
            var tile = new Vector2(w / (float)across, h / (float)down);
            for (int y = 0; y < down; y++)
                for (int x = 0; x < across; x++)
                    DrawTextureRect(_picture, new Rect2(new Vector2(x, y) * tile, tile), false);
        }
        // Without a drawn colour, the blackdot picture draws the fog.
        if (_drawnFogColor is { } fogColour && _drawnFogArt is not null)
            _drawnFogArt.Draw(this, map, Vector2.Zero, fogColour);
        else if (_dot is not null)
            MapDrawing.DrawFog(this, map, _dot, Vector2.Zero);
    }
}
