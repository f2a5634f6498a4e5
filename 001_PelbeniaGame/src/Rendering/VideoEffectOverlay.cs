using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Resources;

namespace Pelbenia.Game.Rendering;

/// <summary>A video effect overlay texture: a frame sequence (the layers of an array texture, else a
/// single frame) played at the TXI's fps. Cached per resource reference for the current resource
/// manager.</summary>
public sealed class VideoEffectOverlay
{
    private static readonly Dictionary<string, VideoEffectOverlay?> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The cache belongs to one resource manager; a different instance clears it, since resRefs may
    /// resolve to other data.
    /// </summary>
    private static ResourceManager? _owner;

    private VideoEffectOverlay(string name, byte[] rgba, int width, int height, int frames, float fps)
    {
        Name = name;
        Rgba = rgba;
        Width = width;
        Height = height;
        Frames = frames;
        Cycle = new FixedRateCycle(frames, fps);
    }

    public string Name { get; }

    /// <summary>width*height*4 bytes of tightly packed RGBA8 per frame, concatenated in frame order.</summary>
    public byte[] Rgba { get; }

    public int Width { get; }
    public int Height { get; }
    public int Frames { get; }
    public FixedRateCycle Cycle { get; }

    public static VideoEffectOverlay? Get(ResourceManager resources, string resRef)
    {
        // Static and unsynchronised, so this assumes callers on a single thread.
        if (!ReferenceEquals(_owner, resources)) { Cache.Clear(); _owner = resources; }
        if (Cache.TryGetValue(resRef, out var cached)) return cached;
        VideoEffectOverlay? result = null;
        try
        {
            // Zero-size and cube-map textures produce a cached null rather than an overlay.
            if (TextureLoader.Load(resources, resRef) is { IsCubeMap: false, Width: > 0, Height: > 0 } tpc)
            {
                // A non-array texture plays as one frame, e.g. 64x64 yields 16384 bytes in total.
                int frames = tpc.Layout == TextureLayout.Frames ? tpc.Layers.Count : 1;
                int frameBytes = tpc.Width * tpc.Height * 4;
                var rgba = new byte[frames * frameBytes];
                for (int frame = 0; frame < frames; frame++)
                    tpc.ToRgba8(frame).AsSpan(0, frameBytes).CopyTo(rgba.AsSpan(frame * frameBytes));
                result = new VideoEffectOverlay(resRef, rgba, tpc.Width, tpc.Height, frames,
                    tpc.Txi?.GetFloat("fps") ?? 0f);
            }
        }
        catch (Exception e) when
            (e is System.IO.InvalidDataException or System.IO.IOException or KeyNotFoundException)
        {
            Godot.GD.PushWarning($"Video effect overlay '{resRef}': {e.Message}");
        }
        return Cache[resRef] = result;
    }
}
