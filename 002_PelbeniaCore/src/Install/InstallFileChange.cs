namespace Pelbenia.Core.Install;

/// <summary>What a file in the game folder is to the release it was checked against.</summary>
public enum InstallFileChange
{
    /// <summary>The release's file, with another size or hash.</summary>
    Changed,

    /// <summary>Not the release's file at all.</summary>
    Added,

    /// <summary>The release's file, not in the folder.</summary>
    Missing,
}
