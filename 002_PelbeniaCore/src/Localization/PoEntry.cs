using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Localization;

/// <summary>One catalogue entry: key, translation (one per plural form), the fuzzy
/// flag for fuzzy translations, a comment, and the line the entry starts on
/// (diagnostics). Plural entries carry one translation per form in msgstr[0],
/// msgstr[1], ...</summary>
public sealed record PoEntry(string Key, IReadOnlyList<string> Forms, bool Fuzzy, string Comment, int Line)
{
    /// <summary>True for a plural entry (msgid_plural / msgstr[N]).</summary>
    public bool Plural { get; init; }

    /// <summary>True when every translation form is empty, also when there are no forms.</summary>
    public bool Untranslated => Forms.All(f => f.Length == 0);

    /// <summary>Further remarks attached to the entry; empty by default.</summary>
    public IReadOnlyList<string> Remarks { get; init; } = Array.Empty<string>();
}
