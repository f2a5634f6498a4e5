using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The session's one stepping clock for texture animation. Advanced from a pre-draw callback, so
/// every frame texture everyone shares advances exactly once per tick.
/// </summary>
public sealed class TextureAnimation
{
    private ProceduralTexture _procedure;
    private FixedRateCycle _cycle;
    private Image[] _frames;

    private readonly List<GeometryInstance3D> _users = [];
    private readonly Image _image = new();
    private byte[] _upload = [];

    public TextureAnimation(ImageTexture texture, ProceduralTexture procedure)
    {
        Texture = texture;
        _procedure = procedure;
    }

    public TextureAnimation(ImageTexture texture, FixedRateCycle cycle, Image[] frames)
    {
        Texture = texture;
        _cycle = cycle;
        _frames = frames;
    }

    /// <summary>
    /// The one texture every material sharing this source holds. Never recreated across reloads:
    /// the materials keep the reference, which is what keeps a hot reload live.
    /// </summary>
    public ImageTexture Texture { get; }

    /// <summary>The frame a per-frame-keyed texture is showing, null for a procedural one.</summary>
    public int? CycleFrame => _cycle?.Frame;

    public int Uploads { get; private set; }

    /// <summary>Swaps the texture behind this entry after a hot reload.</summary>
    public void Replace(ProceduralTexture procedure)
    {
        _procedure = procedure;
        // Clearing the other mode's fields keeps Advance from stepping a stale cycle after the
        // source switches kind.
        _cycle = null;
        _frames = null;
        // SetImage rather than Update, since a reload may change size or format; the image is
        // disposed once the texture has taken it.
        using var image = ImageOf(procedure);
        Texture.SetImage(image);
    }

    public void Replace(FixedRateCycle cycle, Image[] frames)
    {
        _procedure = null;
        _cycle = cycle;
        _frames = frames;
        // Shows the first frame immediately; frames must be non-empty or this throws.
        Texture.SetImage(frames[0]);
    }

    /// <summary>
    /// Registers something showing the texture. Nothing is drawn with it until something is, so
    /// advancing before then is wasted work.
    /// </summary>
    public void AddUser(GeometryInstance3D instance)
    {
        // Duplicate registrations are ignored, keeping one entry per instance however often a
        // surface rebinds.
        if (!_users.Contains(instance))
        {
            _users.Add(instance);
        }
    }

    /// <summary>
    /// Steps an animated texture at its own fixed rate - not once a render frame, and not once a
    /// physics tick - so the picture keeps the same pace whatever the frame rate. Does nothing
    /// while no user of the texture is visible.
    /// </summary>
    public void Advance(double dt)
    {
        // Visibility is checked before the clock steps, so a texture nobody can see keeps its
        // current frame and resumes from there instead of jumping ahead.
        if (!Drawn())
        {
            return;
        }

        if (_procedure is { } procedure)
        {
            if (!procedure.Advance(dt))
            {
                return;
            }

            Upload(procedure);
            return;
        }

        if (_cycle is { } cycle && cycle.Advance(dt))
        {
            // The whole point of a fixed-rate cycle: one upload of the whole texture per step, no
            // matter how many surfaces share it or how many ticks this frame covers. Update
            // reuploads in place at the same dimensions and format - exactly what this asset is,
            // since it only keys per frame.
            Texture.Update(_frames[cycle.Frame]);
            Uploads++;
        }
    }

    private bool Drawn()
    {
        // Walks backwards so RemoveAt on a freed instance does not skip the next entry; entries
        // after the first visible one are left unchecked this tick.
        for (var i = _users.Count - 1; i >= 0; i--)
        {
            var user = _users[i];
            if (!GodotObject.IsInstanceValid(user))
            {
                // Freed nodes are dropped here rather than on exit, so the list only shrinks when
                // the texture is next advanced.
                _users.RemoveAt(i);
            }
            else if (user.IsVisibleInTree())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Re-uploads the texture in place. The one image and its upload buffer are reused across
    /// frames, and <see cref="ImageTexture.Update"/> reuploads it at the same size and format.
    /// </summary>
    private void Upload(ProceduralTexture procedure)
    {
        var length = 0;
        foreach (var level in procedure.Levels)
        {
            length += level.Length;
        }

        // The buffer is reallocated only when the total level size changes, e.g. a 64x64 RGBA8
        // chain of 16384+4096+1024+256+64+16+4 bytes stays at 21844 across frames.
        if (_upload.Length != length)
        {
            _upload = new byte[length];
        }

        var at = 0;
        foreach (var level in procedure.Levels)
        {
            // Levels are packed back to back in order, largest first, which is the layout SetData
            // expects for a mipmapped image.
            System.Buffer.BlockCopy(level, 0, _upload, at, level.Length);
            at += level.Length;
        }

        _image.SetData(procedure.Width, procedure.Height, true, Image.Format.Rgba8, _upload);
        Texture.Update(_image);
        Uploads++;
    }

    /// <summary>The image of a complete texture, every level of it.</summary>
    public static Image ImageOf(ProceduralTexture procedure) =>
        Image.CreateFromData(procedure.Width, procedure.Height, true, Image.Format.Rgba8,
            procedure.Levels.SelectMany(l => l).ToArray());
}

/// <summary>
/// Steps every animated texture and material scroll on one pausable clock, driven from the
/// rendering server's pre-draw callback rather than once per processed frame, so the frame rate
/// does not change the pace of the animations.
/// </summary>
public partial class TextureAnimator : Node
{
    private readonly PausableFrameClock _clock = new();
    private TextureCache _cache;
    private MaterialFactory _materials;
    private Func<bool> _paused;
    private bool _subscribed;

    public static TextureAnimator For(MaterialFactory materials, Func<bool> paused)
    {
        return new TextureAnimator
        {
            Name = "TextureAnimator",
            _cache = materials.Textures,
            _materials = materials,
            _paused = paused,
        };
    }

    public override void _EnterTree()
    {
        if (_subscribed)
        {
            return;
        }

        // Set before subscribing so re-entering the tree never adds a second FramePreDraw handler,
        // which would step everything twice per frame.
        _subscribed = true;
        // First frame's elapsed time is throwaway: we have to skip whatever the scene already
        // accumulated before our first tick.
        _clock.Tick(Now(), 1.0, true);
        RenderingServer.FramePreDraw += Tick;
    }

    public override void _ExitTree()
    {
        if (!_subscribed)
        {
            return;
        }

        _subscribed = false;
        RenderingServer.FramePreDraw -= Tick;
    }

    /// <summary>
    /// Seconds from the monotonic high-resolution counter, unaffected by wall-clock changes.
    /// </summary>
    private static double Now() =>
        (double) System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

    private void Tick()
    {
        // Pauses freeze every animation.
        var dt = _clock.Tick(Now(), Engine.TimeScale, _paused?.Invoke() ?? false);
        // Zero or negative dt covers pauses and a zero time scale; nothing is stepped or uploaded
        // then.
        if (dt <= 0)
        {
            return;
        }

        _materials?.AdvanceUvScroll(dt);

        // The hologram pass advances on the same clock.
        HologramDrawing.Advance(dt);

        // Every animated entry's texture, each advanced exactly once this frame - however many
        // surfaces share it.
        if (_cache != null && _cache.Animations.Count > 0)
        {
            using var _ = Profiler.Scope(nameof(TextureAnimation));
            _cache.Advance(dt);
        }
    }
}
