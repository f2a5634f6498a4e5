namespace Pelbenia.Core.Updates;

/// <summary>
/// The release an update feed offers: its version, the Windows installer (url, size, SHA-256), the
/// notes and publication date as the feed gives them ("" when absent), and the Linux package when
/// the feed has one.
/// </summary>
public sealed record UpdateRelease(
    SemanticVersion Version,
    Uri Url,
    long Size,
    string Sha256,
    string Notes,
    string Published,
    UpdateAsset? Linux)
{
    /// <summary>
    /// The download for the running system: the Linux package on Linux, the installer on Windows;
    /// null where the release has none for it.
    /// </summary>
    public UpdateAsset? ForThisPlatform =>
        OperatingSystem.IsLinux() ? Linux
        : OperatingSystem.IsWindows() ? new UpdateAsset(Url, Size, Sha256)
        : null;
}
