namespace Pelbenia.Core.IO.Git;

/// <summary>
/// One file of a tree object: where it sits, the blob it names, and whether it is an
/// executable, which is the only mode a file's content can carry that git records.
/// </summary>
public sealed record GitTreeFile(
    string Path,
    string BlobId,
    bool   Executable);
