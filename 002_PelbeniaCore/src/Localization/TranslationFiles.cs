using System.Text;

namespace Pelbenia.Core.Localization;

/// <summary>
/// The files translators work with: one <c>.po</c> per Pelbenia part and language in the lang folder,
/// holding Pelbenia's strings with their English as notes, the remarks on where each text shows and
/// what its <c>{0}</c> stands for, and any translation that's already there.
/// </summary>
public static class TranslationFiles
{
	private const string EnglishNote = "English";

	public const string ReadmeName = "README.txt";

	private const string Readme =
		"""
		Translating Pelbenia
		==================

		This folder holds your translation of Pelbenia's own text (the launcher, Pelbenia's
		interface and options). The game's own text comes from the game and isn't here.

		Each folder is one part of Pelbenia (launcher, ui, options, ...) with one file
		per language, named by its code (ru.po is Russian). To translate:

		1. Open a .po file in Poedit (poedit.net) or any text editor that saves UTF-8.
		2. For each entry, write your text in msgstr. Leave msgid alone: it's a key.
		   The "English:" note above each entry is the text to translate; the notes
		   below it say where the text shows and what {0}, {1} stand for.
		3. Keep every {0}, {1}... (they're filled in: a name, a number). Their order
		   in your sentence can change.
		4. An entry with msgstr[0], msgstr[1]... is one text per plural form; the
		   file's Plural-Forms line says which counts take which form.
		5. "#, fuzzy" marks a text Pelbenia doesn't use yet (its English changed since
		   it was translated): check it, then delete that line (Poedit: clear
		   "Needs work").
		6. Save, then pick your language: the launcher's language button (bottom
		   right), and in the game Options > Interface Language. In the launcher,
		   picking it again reloads your files. Anything not translated yet shows
		   in English. A file with a mistake is named in the log (look for "text:").

		When Pelbenia is updated with new text, the launcher's Help translate window
		adds the new entries to your files and keeps what you've done.

		To share your translation, send the whole lang folder to the Pelbenia team.
		""";

	public static IReadOnlyList<(string Component, string English)> BuiltInEnglish() =>
		StringCatalog.BuiltIn().Where(f => f.Language == "en")
			.Select(f => (Component: ComponentOf(f.Resource), English: f.Text)).OrderBy(f => f.Component, StringComparer.Ordinal).ToList();

	public static IReadOnlyList<(string Component, string Text)> BuiltIn(string code) =>
		StringCatalog.BuiltIn().Where(f => string.Equals(f.Language, code, StringComparison.OrdinalIgnoreCase))
			.Select(f => (Component: ComponentOf(f.Resource), f.Text)).OrderBy(f => f.Component, StringComparer.Ordinal).ToList();

	/// <summary>
	/// The strings to translate, from a lang folder: each part folder's <c>en.po</c>, by part name.
	/// </summary>
	public static IReadOnlyList<(string Component, string Text)> EnglishIn(string langFolder) =>
		Directory.GetDirectories(langFolder)
			.Where(d => File.Exists(Path.Combine(d, "en.po")))
			.Select(d => (Component: Path.GetFileName(d), Text: File.ReadAllText(Path.Combine(d, "en.po"), System.Text.Encoding.UTF8)))
			.OrderBy(f => f.Component, StringComparer.Ordinal).ToList();

	/// <summary>
	/// Languages Pelbenia can show text in: those with shipped text or a translation of their own,
	/// plus English.
	/// </summary>
	public static IReadOnlyList<InterfaceLanguage> Available(IEnumerable<string> extraFolders)
	{
		var codes = StringCatalog.Sources(extraFolders, []).Select(s => s.Language).ToHashSet(StringComparer.OrdinalIgnoreCase);
		codes.Add("en");
		return InterfaceLanguages.All.Where(l => codes.Contains(l.Code)).ToList();
	}

	/// <summary>
	/// Writes one language's translation files, one per part: every English entry, with any
	/// translation already in the file (a re-run of this keeps the translators' work), else the
	/// built-in one from <paramref name="shipped"/>. The returned results say which files were
	/// made or changed; a file whose content is unchanged isn't rewritten.
	/// </summary>
	public static IReadOnlyList<TranslationFileResult> Write(
		string folder, InterfaceLanguage language, IReadOnlyList<(string Component, string Text)> english,
		IReadOnlyList<(string Component, string Text)>? shipped = null)
	{
		// The English file is what every other language is built from, so asking for it is refused
		// rather than overwriting the source with a copy of itself.
		if (language.Code == "en")
			throw new InvalidDataException("en.po is the source text: it isn't made from itself");

		var written = new List<(string Path, string Content, bool Existed, bool Changed, string Component, TranslationCounts Counts)>();
		foreach (var (component, text) in english)
		{
			var path = Path.Combine(folder, component, language.Code + ".po");
			var pelbenia = PoFile.Parse(text, $"{component}/en.po");
			string? existing = null;
			PoFile? previous = null;
			if (File.Exists(path))
			{
				existing = File.ReadAllText(path, System.Text.Encoding.UTF8);
				previous = PoFile.Parse(existing, path);
			}
			// When the shipped list holds the same part twice, the last one wins.
			PoFile? own = null; // This part's built-in translation, for the entries that have no translation of their own yet.
			foreach (var (sc, st) in shipped ?? [])
				if (sc == component) own = PoFile.Parse(st, $"{component}/{language.Code}.po (built in)");
			var content = Make(pelbenia, component, language, previous, out var partCounts, own);
			// Line endings are normalised before comparing, so a file saved with CRLF but
			// otherwise identical counts as unchanged and isn't rewritten.
			written.Add((path, content, existing != null, existing?.Replace("\r\n", "\n") != content, component, partCounts));
		}
		// Only now that every part built without error: writing them one at a time would leave a
		// folder that a broken file had stopped short — the first two parts updated, the third not.
		var results = new List<TranslationFileResult>();
		foreach (var (path, content, existed, changed, component, partCounts) in written)
		{
			if (changed)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
			}
			results.Add(new(component, path, !existed, changed, partCounts));
		}
		return results;
	}

	/// <summary>
	/// Writes the lang folder's README for translators when it isn't there yet; one already on
	/// disk is left as it is.
	/// </summary>
	public static string WriteReadme(string folder)
	{
		var path = Path.Combine(folder, ReadmeName);
		if (!File.Exists(path))
		{
			Directory.CreateDirectory(folder);
			// Written with the platform's line endings so the README opens cleanly in a plain text
			// editor.
			File.WriteAllText(path, Readme.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
				new System.Text.UTF8Encoding(false));
		}
		return path;
	}

	/// <summary>
	/// One part of Pelbenia in one language: every entry of <paramref name="english"/>, with that language's
	/// text where it's known — its own translation from <paramref name="existing"/>, or else the one
	/// from <paramref name="shipped"/>. A translation written against English that has changed since
	/// is marked <c>#, fuzzy</c>. <paramref name="counts"/> says how many are translated, need a check,
	/// are untranslated, and how many of <paramref name="existing"/>'s translations Pelbenia no longer uses.
	/// </summary>
	public static string Make(PoFile english, string component, InterfaceLanguage language, PoFile? existing, out TranslationCounts counts, PoFile? shipped = null)
	{
		var text = new StringBuilder();
		text.Append("# Pelbenia's ").Append(component).Append(" text in ").Append(language.EnglishName)
			.Append(" (").Append(language.NativeName).Append(").\n");
		text.Append("# Translate each msgstr and leave each msgid as it is: the English is in the \"English:\" note above it.\n");
		text.Append("# Pelbenia wrote this file from en.po and adds new keys to it (").Append(ReadmeName).Append(" in the lang folder).\n");

		// The header entry: the fields of the language's own file, else of the built-in one, with the
		// language and a plural definition: the one already there, else the language's known forms.
		var fields = ((existing ?? shipped)?.HeaderFields ?? []).ToList();
		// Language always goes first in the header; an existing field keeps its original spelling
		// of the key.
		SetField(fields, "Language", language.Code, first: true);
		foreach (var field in new[] { ("MIME-Version", "1.0"), ("Content-Type", "text/plain; charset=UTF-8"), ("Content-Transfer-Encoding", "8bit") })
			if (!fields.Any(f => f.Key.Equals(field.Item1, StringComparison.OrdinalIgnoreCase)))
				fields.Add(new(field.Item1, field.Item2));
		var source = (existing ?? shipped)?.PluralForms;
		// An empty or missing plural definition in the file uses the language's known forms
		// instead.
		var pf = source is { Length: > 0 } ? source : language.PluralForms;
		int formCount;
		// A Plural-Forms line that can't be parsed falls back to the language's own definition, so
		// a translator's typo there doesn't stop the file from being written.
		try { formCount = PluralRule.Parse(pf).Count; }
		catch (InvalidDataException) { pf = language.PluralForms; formCount = PluralRule.Parse(pf).Count; }
		SetField(fields, "Plural-Forms", pf, first: false);

		text.Append("msgid \"\"\nmsgstr \"\"\n");
		foreach (var (fieldKey, fieldValue) in fields)
			text.Append(PoFile.Quote(fieldKey + ": " + fieldValue + "\n")).Append('\n');

		{
			var mine = existing?.Entries.ToDictionary(e => e.Key, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
			var done = shipped?.Entries.ToDictionary(e => e.Key, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
			int complete = 0, needsReview = 0, englishChanged = 0, untranslated = 0;
			foreach (var entry in english.Entries)
			{
				text.Append('\n');
				if (entry.Remarks.Count > 0)
				{
					foreach (var r in entry.Remarks)
						text.Append(r.Length == 0 ? "#" : "# " + r).Append('\n');
					text.Append('\n');
				}
				mine.TryGetValue(entry.Key, out var have); // The language's own remarks that Pelbenia's entry doesn't already hold.
				foreach (var r in have?.Remarks.Where(r => !entry.Remarks.Contains(r)) ?? [])
					text.Append(r.Length == 0 ? "#" : "# " + r).Append('\n');
				// A built-in translation only fills an entry the translator hasn't translated;
				// their own text always takes precedence.
				if (have == null || have.Untranslated)
					if (done.TryGetValue(entry.Key, out var translated) && !translated.Untranslated) have = translated;

				var notes = EnglishNotes(entry);
				foreach (var note in notes)
					text.Append("#. ").Append(note).Append('\n');
				foreach (var line in (entry.Comment ?? "").Split('\n').Where(l => l.Length > 0))
					text.Append("#. ").Append(line).Append('\n');

				// this language's text: what's written into the file (an entry written for fewer plural forms leaves the ones it has without counterparts blank, so the file shows it still needs work).
				var forms = new string[entry.Plural ? formCount : 1];
				for (var form = 0; form < forms.Length; form++)
					forms[form] = have != null && have.Plural == entry.Plural && form < have.Forms.Count ? have.Forms[form] : "";
				var given = forms.Any(t => t.Length > 0);

				// A fuzzy mark only survives while there is some text; a fuzzy entry that was
				// emptied counts as untranslated.
				var fuzzy = (have?.Fuzzy ?? false) && given;
				if (given && !fuzzy && have != null)
				{
					// A translation written against other English than today's needs a check.
					var writtenNotes = WrittenNotes(have);
					// An entry with no written "English:" notes can't be checked against today's
					// English, so it isn't marked fuzzy on that account.
					if (writtenNotes.Count > 0 && !writtenNotes.SequenceEqual(notes))
					{
						fuzzy = true;
						englishChanged++;
					}
				}
				if (fuzzy)
				{
					text.Append("#, fuzzy\n");
					needsReview++;
				}
				else if (given && forms.All(t => t.Length > 0))
					complete++;
				else if (given)
					needsReview++;
				else
					untranslated++;
				text.Append("msgid ").Append(PoFile.Quote(entry.Key)).Append('\n');
				if (entry.Plural)
				{
					text.Append("msgid_plural ").Append(PoFile.Quote(entry.Key)).Append('\n');
					for (var form = 0; form < forms.Length; form++)
						text.Append("msgstr[").Append(form).Append("] ").Append(PoFile.Quote(forms[form])).Append('\n');
				}
				else
					text.Append("msgstr ").Append(PoFile.Quote(forms[0])).Append('\n');
			}

			var keys = english.Entries.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
			// Only translated entries whose key is gone are counted as removed; empty leftovers
			// aren't reported.
			var removed = existing?.Entries.Count(e => !keys.Contains(e.Key) && !e.Untranslated) ?? 0;
			counts = new(english.Entries.Count, complete, needsReview, englishChanged, untranslated, removed);
			return text.ToString();
		}
	}

	// The "English:" notes of an entry, one line per form.
	private static List<string> EnglishNotes(PoEntry english)
	{
		// Quoted and escaped so a multi-line English text stays on one comment line, e.g. a\nb
		// becomes "a\nb".
		if (!english.Plural) return ["English: " + OneLine(english.Forms[0])];
		var labels = new[] { "one", "other" };
		// Forms after the first two are labelled by their index, e.g. the third form is "English
		// (2)".
		return english.Forms.Select((form, i) => $"{EnglishNote} ({(i < labels.Length ? labels[i] : i.ToString())}): {OneLine(form)}").ToList();
	}

	private static List<string> WrittenNotes(PoEntry entry) =>
		(entry.Comment ?? "").Split('\n').Where(l => l.StartsWith("English:", StringComparison.Ordinal) || l.StartsWith("English (", StringComparison.Ordinal)).ToList();

	private static string OneLine(string text) =>
		"\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";

	private static void SetField(List<KeyValuePair<string, string>> fields, string name, string value, bool first)
	{
		var at = fields.FindIndex(f => string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase));
		if (at >= 0) fields[at] = new(fields[at].Key, value);
		else if (first) fields.Insert(0, new(name, value));
		else fields.Add(new(name, value));
	}

	// The part a built-in resource belongs to: the folder under "lang/", or "" for none.
	private static string ComponentOf(string resourceName)
	{
		// Assumes every built-in resource name starts with "lang/"; a name at the top with no part
		// folder maps to "".
		var relative = resourceName["lang/".Length..].Replace('\\', '/');
		var slash = relative.IndexOf('/');
		return slash >= 0 ? relative[..slash] : "";
	}
}
