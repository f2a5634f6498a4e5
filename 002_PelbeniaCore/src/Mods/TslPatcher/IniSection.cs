namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>One named section of an ini file, with its keys in file order.</summary>
public sealed class IniSection(string name)
{
    /// <summary>
    /// A list rather than a dictionary, so file order and duplicate keys are kept.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> _entries = [];

    /// <summary>The section's name, as written between the brackets.</summary>
    public string Name { get; } = name;

    /// <summary>Every key and value, in file order.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Entries => _entries;

    /// <summary>
    ///     The value of the first entry named <c>key</c>, ignoring case; <c>null</c> when there is none.
    /// </summary>
    public string? Get(string key) {
        // The first match wins. Later duplicates stay in Entries but are never returned here.
        foreach ((string name, string value) in _entries)
            if (name.Equals(key, StringComparison.OrdinalIgnoreCase))
                return value;

        return null;
    }

    internal void Add(string key, string value) => _entries.Add(new KeyValuePair<string, string>(key, value));
}
