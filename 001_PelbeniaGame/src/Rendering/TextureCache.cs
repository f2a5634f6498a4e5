using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Decodes textures through the resource manager and keeps the uploaded Godot resources per resref,
/// misses included, so each name is decoded and uploaded at most once.
/// </summary>
public sealed class TextureCache
{
	private readonly ResourceManager _resources;
	private int _created;

	public TextureCache(ResourceManager resources)
	{
		_resources = resources;
		lock (Live)
		{
			// Dead references are pruned on every construction, so the static list grows only with
			// caches that are still reachable.
			Live.RemoveAll(static w => !w.TryGetTarget(out _));
			Live.Add(new WeakReference<TextureCache>(this));
		}
	}

	private readonly Dictionary<string, GameTexture?> _cache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Environment maps, either cube maps or flat textures.</summary>
	private readonly Dictionary<string, EnvironmentTexture?> _environments = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Per-surface TXI values, cached by resref.</summary>
	private readonly Dictionary<string, MaterialTxi> _materialTxi = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Texture data decoded by PeekData, handed over to Get so one sighting decodes once not twice.</summary>
	private readonly Dictionary<string, TextureData?> _peeked = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Blade hues per lightsaber texture.</summary>
	private readonly Dictionary<string, Vector3> _bladeHues = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Bump maps per resref, grayscale or converted to normal maps.</summary>
	private readonly Dictionary<string, BumpTexture?> _bumps = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Animated surfaces. Advance runs once per frame.</summary>
	private readonly List<TextureAnimation> _animations = [];

	/// <summary>Multi-frame images sampled as one texture array.</summary>
	private readonly Dictionary<string, FrameTexture?> _frames = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Every cache still alive, so a reload reaches all of them.</summary>
	private static readonly List<WeakReference<TextureCache>> Live = [];

	/// <summary>
	/// Re-decode every cached surface of every live cache and write the pixels into the existing textures.
	/// Returns how many were rewritten.
	/// </summary>
	public static int ReloadAll()
	{
		List<TextureCache> caches;
		lock (Live)
		{
			// Live targets are copied out under the lock and reloaded outside it, so a slow reload
			// never blocks a new cache from registering.
			caches = Live.Select(static w => w.TryGetTarget(out TextureCache? cache) ? cache : null).OfType<TextureCache>().ToList();
		}
		return caches.Sum(static c => c.Reload());
	}

	public int Reload()
	{
		int count = 0;
		// Derived values are cleared so they are worked out again from the new data. Misses in the
		// other caches are not retried, because only non-null entries are reloaded.
		_materialTxi.Clear();
		_peeked.Clear();
		_bladeHues.Clear();

		// Iterates a snapshot because the loop writes back into _cache; changing a dictionary
		// while enumerating it throws.
		foreach ((string resRef, GameTexture? texture) in _cache.ToList())
		{
			// Misses and non-image textures have nothing to write into and stay as they are.
			if (texture?.Texture is not ImageTexture image)
				continue;
			try
			{
				TextureData? data = TextureLoader.Load(_resources, resRef);
				// A name that now resolves to a cube map is skipped, since a flat ImageTexture
				// cannot take six faces; the old pixels remain.
				if (data is null || data.IsCubeMap)
					continue;
				// A procedural animation keeps its TextureAnimation and gets a new generator; a
				// flipbook gets new frames and rate. If the edited data no longer animates, the
				// pixels go into the texture the animation is driving.
				if (texture.Animation is { } animation && ProceduralTexture.Create(data, false, Seed(resRef)) is { } ani)
					animation.Replace(ani);
				else if (texture.Animation is { } cycled && DiffuseFrames(data) is { } diffuse)
					cycled.Replace(diffuse.Cycle, diffuse.Frames);
				else
					SetImage(image, ToImage(data, 0, colour: true));
				// Data is replaced so PeekData, GetMaterialTxi and Retained see the reloaded
				// texture, not the old one.
				_cache[resRef] = texture with { Data = data };
				count++;
			}
			catch (Exception ex) { GD.PushWarning($"Texture '{resRef}': {ex.Message}"); }
		}

		// The shader holds the texture, not the bytes, so new pixels through SetImage reach it.
		foreach ((string resRef, BumpTexture? bump) in _bumps.ToList())
		{
			if (bump?.Texture is not ImageTexture texture)
				continue;
			try
			{
				TextureData? data = TextureLoader.Load(_resources, resRef);
				// A bump whose kind changed (grayscale against normal) is skipped, because the
				// material was built for the old kind.
				if (data is null || BumpMaps.Classify(data) != bump.Kind)
					continue;
				if (bump.Kind == BumpKind.Height)
				{
					SetImage(texture, ToImage(data, 0));
				}
				else
				{
					ProceduralTexture? animated = ProceduralTexture.Create(data, true, Seed(resRef));
					if (animated is not null && bump.Animation is { } proceduralAnimation) { proceduralAnimation.Replace(animated); }
					else
					{
						(Image[] frames, FixedRateCycle? cycle) = BumpFrames(data);
						if (cycle is not null && bump.Animation is { } bumpAnimation) { bumpAnimation.Replace(cycle, frames); }
						else { texture.SetImage(frames[0]); DisposeAll(frames); }
					}
				}
				count++;
			}
			catch (Exception ex) { GD.PushWarning($"Bump map '{resRef}': {ex.Message}"); }
		}

		foreach ((string resRef, EnvironmentTexture? environment) in _environments.ToList())
		{
			if (environment is null)
				continue;
			try
			{
				TextureData? data = TextureLoader.Load(_resources, resRef);
				if (data is null) continue;
				// Only a like-for-like shape is rewritten: a cube stays a cube and a flat map
				// stays flat. A change of shape is left uncounted.
				if (environment.Texture is Cubemap cube && data.IsCubeMap)
				{
					Godot.Collections.Array<Image> faces = [];
					for (int face = 0; face < 6; face++)
						faces.Add(ToImage(data, face));
					cube.CreateFromImages(faces);
					DisposeAll(faces);
					count++;
				}
				else if (environment.Texture is ImageTexture texture && !data.IsCubeMap)
				{
					SetImage(texture, ToImage(data, 0));
					count++;
				}
			}
			catch (Exception ex) { GD.PushWarning($"Environment map '{resRef}': {ex.Message}"); }
		}
		return count;
	}

	public MaterialTxi GetMaterialTxi(string resRef)
	{
		if (resRef.Length == 0)
			return MaterialTxi.None;
		if (_materialTxi.TryGetValue(resRef, out MaterialTxi cached))
			return cached;
		TxiFile? txi = null;
		try
		{
			// An already uploaded texture supplies its TXI without a second read; otherwise only
			// the TXI is loaded, not the pixels.
			txi = _cache.TryGetValue(resRef, out GameTexture? loaded) && loaded is not null
				? loaded.Data.Txi
				: TextureLoader.LoadTxi(_resources, resRef);
		}
		catch (Exception ex) { GD.PushWarning($"Texture TXI '{resRef}': {ex.Message}"); }
		// A missing TXI is cached as well, so it is not looked up again.
		return _materialTxi[resRef] = MaterialTxi.From(txi);
	}

	public static readonly ConcurrentDictionary<string, (int Count, long Bytes)> UploadStats = new();

	/// <summary>
	/// The decoded data without a Godot upload: tools that sweep every texture decode each exactly once,
	/// and the full upload is reserved for what a scene actually renders. A later Get reuses the peeked data.
	/// </summary>
	public TextureData? PeekData(string resRef)
	{
		if (resRef.Length == 0)
			return null;
		// A cached miss returns null here too, without trying the peeked data.
		if (_cache.TryGetValue(resRef, out GameTexture? uploaded))
			return uploaded?.Data;
		if (_peeked.TryGetValue(resRef, out TextureData? data))
			return data;
		try
		{
			data = TextureLoader.Load(_resources, resRef);
		}
		catch (Exception ex) { GD.PushWarning($"Texture '{resRef}': {ex.Message}"); data = null; }
		// Failures are cached as null like misses, so a broken texture warns once rather than on
		// every peek.
		return _peeked[resRef] = data;
	}

	/// <summary>Whether a name has been read already (uploaded, peeked or found missing), so no read waits on it.</summary>
	public bool IsRead(string resRef) => _cache.ContainsKey(resRef) || _peeked.ContainsKey(resRef);

	/// <summary>The decoded data held now, by name, for a worker that must not touch the cache itself.</summary>
	public Dictionary<string, TextureData> DataSnapshot()
	{
		var snapshot = new Dictionary<string, TextureData>(StringComparer.OrdinalIgnoreCase);
		foreach (var (name, texture) in _cache)
			if (texture is not null)
				snapshot[name] = texture.Data;
		foreach (var (name, data) in _peeked)
			if (data is not null)
				snapshot.TryAdd(name, data);
		return snapshot;
	}

	/// <summary>Hands over data read elsewhere (a worker's), as a peek would; a name read already keeps what it has.</summary>
	public void Prime(string resRef, TextureData data)
	{
		if (!IsRead(resRef))
			_peeked[resRef] = data;
	}

	/// <summary>
	/// The lightsaber blade hue, cached per texture; white when the texture cannot be read.
	/// </summary>
	public Vector3 BladeHue(string resRef)
	{
		// Empty resrefs reach PeekData, which returns null, so they get and cache white.
		if (_bladeHues.TryGetValue(resRef, out Vector3 cached))
			return cached;
		TextureData? data = PeekData(resRef);
		Vector3 hue = data is not null ? SaberLights.BladeHue(data) : Vector3.One;
		return _bladeHues[resRef] = hue;
	}

	public GameTexture? Get(string resRef)
	{
		if (_cache.TryGetValue(resRef, out GameTexture? cached))
			return cached;
		GameTexture? texture = null;
		try
		{
			using Profiler.ScopeHandle _ = Profiler.Scope("Tex.Get");
			// Remove hands the peeked data over and drops it from _peeked, so the same decode is
			// never held twice.
			TextureData? data = _peeked.Remove(resRef, out TextureData? peeked) ? peeked : TextureLoader.Load(_resources, resRef);
			// Cube maps come through GetEnvironment.
			if (data is not null && !data.IsCubeMap)
			{
				if (ProceduralTexture.Create(data, false, Seed(resRef)) is { } generator)
				{
					// The generator's first image is uploaded at once so the surface has pixels
					// before the first Advance.
					ImageTexture image = Upload(TextureAnimation.ImageOf(generator));
					var animation = new TextureAnimation(image, generator);
					_animations.Add(animation);
					// _created only increases, giving each uploaded texture a distinct creation
					// order. Misses and failures take no number.
					texture = new GameTexture(image, data, _created++) { Animation = animation };
				}
				else if (DiffuseFrames(data) is { } diffuse)
				{
					// The first frame stands in until the cycle advances.
					ImageTexture image = Godot.ImageTexture.CreateFromImage(diffuse.Frames[0]);
					var animation = new TextureAnimation(image, diffuse.Cycle, diffuse.Frames);
					_animations.Add(animation);
					texture = new GameTexture(image, data, _created++) { Animation = animation };
				}
				else
				{
					texture = new GameTexture(ToGodot(data, 0, colour: true), data, _created++);
				}
			}
		}
		catch (Exception ex) { GD.PushWarning($"Texture '{resRef}': {ex.Message}"); }
		// Null is stored for misses, non-images and cube maps as well, so Get never retries them
		// until Reload.
		return _cache[resRef] = texture;
	}

	public EnvironmentTexture? GetEnvironment(string resRef)
	{
		if (_environments.TryGetValue(resRef, out EnvironmentTexture? cached))
			return cached;
		EnvironmentTexture? environment = null;
		try
		{
			using Profiler.ScopeHandle _ = Profiler.Scope("Tex.Env");
			TextureData? data = TextureLoader.Load(_resources, resRef);
			if (data is not null)
			{
				if (data.IsCubeMap)
				{
					Godot.Collections.Array<Image> faces = [];
					for (int face = 0; face < 6; face++)
						faces.Add(ToImage(data, face));
					var cube = new Godot.Cubemap();
					cube.CreateFromImages(faces);
					DisposeAll(faces);
					environment = new EnvironmentTexture(cube, true);
				}
				else
				{
					environment = new EnvironmentTexture(ToGodot(data), false);
				}
			}
		}
		catch (Exception ex) { GD.PushWarning($"Environment map '{resRef}': {ex.Message}"); }
		return _environments[resRef] = environment;
	}

	/// <summary>Advanced by <see cref="Advance"/>; one node's timer drives every animated surface at once.</summary>
	public IReadOnlyList<TextureAnimation> Animations => _animations;

	public void Advance(double dt)
	{
		foreach (TextureAnimation animation in _animations)
			animation.Advance(dt);
	}

	/// <summary>
	/// A stable per-texture noise seed: the FNV-1a hash of the lower-cased resref.
	/// </summary>
	private static uint Seed(string resRef)
	{
		// FNV-1a 32-bit offset basis; each character is XORed in, then multiplied by the FNV
		// prime, wrapping in unchecked uint arithmetic. Lower-casing first makes names that differ
		// only in case share a seed, matching the case-insensitive dictionaries.
		uint seed = 2166136261u;
		foreach (char c in resRef.ToLowerInvariant())
			seed = (seed ^ c) * 16777619u;
		return seed;
	}

	/// <summary>
	/// Every layer of a texture as one texture array, sampled by layer rather than played as a flipbook.
	/// Null when the name resolves to no texture or to a cube map.
	/// </summary>
	public FrameTexture? GetFrames(string resRef)
	{
		if (_frames.TryGetValue(resRef, out FrameTexture? cached))
			return cached;
		FrameTexture? frames = null;
		try
		{
			using Profiler.ScopeHandle _ = Profiler.Scope("Tex.Frames");
			TextureData? data = TextureLoader.Load(_resources, resRef);
			if (data is not null && !data.IsCubeMap)
			{
				// Only Array2D layouts have several frames; any other flat layout becomes a
				// one-layer array.
				int layers = data.Layout == TextureLayout.Frames ? data.Layers.Count : 1;
				Godot.Collections.Array<Image> images = [];
				for (int layer = 0; layer < layers; layer++)
					images.Add(ToImage(data, layer, colour: true));
				var array = new Texture2DArray();
				array.CreateFromImages(images);
				DisposeAll(images);
				frames = new FrameTexture(array, layers, data.Txi?.GetFloat("fps") ?? 0, data.Txi?.GetString("blending")?.ToLowerInvariant());
			}
		}
		catch (Exception ex) { GD.PushWarning($"Texture '{resRef}': {ex.Message}"); }
		return _frames[resRef] = frames;
	}

	/// <summary>A flipbook's diffuse frame set with its rate, or null for a single frame. The cycle holds
	/// the frames and releases their images when it frees.</summary>
	private static (Image[] Frames, FixedRateCycle Cycle)? DiffuseFrames(TextureData data)
	{
		float rate = data.Txi?.GetFloat("fps") ?? 0;
		// A single layer or a missing, zero or negative fps gives a plain texture. For example, 8
		// layers at fps 10 plays eight frames, each shown for 0.1 s.
		if (data.Layout != TextureLayout.Frames || data.Layers.Count < 2 || rate <= 0)
			return null;
		var frames = new Image[data.Layers.Count];
		for (int layer = 0; layer < frames.Length; layer++)
			frames[layer] = ToImage(data, layer);
		return (frames, new FixedRateCycle(frames.Length, rate));
	}

	/// <summary>
	/// A bump's height frames converted to RGBA8 normal maps with their full mip chain, plus a cycle when
	/// the TXI animates more than one frame.
	/// </summary>
	private static (Image[] Frames, FixedRateCycle? Cycle) BumpFrames(TextureData data)
	{
		List<byte[]> heights = BumpMaps.HeightFrames(data, out int width, out int height);
		float scaling = BumpMaps.Scaling(data.Txi);
		Image[] frames = heights.Select(h =>
			Image.CreateFromData(width, height, true, Image.Format.Rgba8,
				BumpMaps.NormalMapChain(h, width, height, scaling).SelectMany(static level => level).ToArray())).ToArray();
		foreach (Image frame in frames)
			Count("bump-normal", frame);
		float rate = data.Txi?.GetFloat("fps") ?? 0;
		// One frame or no positive fps gives no cycle, and the caller keeps only frames[0].
		return (frames, frames.Length > 1 && rate > 0 ? new FixedRateCycle(frames.Length, rate) : null);
	}

	public BumpTexture? GetBump(string resRef)
	{
		if (_bumps.TryGetValue(resRef, out BumpTexture? cached))
			return cached;
		BumpTexture? bump = null;
		try
		{
			using Profiler.ScopeHandle _ = Profiler.Scope("Tex.Bump");
			TextureData? data = TextureLoader.Load(_resources, resRef);
			if (data is not null)
			{
				BumpKind kind = BumpMaps.Classify(data);
				if (kind != BumpKind.Invalid)
				{
					if (kind == BumpKind.Height)
					{
						bump = new BumpTexture(ToGodot(data), kind, null, data.Txi);
					}
					else if (ProceduralTexture.Create(data, true, Seed(resRef)) is { } generator)
					{
						ImageTexture image = Upload(TextureAnimation.ImageOf(generator));
						var animation = new TextureAnimation(image, generator);
						_animations.Add(animation);
						bump = new BumpTexture(image, kind, animation, data.Txi);
					}
					else
					{
						(Image[] frames, FixedRateCycle? cycle) = BumpFrames(data);
						// Frames stay alive while a cycle uses them; without a cycle they are
						// disposed once frame 0 is uploaded.
						ImageTexture image = ImageTexture.CreateFromImage(frames[0]);
						TextureAnimation? animation = null;
						if (cycle is not null)
						{
							animation = new TextureAnimation(image, cycle, frames);
							_animations.Add(animation);
						}
						else DisposeAll(frames);
						bump = new BumpTexture(image, kind, animation, data.Txi);
					}
				}
			}
		}
		catch (Exception ex) { GD.PushWarning($"Bump map '{resRef}': {ex.Message}"); }
		return _bumps[resRef] = bump;
	}

	/// <summary>Tallies the bytes of every image handed to Godot, per kind and format.</summary>
	private static void Count(string kind, Image image) => UploadStats.AddOrUpdate(
		$"{kind} {image.GetFormat()}", (1, image.GetDataSize()), (_, v) => (v.Count + 1, v.Bytes + image.GetDataSize()));

	/// <summary>The textures held by every live cache and the byte total of their decoded layers.</summary>
	public static (int Textures, long PixelBytes) Retained()
	{
		long bytes = 0;
		int count = 0;
		lock (Live)
		{
			foreach (WeakReference<TextureCache> reference in Live)
			{
				if (!reference.TryGetTarget(out TextureCache? cache))
					continue;
				// OfType skips the null misses, so only loaded textures are counted, from stored
				// data rather than GPU sizes.
				foreach (GameTexture texture in cache._cache.Values.OfType<GameTexture>())
				{
					count++;
					foreach (var blocks in texture.Data.Layers)
						bytes += blocks.Sum(static block => (long)block.Length);
				}
			}
		}
		return (count, bytes);
	}

	private static ImageTexture ToGodot(TextureData data, int layer = 0, bool colour = false) => Upload(ToImage(data, layer, colour));

	/// <summary>Uploads the image and releases it.</summary>
	private static ImageTexture Upload(Image image)
	{
		var texture = ImageTexture.CreateFromImage(image);
		image.Dispose();
		return texture;
	}

	// SetImage marshals the pixel bytes like CreateFromImage does, just into an existing texture.
	private static void SetImage(ImageTexture texture, Image image) { texture.SetImage(image); image.Dispose(); }

	/// <summary>Disposes every image once it has been uploaded.</summary>
	private static void DisposeAll(IEnumerable<Image> images)
	{
		foreach (Image item in images)
			item.Dispose();
	}

	private static Image ToImage(TextureData data, int layer, bool colour = false)
	{
		Image image;
		// Colour surfaces may be uploaded with their top level only.
		if (colour && TextureMipmaps.LevelZeroOnly(data))
		{
			image = data.HasFullMipChain
				? Image.CreateFromData(data.Width, data.Height, false, GodotFormat(data.Format), data.Layers[layer][0])
				: Image.CreateFromData(data.Width, data.Height, false, Image.Format.Rgba8, data.ToRgba8(layer, 0));
		}
		else if (data.HasFullMipChain)
		{
			// The stored levels are joined largest first; Godot expects one buffer holding the
			// full chain.
			byte[] levels = [.. data.Layers[layer].SelectMany(static m => m)];
			// A single stored level is passed as non-mipmapped, otherwise Godot would expect more
			// bytes than given.
			bool mipmapped = data.MipCount > 1;
			image = Image.CreateFromData(data.Width, data.Height, mipmapped, GodotFormat(data.Format), levels);
		}
		else
		{
			byte[] base0 = data.ToRgba8(layer, 0);
			image = Image.CreateFromData(data.Width, data.Height, false, Image.Format.Rgba8, base0);
			// Without a stored chain, the RGBA8 base is expanded and its mips are built by Godot.
			image.GenerateMipmaps(false);
		}
		Count(colour ? "colour" : "env/bump-asstored", image);
		return image;
	}

	private static Image.Format GodotFormat(TextureFormat format) => format switch
	{
		TextureFormat.Rgba8 => Image.Format.Rgba8,
		TextureFormat.L8 => Image.Format.L8,
		TextureFormat.Rgb8 => Image.Format.Rgb8,
		TextureFormat.Dxt1 => Image.Format.Dxt1,
		TextureFormat.Dxt5 => Image.Format.Dxt5,
		_ => throw new ArgumentOutOfRangeException(nameof(format)),
	};
}
