/*
 * Draws a texture inside a control. It can fit the texture to keep its proportions, crop it to a
 * normalized region, tint it by brightness, alpha and a style color role, round its corners and
 * outline it. Each exported property stores its value through Change from the base control. The
 * static Opaque helper builds an atlas texture cropped to the pixels that are visible.
 */
using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

[GlobalClass, Tool]
public partial class UiImage : UiControl
{
    private Texture2D _texture;

    [Export]
    public Texture2D Texture
    {
        get => _texture;
        set => Change(ref _texture, value);
    }

    private float _radius;

    [Export(PropertyHint.Range, "0,60,1")]
    public float Radius
    {
        get => _radius;
        set => Change(ref _radius, value);
    }

    private float _brightness = 1f;

    [Export(PropertyHint.Range, "0,1,0.01")]
    public float Brightness
    {
        get => _brightness;
        set => Change(ref _brightness, value);
    }

    private float _alpha = 1f;

    [Export(PropertyHint.Range, "0,1,0.01")]
    public float Alpha
    {
        get => _alpha;
        set => Change(ref _alpha, value);
    }

    private bool _keepAspect = true;

    [Export]
    public bool KeepAspect
    {
        get => _keepAspect;
        set => Change(ref _keepAspect, value);
    }

    private UiColorRole _tint;

    [Export]
    public UiColorRole TintRole
    {
        get => _tint;
        set => Change(ref _tint, value);
    }

    /// <summary>
    /// Region is in normalized texture coordinates, so (0,0,1,1) is the whole texture; _Draw scales
    /// it by the texture or source size.
    /// </summary>
    private Rect2 _region = new(0f, 0f, 1f, 1f);

    [Export]
    public Rect2 Region
    {
        get => _region;
        set => Change(ref _region, value);
    }

    private UiColorRole _border;

    [Export]
    public UiColorRole BorderRole
    {
        get => _border;
        set => Change(ref _border, value);
    }

    // Returns an atlas region of the texture that trims transparent pixels.
    public static Texture2D Opaque(Texture2D texture)
    {
        var image = texture?.GetImage();
        // A null texture yields a null image here, and that texture is returned unchanged.
        if (image == null)
        {
            return texture;
        }
        if (image.IsCompressed())
        {
            image.Decompress();
        }
        int width = image.GetWidth();
        int height = image.GetHeight();
        // The minimums start past the image edge and the maximums at -1, so if no pixel passes the
        // test, max stays below min, which is checked after the scan.
        int minX = width;
        int minY = height;
        int maxX = -1;
        int maxY = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Pixels with alpha under 0.1 count as transparent.
                if (image.GetPixel(x, y).A >= 0.1f)
                {
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            }
        }
        image.Dispose();
        if (maxX < minX || maxY < minY)
        {
            return texture;
        }
        // Convert image pixels through the texture size rather than assuming one pixel per texel.
        var scale = texture.GetSize() / new Vector2(width, height);
        // Example: a 128x128 texture whose image is 64x64 gives scale 2, so opaque columns 10 to
        // 19 become region x 20 with width 20.
        return new AtlasTexture
        {
            Atlas = texture,
            Region = new Rect2(
                new Vector2(minX, minY) * scale,
                new Vector2(maxX - minX + 1, maxY - minY + 1) * scale),
        };
    }

    public override void _Draw()
    {
        if (_texture == null)
        {
            return;
        }
        var draw = UiDraw.Begin(this);
        var rect = new Rect2(Vector2.Zero, Size);
        if (_keepAspect)
        {
            // Example: a 200x100 texture, full region, in a 100x100 control gives scale min(0.5,
            // 1) = 0.5, so fitted is 100x50, placed at y 25.
            var native = _texture.GetSize() * _region.Size;
            var scale = MathF.Min(Size.X / native.X, Size.Y / native.Y);
            var fitted = native * scale;
            rect = new Rect2((Size - fitted) / 2f, fitted);
        }
        rect = draw.Rect(rect);
        // The source is requested at the rounded length of the drawn rect's longer side.
        var source = UiArt.AtSize(_texture, (int)MathF.Round(MathF.Max(rect.Size.X, rect.Size.Y)));
        var tint = new Color(_brightness, _brightness, _brightness, _alpha);
        // With a role, brightness scales the role's RGB and alpha scales its alpha; without one,
        // the tint is a plain gray.
        if (_tint != UiColorRole.None)
        {
            var color = UiStyle.Color(_tint);
            tint = new Color(color.R * _brightness, color.G * _brightness, color.B * _brightness, color.A * _alpha);
        }
        var radius = draw.Px(_radius);
        if (_radius > 0f)
        {
            draw.RoundedTexture(rect, source, tint, radius, radius, radius, radius, _region);
        }
        else if (_region == new Rect2(0f, 0f, 1f, 1f))
        {
            // A full region draws the original texture, not the sized source.
            draw.Art(rect, _texture, tint);
        }
        else
        {
            var size = source.GetSize();
            draw.TextureRegion(rect, source, new Rect2(_region.Position * size, _region.Size * size), tint);
        }
        var border = UiStyle.Color(_border);
        if (border.A > 0f)
        {
            // The fill is transparent, so only the outline shows, with the same corner radius as
            // the image.
            draw.Box(rect, new Color(0, 0, 0, 0), border, draw.Stroke(2f), radius);
        }
    }
}
