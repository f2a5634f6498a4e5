using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbenia.Core.Localization;

/// <summary>
/// Every string one program has, in one language. A key the language has nothing for falls back to English, and one
/// English lacks too falls back to the key itself; <see cref="Missing"/> lets the run log note such a key.
/// </summary>
public sealed class StringCatalog
{
    internal const string ResourcePrefix = "lang/";

    /// <summary>The language this was loaded for, as asked for.</summary>
    public string Language { get; }

    /// <summary>The culture for numbers and dates in this language, never thread-wide.</summary>
    public CultureInfo Culture { get; }

    /// <summary>The language's rule for N(): which plural form a count uses here.</summary>
    public PluralRule Plurals { get; }

    /// <summary>Called at most once per key, the first time a game asks and finds nothing.</summary>
    public Action<string> Missing { get; set; }

    /// <summary>Files that were there and could not be read — reported, not waited for.</summary>
    public IReadOnlyList<string> Problems { get; }

    private readonly Dictionary<string, PoEntry> _english;
    private readonly Dictionary<string, PoEntry> _language;
    private readonly HashSet<string> _reported = [];

    private StringCatalog(string language, IReadOnlyList<Source> sources, List<string> problems)
    {
        Language = language;
        // English is always loaded, so every key English has can fall back to it. For "en" the two
        // dictionaries are the same object, which Lookup checks by reference.
        _english = Merge(sources, "en", problems, out _);
        _language = _english;
        Plurals = PluralRule.English;
        if (language != "en")
        {
            _language = Merge(sources, language, problems, out var forms);
            // A missing or malformed Plural-Forms header is recorded as a problem. The English
            // rule then stays in place.
            try { Plurals = PluralRule.Parse(forms); }
            catch (InvalidDataException ex) { problems.Add(ex.Message); }
        }
        Problems = problems;
        // The culture is set on the catalog only and passed to string.Format, so it never touches
        // thread or process culture.
        Culture = InterfaceLanguages.CultureOf(language);
    }

    /// <summary>Every key, for a tool that reports or writes the catalog's part.</summary>
    public IEnumerable<string> Keys => _english.Keys;

    /// <summary>
    /// Reads the compiled-in languages, then the <c>.po</c> files in each of <paramref name="extraFolders"/> and in the
    /// folders directly inside it, in name order.
    /// </summary>
    public static StringCatalog Load(string language, IEnumerable<string> extraFolders = null)
    {
        var problems = new List<string>();
        return new StringCatalog(language, [.. Sources(extraFolders, problems)], problems);
    }

    /// <summary>A catalog built from texts in memory — for the catalog's own tests.</summary>
    public static StringCatalog FromTexts(string language, IReadOnlyDictionary<string, string[]> files) =>
        new(language, [.. files.SelectMany(f => f.Value.Select((text, i) => new Source(f.Key, $"{f.Key}/{i}.po", () => text)))], []);

    /// <summary>A key's text, formatted with no arguments — the way a program asks.</summary>
    public string Get(string key) => Lookup(key, 0, plural: false).Text;

    public string Format(string key, object[] args) => FormatWith(Lookup(key, 0, plural: false), args);

    public string Plural(string key, long count, object[] args)
    {
        // The count goes in as argument 0, so plural text writes it as {0}, and the caller's
        // arguments start at {1}.
        var all = new object[args.Length + 1];
        all[0] = count;
        args.CopyTo(all, 1);
        return FormatWith(Lookup(key, count, plural: true), all);
    }

    private (string Text, string Fallback) Lookup(string key, long count, bool plural)
    {
        string english = null;
        if (_english.TryGetValue(key, out var ef))
            english = ef.Forms[Math.Min(plural ? PluralRule.English.FormFor(count) : 0, ef.Forms.Count - 1)];

        // Fuzzy and untranslated entries, and an empty form, are skipped, so they fall through to
        // English.
        if (ReferenceEquals(_language, _english) == false &&
            _language.TryGetValue(key, out var f) && f is { Fuzzy: false, Untranslated: false })
        {
            var form = plural ? Plurals.FormFor(count) : 0;
            // The English text is carried along so FormatWith can retry with it when the
            // translation's placeholders fail.
            if (form < f.Forms.Count && f.Forms[form].Length > 0) return (f.Forms[form], english);
        }

        if (english != null) return (english, null);
        // _reported is locked because several threads may look up strings at once. Missing is
        // called once per key for the catalog's lifetime.
        lock (_reported) if (_reported.Add(key)) Missing?.Invoke(key);
        return (key, null);
    }

    // A translation is written as String.Format text with the positional placeholders English has, so a mod saying
    // "{0:0.0}" still prints a number its own language formats — and a line a mod wrote with the wrong count of
    // arguments prints the English, or failing that itself, rather than throwing.
    private string FormatWith((string Text, string Fallback) found, object[] args)
    {
        try { return string.Format(Culture, found.Text, args); }
        catch (FormatException)
        {
            if (found.Fallback is { } english)
                try { return string.Format(Culture, english, args); }
                catch (FormatException) { }
            // When both texts fail to format, the unformatted text is returned with its
            // placeholders visible.
            return found.Text;
        }
    }

    internal sealed record Source(string Language, string Name, Func<string> Read);

    /// <summary>Compiled-in languages in name order, then each folder's, folder by folder in the order given.</summary>
    internal static IEnumerable<Source> Sources(IEnumerable<string> extraFolders, List<string> problems)
    {
        var assembly = typeof(StringCatalog).Assembly;
        // Resources are sorted in ordinal order, so merging order, and with it which entry wins,
        // does not depend on how the manifest lists them.
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal))
            yield return new Source(ResourceLanguage(name), name, () => ReadResource(assembly, name));

        // A folder that cannot be read — deleted while the files are being gathered, or access denied to it — is
        // reported and the pass goes on.
        foreach (var folder in extraFolders ?? [])
        {
            if (!Directory.Exists(folder)) continue;
            List<string> files;
            try
            {
                // Only one level of subfolders is searched. File names are sorted without regard
                // to case across the whole folder, subfolders included.
                files = Directory.GetFiles(folder, "*.po").Concat(Directory.GetDirectories(folder).SelectMany(d => Directory.GetFiles(d, "*.po"))).Order(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add(folder + ": " + ex.Message);
                continue;
            }
            // The language is the file name with the extension removed, so a mod's "de.po" joins
            // the built-in German. Each file is read only when Merge reaches it.
            foreach (var file in files) yield return new Source(Path.GetFileNameWithoutExtension(file), file, () => File.ReadAllText(file));
        }
    }

    /// <summary>Every compiled-in language, by name, for a tool mirroring them.</summary>
    internal static IEnumerable<(string Resource, string Language, string Text)> BuiltIn()
    {
        var assembly = typeof(StringCatalog).Assembly;
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal))
            yield return (name, ResourceLanguage(name), ReadResource(assembly, name));
    }

    private static string ResourceLanguage(string name)
    {
        var slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
        var file = name[(slash + 1)..];
        // "lang/de.po" gives "de". A resource name without ".po" is used as it stands.
        return file.EndsWith(".po", StringComparison.OrdinalIgnoreCase) ? file[..^3] : file;
    }

    private static string ReadResource(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static Dictionary<string, PoEntry> Merge(IEnumerable<Source> sources, string language, List<string> problems, out string pluralForms)
    {
        var merged = new Dictionary<string, PoEntry>(StringComparer.Ordinal);
        pluralForms = null;
        foreach (var file in sources)
        {
            if (!string.Equals(file.Language, language, StringComparison.OrdinalIgnoreCase)) continue;
            PoFile po;
            // A file that cannot be read or parsed is reported and skipped.
            try { po = PoFile.Parse(file.Read(), file.Name); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                problems.Add(ex.Message);
                continue;
            }
            pluralForms = po.PluralForms ?? pluralForms; // The last file that names a rule wins.
            // Sources are merged in order, so a later file's entry replaces an earlier one with
            // the same key. That lets a mod override the built-in text.
            foreach (var entry in po.Entries) merged[entry.Key] = entry;
        }
        return merged;
    }
}
