namespace Pelbenia.Core.Mods.Workshop;

/// <summary>An item's title, file size, update time and version.</summary>
public sealed record WorkshopTitle(string Title, long FileSize, long TimeUpdated, string Version);
