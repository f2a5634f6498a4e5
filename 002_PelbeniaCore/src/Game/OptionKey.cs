using System.Globalization;
using System.Text;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Game;

/// <summary>
/// One option in the game's ini: where it is stored, how it is read and written, and how it is shown.
/// </summary>
/// <param name="Section">INI section, without the surrounding brackets.</param>
/// <param name="Key">Key of the option within its section.</param>
/// <param name="Kind">How the value is stored.</param>
/// <param name="Default">Value used when the ini has none.</param>
/// <param name="Writer">How the value is written back.</param>
/// <param name="Min">Lower bound applied by <see cref="Normalize"/>.</param>
/// <param name="Max">Upper bound applied by <see cref="Normalize"/>.</param>
/// <param name="HasDefault">Whether an absent key has a real default.</param>
public sealed record OptionKey(
	string Section, string Key, OptionKind Kind, double Default, OptionWriter Writer,
	double? Min = null, double? Max = null, bool HasDefault = true)
{
	/// <summary>
	/// Position of this entry.
	/// </summary>
	public int Index { get; internal set; }

	/// <summary>
	/// Label text, or null when the option has none and shows its raw key.
	/// </summary>
	public string Label { get; init; }

	/// <summary>
	/// Longer wording, or null when there is none.
	/// </summary>
	public string Description { get; init; }

	/// <summary>
	/// What each value means, one element per value, or null when there are none.
	/// </summary>
	public IReadOnlyList<string> Choices { get; init; }

	/// <summary>
	/// Values matching <see cref="Choices"/> element by element, or null.
	/// </summary>
	public IReadOnlyList<int> ChoiceValues { get; init; }

	/// <summary>
	/// Whether every element of <see cref="Choices"/> is looked up in translations. When false,
	/// only the elements listed in <see cref="TranslatedChoices"/> are.
	/// </summary>
	public bool ChoicesTranslated { get; init; } = true;

	/// <summary>
	/// Which elements are translated when ChoicesTranslated is false.
	/// </summary>
	public IReadOnlySet<int> TranslatedChoices { get; init; }

	/// <summary>
	/// Which choices the option offers now, by index; null offers every one.
	/// </summary>
	public Func<int, bool> Offered { get; init; }

	/// <summary>
	/// Whether this element's text is translated.
	/// </summary>
	public bool IsChoiceTranslated(int index) =>ChoicesTranslated || TranslatedChoices?.Contains(index) == true;

	/// <summary>
	/// Prefix of every translation key for this option.
	/// </summary>
	public string TextKeyStem => "options." + KeyPart(Section) + "." + KeyPart(Key);

	/// <summary>
	/// The key under which this option's label is looked up in translations.
	/// </summary>
	public string LabelKey =>TextKeyStem + ".label";

	/// <summary>
	/// The key under which this option's description is looked up in translations.
	/// </summary>
	public string DescriptionKey =>TextKeyStem + ".description";

	/// <summary>
	/// The key under which choice / element number <paramref name="index"/> of this option is looked up.
	/// </summary>
	public string ChoiceKey(int index) =>TextKeyStem + ".choice." + index.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// The engine string used for the label, when known.
	/// </summary>
	public GameStrRef? LabelWord { get; init; }

	/// <summary>
	/// The same, for each element, keyed by element index.
	/// </summary>
	public IReadOnlyDictionary<int, GameStrRef> ChoiceWords { get; init; }

	/// <summary>
	/// The label as displayed: the raw key when there is no label, the engine string when known,
	/// otherwise the translation.
	/// </summary>
	public string DisplayLabel => Label is null ? Key : LabelWord is { } w ? GameStrings.Get(w) : Strings.T(LabelKey);

	/// <summary>
	/// The description as displayed, or null when there is none.
	/// </summary>
	public string DisplayDescription => Description is null ? null : Strings.T(DescriptionKey);

	/// <summary>
	/// The display string for the given setting value, clamped to the range of choices, or empty when there are no choices.
	/// </summary>
	public string DisplayChoice(int index)
	{
		var c = Choices;
		// An empty list is treated like a missing one, which also keeps the clamp below from
		// getting an upper bound of -1.
		if (c is null || c.Count == 0)
			return "";
		// Out-of-range values show the first or last choice instead of throwing, so a stored value
		// of -1 shows element 0 and a value past the end shows the last element.
		index = Math.Clamp(index, 0, c.Count - 1);
		// The engine string for an element takes priority over a translation, and the raw text in
		// Choices is used only when the element is neither mapped to an engine string nor
		// translated.
		return ChoiceWords is not null && ChoiceWords.TryGetValue(index, out var w) ? GameStrings.Get(w)
			: IsChoiceTranslated(index) ? Strings.T(ChoiceKey(index))
			: c[index];
	}

	/// <summary>
	/// Every in-range value as displayed, in order.
	/// </summary>
	public IReadOnlyList<string> DisplayChoices =>
		Choices is null ? null :
		Enumerable.Range(0, Choices.Count).Select(DisplayChoice).ToArray();

	/// <summary>
	/// Lower-cases a string, replacing each run of characters other than ASCII letters and digits with a
	/// single underscore and dropping leading and trailing ones. Used when building TextKeyStem.
	/// </summary>
	public static string KeyPart(string text)
	{
		// A run of separators becomes one underscore, and a leading run is dropped because nothing
		// has been appended yet. For example, " Grass Quality! " gives "grass_quality".
		var sb = new StringBuilder(text.Length);
		foreach (var ch in text)
		{
			// Non-ASCII letters count as separators, so accented keys lose those characters rather
			// than keeping them in the translation key.
			if (char.IsAsciiLetterOrDigit(ch))
				sb.Append(char.ToLowerInvariant(ch));
			else if (sb.Length > 0 && sb[^1] != '_')
				sb.Append('_');
		}

		// At most one underscore can trail, since runs are already collapsed, so removing a single
		// character is enough. Text made only of separators gives an empty string.
		if (sb.Length > 0 && sb[^1] == '_')
			--sb.Length;
		return sb.ToString();
	}

	/// <summary>
	/// Whether this setting is live; true unless stated otherwise.
	/// </summary>
	public bool Live { get; init; } = true;

	/// <summary>
	/// Only meaningful for one of the two engines.
	/// </summary>
	public GameKind? OnlyIn { get; init; }

	/// <summary>
	/// True when this setting belongs on the graphics options page.
	/// </summary>
	public bool GraphicsPage { get; init; }

	/// <summary>
	/// True when this setting belongs on the gameplay options page.
	/// </summary>
	public bool GameplayPage { get; init; }

	/// <summary>
	/// Whether this setting is hidden from the options pages.
	/// </summary>
	public bool Hidden { get; init; }

	/// <summary>
	/// Whether this entry is shown for a given game.
	/// </summary>
	public bool AppliesTo(GameKind game) => OnlyIn is not { } one || one == game;

	/// <summary>
	/// The default in TSL, when it differs from <see cref="Default"/>.
	/// </summary>
	public double? TslDefault { get; init; }

	/// <summary>
	/// An option's default value in the given game, or its Default if there is none for that game.
	/// </summary>
	public double DefaultFor(GameKind game) => game == GameKind.TSL && TslDefault is double d ? d : Default;

	/// <summary>
	/// The value of the entry given the string the ini holds for it, or null when the ini
	/// does not hold it at all and the entry has no default.
	/// </summary>
	public double? Read(string text) => Read(text, GameKind.K1);

	/// <summary>
	/// <see cref="Read(string)"/> for a specific game — the Default an absent key takes depends on it.
	/// </summary>
	public double? Read(string text, GameKind game) => text is not null
		? Normalize(Kind == OptionKind.Float ? IniFile.Atof(text) : IniFile.Atol(text))
		: HasDefault ? DefaultFor(game) : null;

	/// <summary>
	/// Converts the value to its kind and clamps it to Min and Max.
	/// </summary>
	public double Normalize(double value)
	{
		// Each kind maps to a fixed shape before clamping: Flag keeps only the low bit (3 gives 1,
		// 2 gives 0), Bool turns any non-zero into 1, Byte keeps the low eight bits (300 gives
		// 44), Float rounds to single precision, and Level3 keeps 0 or 1 and sends every other
		// value, negatives included, to 2. The casts to int truncate toward zero, so 2.9 becomes
		// 2.
		value = Kind switch
		{
			OptionKind.Flag => (int)value & 1,
			OptionKind.Bool => value != 0 ? 1 : 0,
			OptionKind.Byte => (int)value & 0xFF,
			OptionKind.Float => (float)value,
			OptionKind.Level3 => (int)value is 0 or 1 ? (int)value : 2,
			_ => (int)value,
		};
		// Clamping runs after the kind conversion, so Min and Max see the converted value and can
		// still move it outside the kind's usual shape, such as a Flag with Min 2.
		if (Min is { } min && value < min)
			value = min;
		// When Min is greater than Max, Max wins because it is applied last.
		if (Max is { } max && value > max)
			value = max;
		return value;
	}

	/// <summary>
	/// How the value is written into the ini.
	/// </summary>
	public string Format(double value) => Kind == OptionKind.Float
		? value.ToString("F6", CultureInfo.InvariantCulture)
		: ((int)value).ToString(CultureInfo.InvariantCulture);
}
