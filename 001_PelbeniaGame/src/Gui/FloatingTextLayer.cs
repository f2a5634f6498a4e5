using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The floating combat text: small outlined numbers and notices over game objects that rise
/// and fade out. Damage is red, a heal green, experience pink, an outside effect orange, and
/// the notices (a miss, a critical hit and the like) white.
/// </summary>
public partial class FloatingTextLayer : Control
{
    private const float BoxWidth = 200f;
    private const float Lift = 32f;
    private const int MaxPerObject = 5;
    private const uint MissStrRef = 1373u;
    private const uint XpStrRef = 38551u;

    private GameWorld _world = null!;
    private GuiResources _gui = null!;
    private readonly List<Text> _texts = new();
    private Func<GameObject, Node3D?> _rootFor = _ => null;
    private Func<GameObject, Vector3?> _pointFor = _ => null;
    private Func<Camera3D?> _camera = () => null;
    private Func<bool> _enabled = () => true;
    private bool _hudShown = true;

    /// <summary>
    /// Whether the HUD is on screen; hiding it hides this layer too.
    /// </summary>
    public bool HudShown
    {
        get => _hudShown;
        set
        {
            _hudShown = value;
            // Toggling Visible hides the drawn texts. They keep their positions for when the HUD
            // returns.
            Visible = value;
        }
    }

    /// <summary>
    /// Wires the layer to the world's floating-text event.
    /// </summary>
    public void Initialize(
        GameWorld world,
        GuiResources gui,
        Func<GameObject, Node3D?> rootFor,
        Func<GameObject, Vector3?> pointFor,
        Func<Camera3D?> camera,
        Func<bool> enabled)
    {
        _world = world;
        _gui = gui;
        _rootFor = rootFor;
        _pointFor = pointFor;
        _camera = camera;
        _enabled = enabled;
        // The layer covers the whole screen, so it must ignore the mouse or it would swallow
        // clicks meant for the game.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);

        world.FloatingText += Show;
    }

    public override void _ExitTree()
    {
        // Initialize may never have run, leaving _world unset. When it has run, unsubscribing
        // keeps the world from calling Show on a node that has left the tree.
        if (_world != null)
        {
            _world.FloatingText -= Show;
        }
    }

    /// <summary>
    /// The GUI pixels per screen pixel, measured against an 800×600 layout.
    /// </summary>
    private float GuiScale => Mathf.Min(ScreenSize.X / 800f, ScreenSize.Y / 600f);

    private Vector2 ScreenSize => GetViewportRect().Size;

    /// <summary>
    /// The text, colour and life one <see cref="FloatingTextKind"/> floats as.
    /// </summary>
    private (string Text, Color Color, float Life) Describe(FloatingTextKind kind, int value) => kind switch
    {
        FloatingTextKind.Damage => (value.ToString(), new Color(0.74f, 0.11f, 0f), 1.5f),
        FloatingTextKind.Heal => (value.ToString(), new Color(0.28f, 0.92f, 0.11f), 1.5f),
        FloatingTextKind.Miss => (_gui.Data.Tlk.GetString(MissStrRef), new Color(1f, 1f, 1f), 1.5f),
        FloatingTextKind.Experience => ($"{_gui.Data.Tlk.GetString(XpStrRef)} {value}", new Color(0.95f, 0f, 0.85f), 3f),
        FloatingTextKind.Level =>
            ($"{_gui.Data.Tlk.GetString(CommonStrRefs.Level)} {value}", new Color(0.98f, 0.45f, 0f), 3f),
        FloatingTextKind.SneakAttack => (_gui.Data.Tlk.GetString(1391u), new Color(1f, 1f, 1f), 1.5f),
        _ => (_gui.Data.Tlk.GetString(42403u), new Color(1f, 1f, 1f), 1.5f),
    };

    /// <summary>
    /// Floats a new text over <paramref name="obj"/>. Texts still showing over the same
    /// object move up one line to make room; one pushed up too often is dropped.
    /// </summary>
    public void Show(GameObject obj, FloatingTextKind kind, int value)
    {
        // Nothing is queued without the font, a camera and a point for the object. A text dropped
        // here is never shown later.
        if (!_enabled()
            || _gui.Font("fnt_d16x16") is not { } font
            || _camera() is not { } camera
            || _pointFor(obj) is not { } from)
        {
            return;
        }

        var (text, color, life) = Describe(kind, value);
        var scale = GuiScale;
        // One stacking step is a full font line including its bottom spacing, scaled to the
        // screen.
        var height = (font.Font.Height + font.Font.SpacingBottom) * scale;

        // This walks backwards so that RemoveAt does not skip the entry that slides into the freed
        // index.
        for (var i = _texts.Count - 1; i >= 0; i--)
        {
            var previous = _texts[i];
            if (!ReferenceEquals(previous.Object, obj))
            {
                continue;
            }

            // Counter starts at 1 and goes up with every newer text on the same object. After four
            // pushes it is 5 and the text still moves up a line. The fifth push makes it 6 and
            // drops the text, so at most five texts stack over one object.
            previous.Counter++;
            if (previous.Counter < 6)
            {
                previous.Position -= new Vector2(0f, previous.Height);
            }
            else
            {
                _texts.RemoveAt(i);
            }
        }

        // The new text's box is 200 GUI units wide, so moving left by half of it (100 × scale)
        // centres the box on the point. The box then rises Lift plus one line above it. Flooring
        // keeps the glyphs on whole pixels.
        var start = Project(camera, from);
        var onCreature = obj is CreatureObject;
        var shown = new Text
        {
            Object = obj,
            Value = text,
            Color = color,
            Life = new FloatingTextLife(life),
            Height = height,
            Position = new Vector2(Mathf.Floor(start.X - 100f * scale), Mathf.Floor(start.Y - Lift * scale - height)),
            Creature = onCreature,
        };
        // A creature's floater moves with its figure; one on another object stays where it
        // appeared.
        if (onCreature && _rootFor(obj) is { } figure && GodotObject.IsInstanceValid(figure) && figure.IsInsideTree())
        {
            shown.LastRoot = Project(camera, figure.GlobalPosition);
        }
        _texts.Add(shown);
        QueueRedraw();
    }

    /// <summary>
    /// UnprojectPosition gives coordinates in the camera viewport's visible rect, which are
    /// rescaled to this layer's viewport. For example, a 400×300 visible rect under an 800×600
    /// screen doubles every coordinate.
    /// </summary>
    private Vector2 Project(Camera3D camera, Vector3 world) => camera
        .UnprojectPosition(world)
        * (ScreenSize / camera.GetViewport().GetVisibleRect().Size);

    public override void _Process(double delta)
    {
        if (_texts.Count == 0)
        {
            return;
        }

        // When this reports false, no text ages, follows its figure or is redrawn this frame.
        if (!FloatingTextLife.Updates(HudShown))
        {
            return;
        }

        var camera = _camera();
        for (var i = _texts.Count - 1; i >= 0; i--)
        {
            var shown = _texts[i];
            // Life is stepped before the expiry check, so a text removed here is never drawn
            // again.
            shown.Life.Step((float)delta, HudShown, _world.IsPaused);
            if (shown.Life.Expired)
            {
                _texts.RemoveAt(i);
                continue;
            }

            // A creature that moves takes its number with it: the figure's on-screen advance
            // is added to the floater.
            if (!shown.Creature || camera is null || _rootFor(shown.Object) is not { } figure)
            {
                continue;
            }
            if (!GodotObject.IsInstanceValid(figure) || !figure.IsInsideTree())
            {
                continue;
            }

            var world = figure.GlobalPosition;
            // A point behind the camera has no meaningful screen position, so the floater keeps
            // its last offset until the figure is in front again.
            if (camera.IsPositionBehind(world))
            {
                continue;
            }

            var screen = Project(camera, world);
            // The first pass after a floater appears only records the figure's spot. After that,
            // each frame adds the figure's on-screen movement since the last frame to the text.
            if (shown.LastRoot is { } last)
            {
                shown.Position += screen - last;
            }
            shown.LastRoot = screen;
        }

        QueueRedraw();
    }

    /// <summary>
    /// An optional callback; <c>true</c> draws the texts with the vector title font.
    /// <see langword="null"/> falls back to the GUI font.
    /// </summary>
    public Func<bool>? VectorFont { get; set; }

    public override void _Draw()
    {
        // _Draw can run before Initialize has set _gui, hence the null-conditional.
        if (_gui?.Font("fnt_d16x16") is not { } sheet)
        {
            return;
        }

        var font = sheet.Font;
        var scale = GuiScale;
        var sheetSize = sheet.Texture.GetSize();
        var vector = VectorFont?.Invoke() ?? false;
        // The vector font size follows the bitmap line height but never goes under 8.
        var vectorSize = Math.Max(8, (int)MathF.Round(font.Height * scale * 0.95f));
        foreach (var shown in _texts)
        {
            var alpha = shown.Life.Alpha;
            if (vector)
            {
                // The title font, outlined in black and centred in the text's box.
                var titleFont = Ui.UiFonts.Title;
                var textWidth = titleFont.GetStringSize(shown.Value, HorizontalAlignment.Left, -1, vectorSize).X;
                var vx = MathF.Round(shown.Position.X + (BoxWidth * scale - textWidth) / 2f);
                // DrawString places text by its baseline. Adding ascent, subtracting descent and
                // halving centres the glyphs vertically in the text's line height.
                var vy = MathF.Round(shown.Position.Y + (shown.Height + titleFont.GetAscent(vectorSize) - titleFont.GetDescent(vectorSize)) / 2f);
                // The outline is about a fifth of the font size and at least 2. For example, size
                // 16 gives 3.
                var outline = Math.Max(2, (int)MathF.Round(vectorSize * 0.18f));
                DrawStringOutline(
                    titleFont,
                    new Vector2(vx, vy),
                    shown.Value,
                    HorizontalAlignment.Left,
                    -1,
                    vectorSize,
                    outline,
                    new Color(0f, 0f, 0f, alpha));
                var bright = shown.Color;
                bright.A = alpha;
                DrawString(titleFont, new Vector2(vx, vy), shown.Value, HorizontalAlignment.Left, -1, vectorSize, bright);
                continue;
            }
            var width = font.Measure(shown.Value.AsSpan()) * scale;
            var x = shown.Position.X + (BoxWidth * scale - width) / 2f;
            var y = shown.Position.Y + (shown.Height - font.Height * scale) / 2f;
            var outlineColor = new Color(0f, 0f, 0f, alpha);
            // The four diagonal copies are drawn in black first, so the coloured pass lands on top
            // of them.
            foreach (var offset in OutlineOffsets)
            {
                DrawGlyphs(sheet, shown.Value, x + offset.X * scale, y + offset.Y * scale, scale, sheetSize, outlineColor);
            }
            var normal = shown.Color;
            normal.A = alpha;
            DrawGlyphs(sheet, shown.Value, x, y, scale, sheetSize, normal);
        }
    }

    private void DrawGlyphs(GuiFontSheet sheet, string text, float x, float y, float scale, Vector2 sheetSize, Color color)
    {
        var font = sheet.Font;
        foreach (var c in text)
        {
            // A character missing from the sheet still advances by the letter spacing, so the rest
            // of the text keeps its place.
            if (font.Glyph(c) is not { } glyph)
            {
                x += font.SpacingRight * scale;
                continue;
            }

            // The glyph's v coordinates count from the bottom of the sheet, so they are
            // flipped for the region taken from the texture.
            var source = new Rect2(
                glyph.U0 * sheetSize.X,
                (1f - glyph.VTop) * sheetSize.Y,
                (glyph.U1 - glyph.U0) * sheetSize.X,
                (glyph.VTop - glyph.VBottom) * sheetSize.Y);
            DrawTextureRectRegion(
                sheet.Texture,
                new Rect2(x, y, glyph.Width * scale, glyph.Height * scale),
                source,
                color);
            // Each glyph advances by its own width plus the font's spacing, so this is
            // proportional rather than fixed-width text.
            x += (glyph.Width + font.SpacingRight) * scale;
        }
    }

    /// <summary>
    /// Drops every text still showing.
    /// </summary>
    public void Clear()
    {
        _texts.Clear();
        QueueRedraw();
    }

    /// <summary>
    /// The four diagonal offsets the black outline behind a text is drawn at.
    /// </summary>
    private static readonly Vector2[] OutlineOffsets =
    [
        new(-1, 1), new(1, 1), new(1, -1), new(-1, -1),
    ];

    private sealed class Text
    {
        public required GameObject Object { get; init; }
        public required string Value { get; init; }
        public required Color Color { get; init; }
        public required FloatingTextLife Life { get; init; }
        public Vector2 Position { get; set; }
        public float Height { get; init; }
        public int Counter { get; set; } = 1;
        /// <summary>
        /// Whether this floater sits on a creature — only those move with their figure;
        /// one shown over another object stays put.
        /// </summary>
        public bool Creature { get; init; }
        public Vector2? LastRoot { get; set; }
    }
}
