using Pelbenia.Core.IO;

namespace Pelbenia.Core.Localization;

/// <summary>The one catalog every game's words come from. Before <see cref="Use"/> runs, English, so a string asked for early cannot fail.</summary>
public static class Strings
{
    private static StringCatalog _catalog;
    private static StringCatalog _english;

    /// <summary>This thread's catalog while <see cref="InEnglish"/> is running, or null — checked first.</summary>
    [ThreadStatic] private static StringCatalog _inEnglish;

    /// <summary>The catalog as asked for so far, or one as loaded the first time a string is asked for.</summary>
    public static StringCatalog Catalog
    {
        // The per-thread English override is checked first, so InEnglish reaches every string
        // asked for on this thread.
        get => _inEnglish ?? _catalog ?? LoadDefault(); // A game's strings never block on a menu having picked a language.
        private set => _catalog = value;
    }

    private static StringCatalog LoadDefault()
    {
        var catalog = StringCatalog.Load("en");
        // Two threads can both load the default here. Only the first to store it is kept, and the
        // other uses that one too.
        return Interlocked.CompareExchange(ref _catalog, catalog, null) ?? catalog; // Lose the race: use the one that won.
    }

    // English, loaded once, for InEnglish.
    private static StringCatalog EnglishCatalog => _english ?? (_english = StringCatalog.Load("en"));

    /// <summary>
    /// Runs <paramref name="make"/> with every string on this thread in English, then restores the catalog that was in
    /// use before.
    /// </summary>
    public static TResult InEnglish<TResult>(Func<TResult> make)
    {
        // The previous override is saved and restored, so InEnglish calls nested on one thread
        // unwind correctly.
        var previous = _inEnglish;
        _inEnglish = EnglishCatalog;
        try { return make(); } finally { _inEnglish = previous; }
    }

    /// <summary>The pass, with every string in English when the language has a letter the console this program fills does not hold.</summary>
    public static string ForPage(TextCodePage page, Func<string> make)
    {
        // make runs once in the current language. When a character cannot be shown on the page it
        // runs again, so make should not have side effects.
        var text = make();
        if (text.All(page.Holds)) return text;
        return InEnglish(make);
    }

    /// <summary>The language the catalog was asked for, as named.</summary>
    public static string Language => Catalog.Language;

    /// <summary>Raised after <see cref="Use"/> installs a catalog for a different language than the one before.</summary>
    public static event Action LanguageChanged;

    /// <summary>Invoked for a key nothing has an answer for.</summary>
    public static Action<string> Missing { get; set; }

    /// <summary>Installs the catalog chosen for this run — loose files in <paramref name="extraFolders"/> joining the shipped ones.</summary>
    public static IReadOnlyList<string> Use(string language, IEnumerable<string> extraFolders = null)
    {
        var catalog = StringCatalog.Load(language, extraFolders);
        // The catalog forwards to the static Missing at call time, so a handler set after Use
        // still receives keys.
        catalog.Missing = key => Missing?.Invoke(key);
        // Compares languages, not catalogs, so calling Use again for the same language with other
        // folders raises no event.
        var changed = _catalog == null || _catalog.Language != language; // Or a title is painted twice in the same words.
        Catalog = catalog;
        if (changed) LanguageChanged?.Invoke();
        return catalog.Problems;
    }

    internal static void UseCatalog(StringCatalog catalog) => _catalog = catalog; // For the catalog's own tests.

    /// <summary>A key's text.</summary>
    public static string T(string key) => Catalog.Get(key);

    /// <summary>A key's text, formatted with its arguments — positional placeholders, as C# writes them.</summary>
    public static string T(string key, params object[] args) => Catalog.Format(key, args);

    /// <summary>A key that takes a number: its singular or its plural form, as the language's rule says, then formatted with the count first.</summary>
    public static string N(string key, long count, params object[] args) => Catalog.Plural(key, count, args);
}
