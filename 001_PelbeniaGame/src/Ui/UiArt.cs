using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>Flat interface illustrations: <c>ui/&lt;folder&gt;/&lt;name&gt;.svg</c>, embedded in the assembly.
/// Each is drawn from the SVG at the size asked for. The 64-unit canvas those were drawn on is their pitch unless
/// <see cref="Get(string,string,int,float)"/> says some other one.</summary>
public static class UiArt {
	public const int Canvas = 64;
	static readonly Dictionary<(string Folder, string Name, int Pixels, float Canvas), Texture2D?> Cache = [];
	/// <summary>The source each backed texture came from, so a caller handed only a Texture2D can still ask for it at another size.</summary>
	static readonly Dictionary<Texture2D, (string Folder, string Name, float Canvas)> Sources = [];

	/// <summary>The same art drawn at <paramref name="pixels"/> instead of the size first asked for, or the
	/// texture itself when it already has that width or was never from here.</summary>
	public static Texture2D AtSize(Texture2D texture, int pixels) {
		// A texture that isn't in Sources, or is already this width, is returned as is. A failed
		// redraw also falls back to the original.
		if (pixels == texture.GetWidth() || !Sources.TryGetValue(texture, out var source)) return texture;
		return Get(source.Folder, source.Name, pixels, source.Canvas) ?? texture;
	}

	/// <summary>Whether <paramref name="texture"/> is art from here that <see cref="AtSize"/> can draw again.</summary>
	public static bool IsArt(Texture2D texture) => Sources.ContainsKey(texture);

	/// <summary>Drawn at its authored 64.</summary>
	public static Texture2D? Get(string folder, string name, int pixels) => Get(folder, name, pixels, Canvas);

	/// <summary>Drawn at <paramref name="pixels"/> (clamped to 4..1024) from a canvas of <paramref name="canvas"/> units.
	/// Cached per size; null when the art is missing or doesn't decode.</summary>
	public static Texture2D? Get(string folder, string name, int pixels, float canvas) {
		// Clamped before the key is built, so sizes outside 4..1024 share the clamped entry.
		pixels = Math.Clamp(pixels, 4, 1024);
		var key = (folder, name, pixels, canvas);
		if (Cache.TryGetValue(key, out var cached)) return cached;
		Texture2D? texture = null;
		var resource = $"ui/{folder}/{name}.svg";
		using (var stream = typeof(UiArt).Assembly.GetManifestResourceStream(resource)) {
			if (stream is not null) {
				var bytes = new byte[stream.Length];
				stream.ReadExactly(bytes);
				var image = new Image();
				// The SVG scale is pixels over canvas units. For example, 72 pixels from the 64
				// canvas draws at 1.125.
				if (image.LoadSvgFromBuffer(bytes, pixels / canvas) == Error.Ok) {
					texture = ImageTexture.CreateFromImage(image);
					// Kept so a caller handed only this texture can still ask for it at another size: AtSize.
					Sources[texture] = (folder, name, canvas);
				} else GD.PushWarning($"ui art {folder}/{name}: SVG didn't decode");
			}
		}
		// A miss is cached as null too, so absent or undecodable art isn't read and decoded again
		// on every call.
		Cache[key] = texture;
		return texture;
	}
}
