namespace Pelbenia.Core.Install;

/// <summary>One file a package installs, for the Files panel: where it goes, and what it does.</summary>
/// <param name="Path">Forward-slash path relative to the game folder.</param>
public sealed record InstallFileEntry(string Path, InstallFileChange Change, long? Size, long? ReleaseSize)
{
    /// <summary>The top-level folder the Files panel groups by; "" for a file at the game-folder root.</summary>
    public string Top => Path.IndexOfAny(['/', '\\']) is > 0 and var i ? Path[..i].ToLowerInvariant() : "";

    /// <summary>The file's name within that folder.</summary>
    public string Name => Path.IndexOfAny(['/', '\\']) is > 0 and var i ? Path[(i + 1)..] : Path;
}
