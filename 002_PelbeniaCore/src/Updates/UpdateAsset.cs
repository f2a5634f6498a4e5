namespace Pelbenia.Core.Updates;

/// <summary>
/// One downloadable file of a release in the update feed: where it is, its exact size in bytes, and
/// its SHA-256 as 64 lowercase hex characters.
/// </summary>
public sealed record UpdateAsset(Uri Url, long Size, string Sha256);
