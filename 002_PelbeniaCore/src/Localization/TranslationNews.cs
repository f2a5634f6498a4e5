using System.Text;

namespace Pelbenia.Core.Localization;

/// <summary>
/// One language's count of strings still to translate or check.
/// </summary>
public sealed record TranslationBacklog(InterfaceLanguage Language, int Left);

/// <summary>
/// What's changed in Pelbenia's text, for the launcher's status line: <c>en.po</c> entries that
/// weren't there before are new, and ones whose English text is different are changed (a gained
/// or lost plural form counts as changed too).
/// </summary>
public static class TranslationNews
{
	public static (int New, int Changed) Compare(
		IReadOnlyList<(string Component, string Text)> previous,
		IReadOnlyList<(string Component, string Text)> current)
	{
		var before = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
		foreach (var (component, text) in previous)
			foreach (var entry in PoFile.Parse(text, component + "/en.po").Entries)
				before[entry.Key] = entry.Forms;
		int added = 0, changed = 0;
		foreach (var (component, text) in current)
			foreach (var entry in PoFile.Parse(text, component + "/en.po").Entries)
				if (!before.TryGetValue(entry.Key, out var forms)) added++;
				else if (!forms.SequenceEqual(entry.Forms)) changed++;
		return (added, changed);
	}

	/// <summary>
	/// How much each language with files in the lang folder still needs: its strings with no
	/// translation yet, plus those that need a check.
	/// </summary>
	public static IReadOnlyList<TranslationBacklog> Backlog(string langFolder, IReadOnlyList<(string Component, string Text)> english) =>
		[.. InterfaceLanguages.All.Where(l => l.Code != "en").Select(language =>
		{
			var touched = false;
			var total = TranslationCounts.Zero;
			foreach (var (component, text) in english)
			{
				var path = Path.Combine(langFolder, component, language.Code + ".po");
				PoFile? previous = null;
				if (File.Exists(path))
				  { previous = PoFile.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8), path); touched = true; }
				// Builds the file content only to get its counts; nothing is written here, and no
				// built-in text is passed, so shipped translations don't reduce the backlog.
				TranslationFiles.Make(PoFile.Parse(text, component + "/en.po"), component, language, previous, out var partCounts);
				total += partCounts;
			}
			// Languages with no file in any part are left out of the backlog entirely rather than
			// listed with everything left.
			return touched ? new TranslationBacklog(language, total.Untranslated + total.NeedsReview) : null;
		}).OfType<TranslationBacklog>()];

	/// <summary>The status-line note, or null when nothing is new or changed.</summary>
	public static string? NoteLine(int added, int changed, IReadOnlyList<TranslationBacklog> backlog)
	{
		var n = added + changed;
		if (n == 0) return null;
		// "new or changed" is used as soon as one string changed, even when most are new.
		var kind = changed > 0 ? "new or changed" : "new";
		var note = new StringBuilder($"Added {n} {kind} interface {(n == 1 ? "string" : "strings")} to translate");
		// Languages with nothing left are left out; the first is written in full and the rest
		// shortened, e.g. "(3 left in German, 5 in French)".
		var behind = backlog.Where(b => b.Left > 0).ToList();
		if (behind.Count > 0)
		{
			note.Append(" (");
			for (var i = 0; i < behind.Count; i++)
				note.Append(i == 0 ? $"{behind[i].Left} left in {behind[i].Language.EnglishName}" : $", {behind[i].Left} in {behind[i].Language.EnglishName}");
			note.Append(')');
		}
		return note.ToString();
	}
}
