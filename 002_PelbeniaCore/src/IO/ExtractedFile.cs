/*
 * Holds a file's name, its size, and a flag marking it skipped.
 */
namespace Pelbenia.Core.IO;

/// <summary>
/// Skipped defaults to false when only Name and Size are given.
/// </summary>
public sealed record ExtractedFile(string Name, long Size, bool Skipped = false);
