/*
 * Outcome for one component's translation file: creation and change flags, plus counts.
 */
namespace Pelbenia.Core.Localization;

public sealed record TranslationFileResult(
    string Component,
    string Path,
    bool Created,
    bool Changed,
    TranslationCounts Counts);
