using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods;

/// <summary>
/// Add clips to a script from one of it's sub-files
/// </summary>
public sealed record ModClipsFrom(ResourceId File, ResourceId Source, IReadOnlyList<string> Clips);
