/*
 * Immutable record holding an entry's text, sound reference, sound length and flags.
 */
namespace Pelbenia.Core.Formats.Tlk;

public sealed record TlkEntry(string Text, string SoundResRef, float SoundLength, TlkEntryFlags Flags);
