namespace Pelbenia.Core.Mods.Recommended;

/// <summary>Reports one recommended mod installation stage for ViewModel progress bars and logs.</summary>
/// <param name="Stage">The install stage currently executing.</param>
/// <param name="Bytes">Completed bytes for the current stage; zero when the stage has no byte progress.</param>
/// <param name="TotalBytes">Stage byte total when known; null for indeterminate stages.</param>
public sealed record RecommendedModProgress(RecommendedModStage Stage, long Bytes, long? TotalBytes);
