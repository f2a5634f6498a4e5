/*
 * Immutable tallies of translation entries by status; the + operator lets many results be folded
 * together starting from Zero.
 */
namespace Pelbenia.Core.Localization;

public sealed record TranslationCounts(
    int Total,
    int Translated,
    int NeedsReview,
    int EnglishChanged,
    int Untranslated,
    int Dropped)
{
    public static TranslationCounts Zero { get; } = new(0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Sums field by field; Total is not rederived from the other counts.
    /// </summary>
    public static TranslationCounts operator +(TranslationCounts a, TranslationCounts b) =>
        new(
            a.Total + b.Total,
            a.Translated + b.Translated,
            a.NeedsReview + b.NeedsReview,
            a.EnglishChanged + b.EnglishChanged,
            a.Untranslated + b.Untranslated,
            a.Dropped + b.Dropped);
}
