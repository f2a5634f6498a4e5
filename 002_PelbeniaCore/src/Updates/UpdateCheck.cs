namespace Pelbenia.Core.Updates;

/// <summary>
/// The outcome of comparing the feed's release with the running build.
/// </summary>
/// <param name="Running">The version that was compared.</param>
/// <param name="Latest">The feed's release, whether or not it is newer.</param>
public sealed record UpdateCheck(UpdateStatus Status, SemanticVersion Running, UpdateRelease? Latest);
