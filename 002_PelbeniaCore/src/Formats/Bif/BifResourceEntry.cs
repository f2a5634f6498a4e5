using System.Buffers.Binary;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Bif;

/// <summary>
/// A single table entry in a BIF archive.
/// </summary>
/// <param name="Offset">Absolute file offset of the resource's data.</param>
/// <param name="Size">Byte count of the resource's data.</param>
/// <param name="Type">KEY resource type code.</param>
public readonly record struct BifResourceEntry(uint Offset, int Size, ResourceType Type);
