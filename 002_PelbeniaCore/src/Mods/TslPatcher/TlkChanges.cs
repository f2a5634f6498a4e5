using Pelbenia.Core.Formats.Tlk;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// Everything a mod did to one .tlk, as its own description rather than a finished file: the <b>base</b>
/// is what the rows were before, and <see cref="Replaced"/>/<see cref="Appended"/> are the patch over it.
/// <see cref="ToOverlay"/> gives the patch alone, <see cref="Patched"/> the base with it applied.
/// </summary>
public sealed record TlkChanges(
    int LanguageId,
    IReadOnlyList<TlkEntry> Base,
    IReadOnlyList<TlkOverlayEntry> Replaced,
    IReadOnlyList<TlkOverlayEntry> Appended)
{
    /// <summary>Whether nothing was replaced or appended.</summary>
    public bool IsEmpty => Replaced.Count == 0 && Appended.Count == 0;

    /// <summary>The changes as an overlay over a base of <see cref="Base"/>'s row count.</summary>
    public TlkOverlay ToOverlay() => new()
    {
        LanguageId = LanguageId, BaseCount = Base.Count, Replaced = [.. Replaced], Appended = [.. Appended],
    };

    /// <summary>What <c>dialog.tlk</c> holds once the overlay is on it: the base, with the patch applied.</summary>
    public List<TlkEntry> Patched()
    {
        // Copies Base so applying the overlay never alters the record's own list.
        List<TlkEntry> entries = [.. Base];
        // Appended rows land after Base.Count, the same BaseCount ToOverlay records.
        ToOverlay().Apply(entries);

        return entries;
    }
}
