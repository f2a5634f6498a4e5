using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>The interface's type faces. The chosen interface font picks the family that <see cref="Title"/>,
/// <see cref="Body"/> and <see cref="Conversation"/> come from; the mono is JetBrains Mono and the race face is
/// Audiowide. A face change tells <see cref="UiStyle"/>, which every control's theme keys on.</summary>
static class UiFonts {
	static InterfaceFont _face;
	public const float ConversationTighten = 0.12f;

	public static InterfaceFont Face {
		get => _face;
		set {
			if (value == _face) return;
			_face = value;
			// Cached variations wrap the old family's font, so they are dropped before UiStyle
			// rebuilds themes.
			ConversationSizes.Clear();
			UiStyle.FontsChanged();
		}
	}

	public static LauncherAssets.FontFamily Family =>
		_face == InterfaceFont.OpenDyslexic ? LauncherAssets.FontFamily.OpenDyslexic : LauncherAssets.FontFamily.Chakra;

	public static Font Title => LauncherAssets.Font(Family, 600);
	public static Font Body => LauncherAssets.Font(Family, 400);
	public static Font Conversation => LauncherAssets.Font(Family, 400);

	/// <summary>The conversation face at <paramref name="px"/>, its line spacing tightened by
	/// <see cref="ConversationTighten"/> of the size, split between top and bottom.</summary>
	public static Font ConversationAt(int px) {
		if (ConversationSizes.TryGetValue(px, out var font)) return font;
		// Half the tightening goes to each side. For example, px 20 gives 20 × 0.12 / 2 = 1.2,
		// which rounds to 1, so top and bottom spacing are each -1.
		int trim = (int)MathF.Round(px * ConversationTighten / 2f);
		var baseFont = Conversation;
		var variation = new FontVariation { BaseFont = baseFont, SpacingTop = -trim, SpacingBottom = -trim };
		// The base font's fallbacks are copied onto the variation, so glyphs the base lacks still
		// resolve through them.
		variation.Fallbacks = baseFont.Fallbacks;
		font = variation;
		ConversationSizes[px] = font;
		return font;
	}

	public static Font Mono => LauncherAssets.MonoFont("jetbrainsmono/JetBrainsMono-Regular.ttf");
	public static Font Race => LauncherAssets.MonoFont("audiowide/Audiowide-Regular.ttf");

	/// <summary>The text upper-cased in the current culture, cached.</summary>
	public static string Caps(string text) {
		if (string.IsNullOrEmpty(text)) return text;
		if (CapsCache.TryGetValue(text, out var caps)) return caps;
		// The whole cache is cleared at 512 entries, which bounds memory at the cost of
		// recomputing.
		if (CapsCache.Count >= 512) CapsCache.Clear();
		caps = text.ToUpper(CultureInfo.CurrentCulture);
		CapsCache[text] = caps;
		return caps;
	}

	public static float Width(Font font, string text, int size, bool caps = false) {
		if (string.IsNullOrEmpty(text)) return 0f;
		return font.GetStringSize(caps ? Caps(text) : text, HorizontalAlignment.Left, -1f, size).X;
	}

	static readonly Dictionary<int, Font> ConversationSizes = [];
	static readonly Dictionary<string, string> CapsCache = [];
}

/// <summary>A theme file per game, compiled in (see <see cref="UiTheme.FileName"/>).</summary>
static class UiThemes {
	static readonly Dictionary<GameKind, UiTheme> Cache = [];

	public static UiTheme For(GameKind game) {
		if (Cache.TryGetValue(game, out var theme)) return theme;
		// Parsed once per game. A theme that isn't embedded throws from Read, and nothing is
		// cached for it.
		theme = UiTheme.Parse(Read(UiTheme.FileName(game)));
		Cache[game] = theme;
		return theme;
	}

	/// <summary>A theme derived from <paramref name="baseTheme"/> by a file that only describes the overrides
	/// it makes (see <see cref="UiTheme.ParseVariant"/>).</summary>
	static readonly Dictionary<(UiTheme, string), UiTheme> Variants = [];

	public static UiTheme Variant(UiTheme baseTheme, string fileName) {
		// Keyed by the base theme instance together with the file name.
		if (Variants.TryGetValue((baseTheme, fileName), out var theme)) return theme;
		theme = UiTheme.ParseVariant(baseTheme, Read(fileName));
		Variants[(baseTheme, fileName)] = theme;
		return theme;
	}

	static string Read(string fileName) {
		var resource = $"ui/themes/{fileName}";
		using var stream = typeof(UiThemes).Assembly.GetManifestResourceStream(resource)
			?? throw new InvalidDataException($"UI theme '{resource}' is not embedded.");
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}

	public static Color ToGodot(this UiColor c) => new(c.R, c.G, c.B, c.A);
}
