namespace Pelbenia.Core.World;

/// <summary>
/// One selectable camera feed of a computer console, by its camera id.
/// </summary>
public sealed record ComputerFeed(int CameraId);
