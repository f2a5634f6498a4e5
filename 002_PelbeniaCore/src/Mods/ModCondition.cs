using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;

using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// An exact-value match on a localized string. A pattern may leave any of
    /// its fields unchecked.
    /// </summary>
    public sealed record ModLocText(bool HasText, string? Text, uint? StrRefAtLeast)
    {
        /// <summary>
        /// This is set by initializer rather than by the constructor, but it still takes part in
        /// record equality.
        /// </summary>
        public uint? StrRef { get; init; }

        /// <summary>Does the target's value match on every field present?</summary>
        public bool Matches(LocString value)
        {
            // A target without substring 0 reads as null, so a pattern with HasText and no Text
            // matches exactly the values that lack it.
            if (HasText && value.Substrings.GetValueOrDefault(0) != Text)
                return false;

            if (StrRef is { } pinned && value.StringRef != pinned)
                return false;

            // This check returns without reaching later lines, so it must stay last. A string ref
            // of uint.MaxValue never meets a lower bound.
            if (StrRefAtLeast is { } at_least)
                return value.StringRef != uint.MaxValue && value.StringRef >= at_least;

            return true;
        }

        /// <summary>
        /// The target's value with substring 0 replaced by <c>Text</c> when
        /// <c>HasText</c> is set; other substrings and the string ref are kept.
        /// <c>HasText</c> naming no <c>Text</c> removes the text.
        /// </summary>
        public LocString AppliedTo(LocString value)
        {
            LocString result = new() { StringRef = value.StringRef };

            // The target's substrings are copied entry by entry before substring 0 is changed.
            foreach (var (language, text) in value.Substrings)
                result.Substrings[language] = text;

            if (HasText)
            {
                if (Text is null)
                    result.Substrings.Remove(0);
                else
                    result.Substrings[0] = Text;
            }

            return result;
        }

        public override string ToString()
        {
            // Unchecked fields become null and are dropped by OfType below. A pattern checking
            // nothing prints "{}".
            string[] parts =
            [
                HasText ? (Text is null ? "no text" : $"text \"{Text}\"") : null!,
                StrRef is { } pinned ? $"strref {pinned}" : null!,
                StrRefAtLeast is { } at_least ? $"strref >= {at_least}" : null!,
            ];

            return $"{{{string.Join(", ", parts.OfType<string>())}}}";
        }
    }

    /// <summary>
    /// Other entries must exist, each given by the field values it must have.
    /// </summary>
    public sealed record ModListHas(IReadOnlyList<IReadOnlyDictionary<string, object>> Entries)
    {
        public override string ToString() => $"has [{string.Join("; ", Entries.Select(e => string.Join(", ", e.Select(w => $"{w.Key}={w.Value}"))))}]";
    }
}
