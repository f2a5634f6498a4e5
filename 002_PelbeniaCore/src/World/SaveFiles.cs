using System.Collections.Generic;
using Pelbenia.Core.Formats.Erf;

namespace Pelbenia.Core.World;

/// <summary>In-memory payload of one save folder.</summary>
public sealed class SaveFiles
{
    /// <summary>File name → raw bytes; names compare case-insensitively.</summary>
    public Dictionary<string, byte[]> Files { get; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The ERF entries of the save.</summary>
    public List<ErfEntry> Entries { get; } = new();

    /// <summary>
    /// Free-form messages collected alongside the files.
    /// </summary>
    public List<string> Notes { get; } = new();
}
