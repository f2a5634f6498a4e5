using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Ui;

/// <summary>
/// The colour theme the UI draws with, saved per game as ui/k1.json or ui/tsl.json.
/// </summary>
public sealed record UiTheme {
	/// <summary>
	/// Parse ignores unknown keys, while ParseVariant rejects them.
	/// </summary>
	static readonly JsonSerializerOptions Json = new JsonSerializerOptions {
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
	};

	/// <summary>Every colour component of <see cref="UiTheme"/> (excludes
	/// <c>panelOpacity</c>), in declaration order.</summary>
	public static readonly IReadOnlyList<string> ColourNames = [
		"accent", "brightAccent", "fadedBorder", "focusBorder", "selectedBorder", "panelFill",
		"titleText", "bodyText", "disabledText", "newText", "combat", "health", "barTrack",
		"force", "friendly", "warning", "classSkill", "lightSide", "darkSide", "noticeGreen",
		"cardPlus", "cardMinus", "cardMain", "healthFill", "forceFill", "barEmptyBorder", "buff",
		"darkFill", "raisedFill", "levelUp"
	];

	/// <summary>The variant store's filename inside <c>ui/variants/</c>.</summary>
	public const string StoreVariantFileName = "store.json";

	public UiColor Accent { init; get; }

	public UiColor BrightAccent { init; get; }

	public UiColor FadedBorder { init; get; }

	public UiColor FocusBorder { init; get; }

	public UiColor SelectedBorder { init; get; }

	public UiColor PanelFill { init; get; }

	/// <summary>
	/// This default is kept only when the JSON has no panelOpacity key.
	/// </summary>
	public float PanelOpacity { init; get; } = 0.8f;

	public UiColor TitleText { init; get; }

	public UiColor BodyText { init; get; }

	public UiColor DisabledText { init; get; }

	public UiColor NewText { init; get; }

	public UiColor Combat { init; get; }

	public UiColor Health { init; get; }

	public UiColor BarTrack { init; get; }

	public UiColor Force { init; get; }

	public UiColor Friendly { init; get; }

	public UiColor Warning { init; get; }

	public UiColor ClassSkill { init; get; }

	public UiColor LightSide { init; get; }

	public UiColor DarkSide { init; get; }

	public UiColor NoticeGreen { init; get; }

	public UiColor CardPlus { init; get; }

	public UiColor CardMinus { init; get; }

	public UiColor CardMain { init; get; }

	public UiColor HealthFill { init; get; }

	public UiColor ForceFill { init; get; }

	public UiColor BarEmptyBorder { init; get; }

	public UiColor Buff { init; get; }

	public UiColor DarkFill { init; get; }

	public UiColor RaisedFill { init; get; }

	public UiColor LevelUp { init; get; }

	/// <summary>The window fill: <see cref="PanelFill"/> at <see cref="PanelOpacity"/>.</summary>
	public UiColor Panel {
		get => PanelFill.WithAlpha(PanelOpacity);
	}

	/// <summary>Parses a theme from its JSON; an absent panelOpacity keeps its default.
	/// Throws <see cref="InvalidDataException"/> on malformed JSON, or a theme missing any colour, or with panelOpacity outside 0..1.</summary>
	public static UiTheme Parse(string json) {
		UiTheme theme;
		try {
			theme = JsonSerializer.Deserialize<UiTheme>(json, Json);
		} catch (JsonException ex) {
			throw new InvalidDataException("Bad UI theme: " + ex.Message, ex);
		}

		// The literal JSON null deserializes to null rather than throwing.
		if (theme is null)
			throw new InvalidDataException("Bad UI theme: empty.");

		// The deserializer silently leaves an absent colour at its default, so presence is checked
		// against the raw JSON keys, case-insensitively to match PropertyNameCaseInsensitive.
		using var document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
		var properties = document.RootElement.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var name in ColourNames)
			if (!properties.Contains(name))
				throw new InvalidDataException("Bad UI theme: no '" + name + "' colour.");

		// Written as a comparison against 0 and 1 rather than a range test, so NaN passes both
		// checks.
		if (theme.PanelOpacity < 0 || theme.PanelOpacity > 1)
			throw new InvalidDataException($"Bad UI theme: panelOpacity {theme.PanelOpacity} is outside 0..1.");

		return theme;
	}

	/// <summary>The theme file for a game: ui/k1.json or ui/tsl.json.</summary>
	public static string FileName(GameKind game) => game == GameKind.TSL ? "tsl.json" : "k1.json";

	/// <summary>
	/// Parses a UI variant (a sparse partial of this record):
	/// each key replaces the same-named component of a clone of <paramref name="baseTheme"/>;
	/// any key not a UiTheme component throws <see cref="InvalidDataException"/>. The base is left unmodified.
	/// </summary>
	public static UiTheme ParseVariant(UiTheme baseTheme, string json) {
		JsonObject theme;
		JsonObject partial;
		try {
			// The base is serialized with its C# property names (no naming policy), so its keys
			// can differ in case from the variant's keys.
			theme = JsonNode.Parse(JsonSerializer.Serialize(baseTheme, Json))!.AsObject();
			partial = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })?.AsObject()
				?? throw new InvalidDataException("Bad UI theme variant: empty.");
		} catch (Exception ex) when (ex is JsonException or InvalidOperationException) {
			throw new InvalidDataException("Bad UI theme variant: " + ex.Message, ex);
		}

		foreach (var (name, node) in partial) {
			if (!name.Equals("panelOpacity", StringComparison.OrdinalIgnoreCase) && !ColourNames.Contains(name, StringComparer.OrdinalIgnoreCase))
				throw new InvalidDataException("Bad UI theme variant: unknown key '" + name + "'.");

			// Removing the matching key first, whatever its case, keeps the merged object from
			// holding both "Accent" and "accent", which Parse would read as the same property.
			var existing = theme.Select(p => p.Key).FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (existing is not null)
				theme.Remove(existing);

			// A node can belong to only one parent, so it is cloned rather than moved out of the
			// partial being enumerated. A JSON null value stays null.
			theme[name] = node?.DeepClone();
		}

		// Re-parsing the merged JSON applies the same colour-presence and opacity-range checks as
		// a full theme.
		return Parse(theme.ToJsonString());
	}
}
