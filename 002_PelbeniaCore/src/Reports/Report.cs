namespace Pelbenia.Core.Reports;

/// <summary>
/// One file a debug report may contain.
/// </summary>
/// <param name="Name">What the report records the file as - a leaf name, or the slash-separated
/// relative path an archive entry carries - rather than anything recognizable on this machine.</param>
/// <param name="Path">Where the file is read from.</param>
/// <param name="MaxBytes">The most bytes of the file the report keeps.</param>
public sealed record ReportSource(string Name, string Path, ReportSourceKind Kind, long MaxBytes);

/// <param name="Size">How many bytes of the file the report contains.</param>
/// <param name="SourceSize">How large the file was when it was read, whether or not any of it was kept.</param>
public sealed record ReportEntry(string Name, long Size, long SourceSize, bool Truncated)
{
    /// <summary>
    /// The first segment of a slash-separated name, such as "rims" for "rims/...". Null when the
    /// name has no slash after its first character.
    /// </summary>
    public string? Group => Name.IndexOf('/') is > 0 and var at ? Name[..at] : null;
}
