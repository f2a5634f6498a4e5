namespace Pelbenia.Core.Install;

// One file's result from a check: its status with the expected and actual sizes.
public sealed record FileCheck(string Path, FileStatus Status, long? ExpectedSize, long? ActualSize);
