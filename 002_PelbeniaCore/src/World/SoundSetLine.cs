using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;

namespace Pelbenia.Core.World;

// One line of a creature's sound set, resolved to the file it plays.
public sealed record SoundSetLine(
    CreatureObject Speaker,
    int Index,
    string ResRef,
    SoundFile Sound,
    SoundGroup Group);
