using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Erf;

/// <summary>One payload stored in an ERF archive.</summary>
/// <param name="ResRef">Raw resource reference; up to 16 bytes.</param>
/// <param name="Type">Resource type.</param>
/// <param name="Data">File contents.</param>
public sealed record ErfEntry(string ResRef, ResourceType Type, byte[] Data);
